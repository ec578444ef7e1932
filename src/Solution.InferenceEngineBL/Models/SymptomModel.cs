/*
 * Turns a PowerShell diagnostic result into Turtle text, one line per symptom id that the
 * diagnostic's knowledge generates. Each entry records the found value, any exceptions and the
 * current UTC time, and a payload whose knowledge is not a diagnostic action yields an empty
 * string.
 */
using System.Text;
using Solution.ServiceCore.Helpers;
using Solution.Types.CommandXME;
using Solution.Types.InferenceEngine.KnowledgeClasses;
using Solution.Types.Time;

namespace Solution.InferenceEngineBL.Models
{
	public class SymptomModel
	{
		public static string CreateSymptomFromDiagnostic(PowerShellExecutionResultPayload payload, string found) {

			var results = new StringBuilder();
			var da = payload.Knowledge as DiagnosticActionKnowledge;
			if(da == null)
				return results.ToString();

			foreach(string symptomId in da.GeneratesSymptomIds) {
				var tb = new TurtleBuilder();
				// Replace removes every "sc:" in the id, not only a leading one, so "sc:LowDisk"
				// becomes the entry name "LowDisk".
				tb.BeginEntry(TurtleEntry.Instance, symptomId.Replace("sc:", ""));
				tb.AddComponent(TurtleComponent.Found, found, false);
				if(payload.Exceptions != null)
					tb.AddExceptions(payload.Exceptions);
				tb.AddTimeStamp(TestableTime.UtcNow);
				tb.EndEntry();
				results.AppendLine(tb.ToString());
			}
			return results.ToString();
		}
	}
}
