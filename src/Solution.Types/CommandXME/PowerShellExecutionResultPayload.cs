/*
 * Carries a knowledge object together with the exception texts from one execution.
 */
using System.Collections.Generic;
using Solution.Types.InferenceEngine.KnowledgeClasses;

namespace Solution.Types.CommandXME
{
	public class PowerShellExecutionResultPayload
	{
		public BaseKnowledge Knowledge { get; set; }
		public List<string> Exceptions { get; set; }
	}
}
