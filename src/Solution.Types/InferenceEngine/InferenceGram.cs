/*
 * Holds what the inference engine passes around: problems, symptoms, diagnostics and agent state
 * in InferenceGram; a country and language pair in ComponentKnowledge; schedule data with its
 * engine in RetrievedScheduleCollection. CompareList checks whether two knowledge lists hold the
 * same ids in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Solution.Types.InferenceEngine.KnowledgeClasses;

namespace Solution.Types.InferenceEngine
{
	public class InferenceGram
	{
		public List<ProblemKnowledge> Problems { get; set; } = new List<ProblemKnowledge>();
		public List<SymptomKnowledge> Symptoms { get; set; } = new List<SymptomKnowledge>();
		public List<DiagnosticActionKnowledge> Diagnostics { get; set; } = new List<DiagnosticActionKnowledge>();
		public AgentKnowledge Agent { get; set; } = new AgentKnowledge();

		// 0 when both lists hold the same ids, else 1.
		public static int CompareList<T>(List<T> first, List<T> second) where T : BaseKnowledge {
			IEnumerable<string> firstIds = first.Select(k => k.Id).OrderBy(id => id, StringComparer.Ordinal);
			IEnumerable<string> secondIds = second.Select(k => k.Id).OrderBy(id => id, StringComparer.Ordinal);
			// Ids are compared in sorted order with duplicates counted, so [b, a] against [a, b]
			// gives 0 and [a, a] against [a] gives 1. The ordinal comparison makes case matter.
			return firstIds.SequenceEqual(secondIds) ? 0 : 1;
		}
	}

	public class ComponentKnowledge
	{
		public string Country { get; set; } = string.Empty;
		public string Language { get; set; } = string.Empty;

		public bool IsEmpty() {
			// Null counts as empty, and both fields must be empty.
			return string.IsNullOrEmpty(Country) && string.IsNullOrEmpty(Language);
		}
	}

	public class RetrievedScheduleCollection
	{
		public List<DiagnosticActionKnowledge> Diagnostics { get; set; }
		public List<ScheduleKnowledge> PersistedSchedule { get; set; }
		public ISolutionInferenceEngine InferenceEngine { get; set; }
	}
}
