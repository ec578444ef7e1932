/*
 * Keeps two RDF graphs, the knowledge loaded from Turtle text and the user context, and turns them
 * into an InferenceGram snapshot of found symptoms, matching problems, diagnostic actions and
 * alerted entries. InitializeWithContextTtl loads both graphs. The context methods edit the
 * context and may write it whole to the user context file. UpdateInferences rebuilds the snapshot
 * that Diagnostics and GetInferenceGram return; context edits do not rebuild it, so callers run
 * UpdateInferences after them. Each public member declared here takes ExecutionLock, and
 * AssertSchedule and UpdateAlertedProblemEntryForUserContext take it through UpdateContext, after
 * building their Turtle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Solution.InferenceEngineCore.Reasoners;
using Solution.ServiceCore.Helpers;
using Solution.Types.InferenceEngine;
using Solution.Types.InferenceEngine.KnowledgeClasses;
using Solution.Types.Logger;
using Solution.Types.Time;
using VDS.RDF;
using VDS.RDF.Writing;

namespace Solution.InferenceEngineCore.InferenceEngine
{
	// Infers problems from the knowledge store and the user context; one lock guards both graphs.
	public class InferenceEngine : SimpleReasoner, ISolutionInferenceEngine
	{
		private readonly LoggerEx _logger = LoggerEx.Instance;
		/// <summary>
		/// Replaced by a new graph on each InitializeWithContextTtl, so an empty knowledge string
		/// leaves no knowledge at all rather than the earlier knowledge.
		/// </summary>
		private TurtleGraph _knowledge = new TurtleGraph();
		/// <summary>
		/// Empty until the first UpdateInferences, so Diagnostics starts as an empty list; it is
		/// only ever replaced whole, at the end of a rebuild.
		/// </summary>
		private InferenceGram _inferenceGram = new InferenceGram();

		#region Properties
		/// <summary>
		/// Comes from the last rebuild, not from the current knowledge graph: after
		/// InitializeWithContextTtl it stays as it was until UpdateInferences runs.
		/// </summary>
		public List<DiagnosticActionKnowledge> Diagnostics {
			get { return GetInferenceGram().Diagnostics; }
		}

		// The problems of alerted entries whose next alert is missing or still ahead.
		public List<string> AlertedProblemIds {
			get {
				lock(ExecutionLock) {
					// Read from the live context rather than the snapshot, so a nextAlert written
					// through UpdateContext counts at once; an entry whose nextAlert has passed
					// drops its problem, and a problem appears once for each entry that qualifies.
					return GetAlertedProblems()
						.Where(ap => string.IsNullOrEmpty(ap.NextAlertOn) || TerraDateTime.ToLocalTime(ap.NextAlertOn) > TestableTime.Now)
						.Select(ap => ap.Problem).ToList();
				}
			}
		}
		#endregion

		#region Public Methods
		public void InitializeWithContextTtl(string knowledge, string context) {
			lock(ExecutionLock) {
				// The knowledge is replaced and the context cleared before loading, so nothing
				// from an earlier initialization survives; the snapshot is not rebuilt here.
				_knowledge = new TurtleGraph();
				if(!string.IsNullOrEmpty(knowledge))
					_knowledge.LoadFromTurtleString(knowledge);
				UserContext.Clear();
				if(!string.IsNullOrEmpty(context))
					UserContext.LoadFromTurtleString(context);
			}
		}

		// The values of each subject and property in ttl replace the context's earlier ones.
		public void UpdateContext(string ttl, bool persist) {
			lock(ExecutionLock) {
				var update = new TurtleGraph();
				update.LoadFromTurtleString(ttl);
				// Each subject and property pair in the update first loses all of its values, and
				// only then are the new triples asserted; so two values for one property in the
				// same update both stay. Example: a context with x p "1" and an update x p "2"
				// ends with only x p "2".
				foreach(Triple triple in update.Triples)
					UserContext.Retract(UserContext.GetTriplesWithSubjectPredicate(triple.Subject, triple.Predicate).ToList());
				UserContext.Assert(update.Triples);
				// Writes the whole context, not just the update.
				if(persist)
					PersistContext();
			}
		}

		// Builds a new InferenceGram from the knowledge and the context; ttl is not used.
		public void UpdateInferences(string ttl) {
			_logger.Trace(">> InferenceEngine.UpdateInferences()");
			lock(ExecutionLock) {
				var gram = new InferenceGram();
				// A symptom is any context subject whose sc:found value is "true"; setting that
				// value to "false" drops it from the next rebuild.
				foreach(Triple found in UserContext.GetTriplesWithPredicate(Node("found")).Where(t => Id(t.Object) == "true"))
					gram.Symptoms.Add(new SymptomKnowledge { Id = Id(found.Subject), TimeStamp = Value(UserContext, found.Subject, "timeStamp") });
				List<string> foundIds = gram.Symptoms.Select(s => s.Id).ToList();

				foreach(INode problem in Subjects(_knowledge, "Problem")) {
					var knowledge = new ProblemKnowledge {
						Id = Id(problem),
						SymptomIds = Values(_knowledge, problem, "hasSymptom"),
						Alertable = Value(_knowledge, problem, "alertable") == "true",
						Severity = ParseNumber(Value(_knowledge, problem, "severity")),
						Title = Value(_knowledge, problem, "title"),
						AlertTitle = Value(_knowledge, problem, "alertTitle"),
						AlertDescription = Value(_knowledge, problem, "alertDescription")
					};
					// A problem is kept when at least one of its hasSymptom ids was found; in the
					// tests, a found sc:DiskAlmostFull brings in sc:LowDiskSpace.
					if(knowledge.SymptomIds.Intersect(foundIds).Any())
						gram.Problems.Add(knowledge);
				}

				// Every diagnostic action in the knowledge is listed, whether or not any symptom
				// was found.
				foreach(INode action in Subjects(_knowledge, "DiagnosticAction")) {
					gram.Diagnostics.Add(new DiagnosticActionKnowledge {
						Id = Id(action),
						GeneratesSymptomIds = Values(_knowledge, action, "generatesSymptom"),
						Interval = ParseNumber(Value(_knowledge, action, "interval")),
						IntervalUnit = ParseUnit(Value(_knowledge, action, "intervalUnit")),
						AlertInterval = (int)ParseNumber(Value(_knowledge, action, "alertInterval")),
						AlertIntervalUnit = ParseUnit(Value(_knowledge, action, "alertIntervalUnit"))
					});
				}

				// Taken from the context at rebuild time; later nextAlert edits show in
				// AlertedProblemIds but not here until the next rebuild.
				gram.Agent.AlertedProblems = GetAlertedProblems();
				// The field changes only after the whole gram is built, so a reader gets the old
				// gram or the new one, never a partly built one.
				_inferenceGram = gram;
				_logger.Trace("<< InferenceEngine.UpdateInferences() {0} problems, {1} symptoms", gram.Problems.Count, gram.Symptoms.Count);
			}
		}

		public InferenceGram GetInferenceGram() {
			lock(ExecutionLock) {
				// Returns the shared object itself, which stays the same until the next rebuild
				// replaces the field.
				return _inferenceGram;
			}
		}

		public List<ScheduleKnowledge> GetPersistedSchedule() {
			lock(ExecutionLock) {
				// Read from the context directly, so schedule changes show at once, without a
				// rebuild.
				return Subjects(UserContext, "Schedule").Select(s => new ScheduleKnowledge {
					Id = Id(s),
					Diagnostic = Value(UserContext, s, "hasDiagnostic"),
					NextRun = Value(UserContext, s, "nextRun")
				}).ToList();
			}
		}

		public void AssertSchedule(List<ScheduleKnowledge> schedule, bool persist) {
			var tb = new TurtleBuilder();
			foreach(ScheduleKnowledge entry in schedule) {
				// The "sc:" prefix is stripped here; the tests read the entry back under its full
				// id, such as sc:AssertedCheck.
				tb.BeginEntry(TurtleEntry.Schedule, entry.Id.Replace("sc:", ""));
				tb.AddComponent(TurtleComponent.HasDiagnostic, entry.Diagnostic);
				// Without a NextRun, no nextRun triple goes into the update, so UpdateContext
				// keeps the schedule's earlier nextRun.
				if(!string.IsNullOrEmpty(entry.NextRun))
					tb.AddComponent(TurtleComponent.NextRun, entry.NextRun, false);
				tb.EndEntry();
			}
			UpdateContext(tb.ToString(), persist);
		}

		public void RetractSchedule(List<string> ids, bool persist) {
			lock(ExecutionLock) {
				foreach(string id in ids)
					UserContext.Retract(UserContext.GetTriplesWithSubject(Node(id)).ToList());
				if(persist)
					PersistContext();
			}
		}

		public void UpdateAlertedProblemEntryForUserContext(AlertedProblemKnowledge alertedProblem) {
			var tb = new TurtleBuilder();
			tb.BeginAlertedProblemEntry(alertedProblem.Id);
			// Only nextAlert is replaced, so the entry's computes and hasDiagnostic triples stay;
			// this change is always persisted.
			tb.AddComponent(TurtleComponent.NextAlert, alertedProblem.NextAlertOn, false);
			tb.EndEntry();
			UpdateContext(tb.ToString(), true);
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Callers must hold ExecutionLock; both callers here do.
		/// </summary>
		private List<AlertedProblemKnowledge> GetAlertedProblems() {
			return Subjects(UserContext, "AlertedProblem").Select(s => new AlertedProblemKnowledge {
				Id = Id(s),
				Problem = Value(UserContext, s, "computes"),
				Diagnostic = Value(UserContext, s, "hasDiagnostic"),
				NextAlertOn = Value(UserContext, s, "nextAlert")
			}).ToList();
		}

		private void PersistContext() {
			// StringWriter here is the dotNetRDF writer helper, which renders the graph to a
			// string; the file is rewritten from the full context.
			UserContextFileHelper.WriteContext(StringWriter.Write(UserContext, new CompressingTurtleWriter()));
		}

		private static double ParseNumber(string value) {
			double number;
			// Invariant culture makes "1.5" parse the same under any UI culture; missing or
			// unparsable text leaves 0.
			double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
			return number;
		}

		private static IntervalUnit ParseUnit(string value) {
			IntervalUnit unit;
			// Parsing is case-sensitive; missing or unknown text gives the enum's zero value.
			Enum.TryParse(value, out unit);
			return unit;
		}
		#endregion
	}
}
