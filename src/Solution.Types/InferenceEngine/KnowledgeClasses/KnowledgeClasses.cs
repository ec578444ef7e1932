/*
 * Defines the knowledge records of the inference engine, each identified by the string Id from
 * BaseKnowledge. Problems point to symptoms by id, and diagnostic actions list the symptoms they
 * generate. Alerted problems and schedules refer to problem and diagnostic ids, and they keep
 * their times as strings.
 */
using System.Collections.Generic;

namespace Solution.Types.InferenceEngine.KnowledgeClasses
{
	/// <summary>
	/// ScheduleHelper treats Month as 30 days.
	/// </summary>
	public enum IntervalUnit { Minute, Hour, Day, Week, Month }

	public abstract class BaseKnowledge
	{
		public string Id { get; set; }
	}

	public class ProblemKnowledge : BaseKnowledge
	{
		public List<string> SymptomIds { get; set; } = new List<string>();
		public bool Alertable { get; set; }
		public double Severity { get; set; }
		public string Title { get; set; }
		public string AlertTitle { get; set; }
		public string AlertDescription { get; set; }
	}

	public class SymptomKnowledge : BaseKnowledge
	{
		public string TimeStamp { get; set; }
	}

	public class DiagnosticActionKnowledge : BaseKnowledge
	{
		public List<string> GeneratesSymptomIds { get; set; } = new List<string>();
		public double Interval { get; set; }
		public IntervalUnit IntervalUnit { get; set; }
		/// <summary>
		/// The alert interval is a whole count of AlertIntervalUnit, unlike Interval.
		/// </summary>
		public int AlertInterval { get; set; }
		public IntervalUnit AlertIntervalUnit { get; set; }
	}

	public class AlertedProblemKnowledge : BaseKnowledge
	{
		public string Problem { get; set; }
		public string Diagnostic { get; set; }
		public string NextAlertOn { get; set; }
	}

	public class ScheduleKnowledge : BaseKnowledge
	{
		public string Diagnostic { get; set; }
		public string NextRun { get; set; }
	}

	public class AgentKnowledge
	{
		public List<AlertedProblemKnowledge> AlertedProblems { get; set; } = new List<AlertedProblemKnowledge>();
	}
}
