/*
 * Declares the inference engine's contract: loading knowledge and context, editing the context
 * with its schedule and alert entries, rebuilding inferences, and reading the results.
 */
using System.Collections.Generic;
using Solution.Types.InferenceEngine.KnowledgeClasses;

namespace Solution.Types.InferenceEngine
{
	public interface ISolutionInferenceEngine
	{
		List<DiagnosticActionKnowledge> Diagnostics { get; }
		List<string> AlertedProblemIds { get; }

		void InitializeWithContextTtl(string knowledge, string context);
		void UpdateContext(string ttl, bool persist);
		/// <summary>
		/// InferenceEngine ignores the argument and rebuilds from its graphs.
		/// </summary>
		void UpdateInferences(string ttl);
		InferenceGram GetInferenceGram();
		ComponentKnowledge GetComponentKnowledge();
		List<ScheduleKnowledge> GetPersistedSchedule();
		void AssertSchedule(List<ScheduleKnowledge> schedule, bool persist);
		void RetractSchedule(List<string> ids, bool persist);
		void UpdateAlertedProblemEntryForUserContext(AlertedProblemKnowledge alertedProblem);
	}
}
