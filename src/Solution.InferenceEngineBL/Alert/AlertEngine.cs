/*
 * Decides which alertable problems in the inference engine's current inference gram to show as one
 * desktop notification, shows it, and records when each problem may be alerted again. A caller
 * passes the engine to AlertUser or AlertUserDueToAlertStateChangeInKnowledge.
 * GetAlertableProblems pairs problems with their newer symptoms and filters them by the
 * shown-problem list and by stored next-alert times. AlertUserToProblems then builds the
 * notification and creates or updates an alerted-problem record for each problem. State kept
 * across calls: the newest symptom time seen, a two-second map of recently returned problems, and
 * the list of problem ids already shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Solution.Types.Logger;
using Solution.Types.Time;
using VAIOCareToolkit.APIs;
using VAIOCareToolkit.App;
using VAIOCareToolkit.PubSub.ProcessBridge;
using VAIOCareToolkit.APIs.Notification;
using Solution.ServiceCore.Helpers;
using Solution.Types.InferenceEngine;
using Solution.Types.InferenceEngine.KnowledgeClasses;


namespace Solution.InferenceEngineBL.Alert
{
    /// <summary>
    /// Exported with a shared creation policy, so one instance, and therefore one set of the fields
    /// below, serves every importer in the composition container.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class AlertEngine
    {
        /// <summary>
        /// Inclusive threshold: a severity of 0.8 counts as high, 0.79 does not.
        /// </summary>
        private const double MIN_SEVERITY = 0.8;

        private readonly LoggerEx _logger = LoggerEx.Instance;

        /// <summary>
        /// Watermark of the newest symptom timestamp already considered; starting at MinValue means
        /// the first pass takes every symptom in the gram.
        /// </summary>
        private DateTime _lastAlertItemDt;
        /// <summary>
        /// Maps each problem id returned by the last pass to a moment two seconds after that pass;
        /// the two public entry points compare against it to tell a repeat from a new alert.
        /// </summary>
        private Dictionary<string, DateTime> _notifiedProblems;
        /// <summary>
        /// Replaced on every entry-point call by the engine's alerted ids; IsProblemSeverityHigh
        /// appends to it, so a problem that appears several times in one pass is only taken once.
        /// </summary>
        private List<string> _previouslyShownProblems;
        /// <summary>
        /// Only the faded branch of IsProblemSeverityHigh adds to this list; the only call in this
        /// class takes the other branch, which clears it.
        /// </summary>
        private readonly List<string> _fadedAlerts;
        /// <summary>
        /// Held as a field so the same delegate instance is handed to every NotifyUserActionAsync
        /// call.
        /// </summary>
        private readonly Action<List<NotificationItemState>> _notificationClicked;

        /// <summary>
        /// AllowDefault lets composition leave this null; GetAlertableProblems then collects
        /// nothing, so NotifyUserActionAsync is never reached.
        /// </summary>
        [Import(AllowRecomposition = true, AllowDefault = true)]
        private INotification _notification;

        ISolutionInferenceEngine _engine;

        /// <summary>
        /// Static, so it serializes AlertUser calls across all instances; the other entry point
        /// does not take it.
        /// </summary>
        private static readonly object ExecutionLock = new object();

        public AlertEngine()
        {
            _lastAlertItemDt = DateTime.MinValue;
            _previouslyShownProblems = new List<string>();
            _fadedAlerts = new List<string>();
            _notifiedProblems = new Dictionary<string, DateTime>();
            _notificationClicked = OnNotificationClick;
        }
        
        private void OnNotificationClick(List<NotificationItemState> notificationItemStates)
        {
            _logger.Trace(">> AlertEngine.OnNotificationClick()");

            // The check looks at any item, but the command is built from the first item in the
            // list, whichever item matched; lists built in this class hold a single LaunchApp
            // item.
            if (notificationItemStates.Any(s => s.TriggerType == ActionTriggerType.LaunchApp))
            {
                var item = notificationItemStates.FirstOrDefault();
                if (item != null)
                {
                    _logger.Debug("   Launch VAIOShell using process bridge");
                    // The problem id travels as Data so the receiving process can open the solve
                    // view for that problem.
                    var command = new CrossProcessCommandXME
                    {
                        Data = item.ProblemId,
                        Command = "VAIOCareNavigation",
                        Parameter = "Solve",
                        TargetProcess = VCHostProcess.ExecutionProcess
                    };
                    CrossModuleCommunication<CrossProcessCommandXME>.Publish(command);
                }
            }

            _logger.Trace("<< AlertEngine.OnNotificationClick()");
        }

        /// <summary>
        /// Entry point for a regular check: shows alertable problems unless they were already
        /// returned within the last two seconds.
        /// </summary>
        public void AlertUser(ISolutionInferenceEngine engine)
        {
            lock (ExecutionLock)
            {
                _logger.Debug(">> Alert.AlertUser()", LoggerEx.LoggingFilter.InferenceEngine);
                _engine = engine;

                _previouslyShownProblems = _engine.AlertedProblemIds;
                try
                {
                    var alertableProblems = GetAlertableProblems().ToList();
                    // Keeps problems never returned before or whose window has passed; e.g. P
                    // returned at 10:00:00 gets 10:00:02, so a call at 10:00:01 skips P and one at
                    // 10:00:03 shows it again.
                    var displayProblems = alertableProblems.Where(p => (!_notifiedProblems.ContainsKey(p.Id)) || _notifiedProblems[p.Id] < TestableTime.Now).ToList();

                    // Clearing first drops entries for problems not returned this time, so the map
                    // only describes the latest pass; Add cannot meet a duplicate id because the
                    // shown-list check lets each id through once.
                    _notifiedProblems.Clear();
                    alertableProblems.ForEach(p => _notifiedProblems.Add(p.Id, DateTime.Now.AddSeconds(2)));
                    AlertUserToProblems(displayProblems);
                }
                catch (Exception ex)
                {
                    _logger.ErrorException("Failed to determine what alerts to show to the user.", ex, LoggerEx.LoggingFilter.InferenceEngine);
                }
                _logger.Debug("<< Alert.AlertUser()", LoggerEx.LoggingFilter.InferenceEngine);
            }
        }

        /// <summary>
        /// Same flow as AlertUser but runs without the lock and uses the opposite window test.
        /// </summary>
        public void AlertUserDueToAlertStateChangeInKnowledge(ISolutionInferenceEngine engine)
        {
            _logger.Debug(">> Alert.AlertUserDueToAlertStateChangeInKnowledge()", LoggerEx.LoggingFilter.InferenceEngine);
            _engine = engine;

            _previouslyShownProblems = _engine.AlertedProblemIds;
            try
            {
                var alertableProblems = GetAlertableProblems().ToList();
                // Keeps problems never returned before, or still inside their two-second window,
                // so a problem just returned by the previous pass is shown again.
                var displayProblems = alertableProblems.Where(p => (!_notifiedProblems.ContainsKey(p.Id)) || _notifiedProblems[p.Id] >= TestableTime.Now).ToList();

                _notifiedProblems.Clear();
                alertableProblems.ForEach(p => _notifiedProblems.Add(p.Id, DateTime.Now.AddSeconds(2)));
                AlertUserToProblems(displayProblems);
            }
            catch (Exception ex)
            {
                _logger.ErrorException("Failed to determine what alerts to show to the user.", ex, LoggerEx.LoggingFilter.InferenceEngine);
            }
            _logger.Debug("<< Alert.AlertUserDueToAlertStateChangeInKnowledge()", LoggerEx.LoggingFilter.InferenceEngine);
        }

        /// <summary>
        /// Builds one notification for all problems and records each problem that the notification
        /// mentions; an empty list does nothing.
        /// </summary>
        private void AlertUserToProblems(List<ProblemKnowledge> displayProblems)
        {
            if (displayProblems.Any())
            {
                bool isMultipleIssuesDetected = false;

                // if there are alerts created in the user context
                //   collapsed all alerts into one with the text, Multiple issues detected.
                if (_fadedAlerts.Any() || displayProblems.Count > 1)
                {
                    isMultipleIssuesDetected = true;
                    _logger.Debug("Multiple issues detected.");
                }
                else
                    _logger.Debug("Single issue detected.");

                // Highest severity first, from the ordering in GetAlertableProblems; its id and
                // title drive the click action even when several problems are listed.
                var firstRankedProblem = displayProblems.First();

                var alertActions = new List<NotificationItemState>();
                var alertAction = new NotificationItemState
                {
                    ProblemId = firstRankedProblem.Id,
                    ProblemTitle = firstRankedProblem.AlertTitle,                    
                    TriggerType = ActionTriggerType.LaunchApp
                };
                alertActions.Add(alertAction);

                string text;
                if (!isMultipleIssuesDetected)
                {
                    // Only in the single-issue path is the one problem recorded here; the multiple
                    // path records every listed problem.
                    SaveAlertedProblem(firstRankedProblem);
                    // Indices put title, then a line break, then description, e.g. "Low disk" and
                    // "Free space" become two lines.
                    text = string.Format("{0}{2}{1}", firstRankedProblem.AlertTitle, firstRankedProblem.AlertDescription, Environment.NewLine);
                }
                else
                {
                    // Multiple issues list titles only, one per line, including the first
                    // problem's.
                    var messages = new System.Text.StringBuilder();
                    foreach (var item in displayProblems)
                    {
                        SaveAlertedProblem(item);
                        messages.AppendLine(item.AlertTitle);
                    }
                    text = messages.ToString();
                }
                _logger.Debug("   notification text: {0}", text);
                if (isMultipleIssuesDetected)
                {
                    _logger.Debug("   First Problem title: {0}", firstRankedProblem.AlertTitle);
                    _logger.Debug("   First Problem desc: {0}", firstRankedProblem.AlertDescription);
                }
                else
                {
                    _logger.Debug("   Notify title: {0}", firstRankedProblem.AlertTitle);
                    _logger.Debug("   Notify desc: {0}", firstRankedProblem.AlertDescription);
                }

                _logger.Debug("   Call NotifyUserAsync: Start");
                // The clicked callback receives the action list, so a click reaches
                // OnNotificationClick with the first problem's id.
                _notification.NotifyUserActionAsync(text, "-solutioncenter", alertActions, _notificationClicked, NotificationType.DataError, ToastDuration.Long, NotifyType.Areminder);
                _logger.Debug("   Call NotifyUserAsync: End");
            }
        }

        private IEnumerable<ProblemKnowledge> GetAlertableProblems()
        {
            // grab current user context
            InferenceGram ig = _engine.GetInferenceGram();
            List<ProblemKnowledge> problemsToAlert = new List<ProblemKnowledge>();

            // Cross-joins problems with symptoms, keeping alertable problems paired with one of
            // their own symptoms newer than the watermark; a problem with two such symptoms
            // appears twice.
            var alertTriggeredProblems = ig.Problems.SelectMany(p => ig.Symptoms, (p, s) => new { p, s })
                                  .Where(d => d.p.SymptomIds.Contains(d.s.Id) && d.p.Alertable && DateTime.Parse(d.s.TimeStamp) > _lastAlertItemDt)
                                  .OrderByDescending(d => d.p.Severity)
                                  .Select(d => d.p)
                                  .ToList();

            // if there are alerts/notifications then use them
            if (alertTriggeredProblems.Any())
            {
                _logger.Debug("   Alerts were found", LoggerEx.LoggingFilter.InferenceEngine);
                if (_notification != null)
                {
                    _logger.Debug("     Found \"{0}\" number of alert(s)", LoggerEx.LoggingFilter.InferenceEngine, alertTriggeredProblems.Count);
                    // issue the alert when the alert condition times occur,
                    // BUT interject text if the system is showing this problem over & over again to ignore it
                    foreach (var problem in alertTriggeredProblems)
                    {
                        _logger.Debug("     Found \"{0}\"", LoggerEx.LoggingFilter.InferenceEngine, problem.Title);
                        // Short-circuit: the stored next-alert time is only read for problems not
                        // already in the shown list.
                        if (ShouldShowMessage(problem) && IsTimeToAlert(problem))
                        {
                            // this is for the notification bar only
                            problemsToAlert.Add(problem);

                            // the High alert should be handled in the Diagnose page.
                            // NO NEED TO STORE THE PROBLEM IN USER CONTEXT...
                            if (IsProblemSeverityHigh(problem, false))
                                _logger.Debug("   \"{0}\" severity is high. Do not add this alert to the usercontext.ttl file", LoggerEx.LoggingFilter.InferenceEngine, problem.Title);
                            else
                                _logger.Debug("   \"{0}\" severity is NOT high. Add this alert to the usercontext.ttl file", LoggerEx.LoggingFilter.InferenceEngine, problem.Title);                          
                        }
                        else
                            _logger.Debug("   \"{0}\" alert was already shown to the user", LoggerEx.LoggingFilter.InferenceEngine, problem.Title);
                    }
                }
                {
                    // This block runs whether or not a notification service is present, so the
                    // watermark advances even when nothing is collected.
                    var latestAlert =
                        ig.Symptoms.OrderByDescending(s => s.TimeStamp)
                                   .Select(s => s.TimeStamp)
                                   .First();
                    _lastAlertItemDt = DateTime.Parse(latestAlert);
                }
            }
            else
                _logger.Debug("   Alerts were NOT found", LoggerEx.LoggingFilter.InferenceEngine);

            return problemsToAlert;
        }

        /// <summary>
        /// Storing alert in User Context 
        /// Alert does not show for alert of high severity now.
        /// So this operation will no longer be used.
        /// </summary>
        /// <param name="problemKnowledge"></param>
        public void StoreProblemAlertInUserContext(ProblemKnowledge problemKnowledge)
        {
            _logger.Debug(">> StoreProblemAlertInUserContext");
            _logger.Debug("<< StoreProblemAlertInUserContext");
        }
        
        /// <summary>
        /// Besides returning whether severity reaches MIN_SEVERITY, this updates the faded list and
        /// appends the problem id to the shown list.
        /// </summary>
        private bool IsProblemSeverityHigh(ProblemKnowledge problemKnowledge, bool bAlertFaded = false)
        {
            double severity = 0;

            if (!bAlertFaded)
            {
                _fadedAlerts.Clear();
                StoreProblemAlertInUserContext(problemKnowledge);
            }
            else
            {
                if (!_fadedAlerts.Contains(problemKnowledge.Id))
                    _fadedAlerts.Add(problemKnowledge.Id);
            }

            if (!_previouslyShownProblems.Contains(problemKnowledge.Id))
                _previouslyShownProblems.Add(problemKnowledge.Id);

            // The severity is formatted with the invariant culture and parsed back; an empty
            // string leaves severity at zero, which is not high.
            string checkStr = problemKnowledge.Severity.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(checkStr))
            {
                severity = double.Parse(checkStr);
                _logger.Debug("   \"{0}\" severity is {1}", LoggerEx.LoggingFilter.InferenceEngine, problemKnowledge.Title, problemKnowledge.Severity);
            }

            if (severity >= MIN_SEVERITY)
                return true;

            return false;
        }

        /// <summary>
        /// True only for problems whose id is not in the current shown list.
        /// </summary>
        private bool ShouldShowMessage(ProblemKnowledge problemKnowledge)
        {
            _logger.Debug(">> ShouldShowMessage");
            _logger.Debug("    ==> problemKnowledge.Id = {0}", problemKnowledge.Id);
            foreach (var item in _previouslyShownProblems)
            {
                _logger.Debug("      ==> _previouslyShownProblems.Id = {0}", item);
            }

            bool bResult = !_previouslyShownProblems.Contains(problemKnowledge.Id);

            _logger.Debug("   ShouldShowMessage is returning {0}", bResult);

            _logger.Debug("<< ShouldShowMessage");
            return bResult;
        }

        /// <summary>
        /// Record problem to "alertedProblemKnowledge.ttl" file with textKnowledge component.
        /// </summary>
        /// <param name="displayProblem">ProblemKnowledge</param>
        private void SaveAlertedProblem(ProblemKnowledge displayProblem)
        {
            // Existing records for this problem and one of its diagnostics are updated; otherwise
            // a new record file is written.
            List<AlertedProblemKnowledge> list = GetTheProblemAlertedInformation(displayProblem);
            if (list != null && list.Any())
                UpdateTurtleForAlertedProblem(list, displayProblem);
            else
                CreateNewTurtleForAlertedProblem(displayProblem);
        }

        /// <summary>
        /// Alert problem was never appear so this will be the first alerted problem.
        /// Need to record it down to Turtle file.
        /// </summary>
        /// <param name="displayProblem">ProblemKnowledge</param>
        private void CreateNewTurtleForAlertedProblem(ProblemKnowledge displayProblem)
        {
            _logger.Debug("<< CreateNewTurtleForAlertedProblem");

            InferenceGram ig = _engine.GetInferenceGram();
            // Symptoms of the problem, then every diagnostic that generates any of them; a
            // diagnostic generating two of the symptoms is listed twice.
            List<SymptomKnowledge> symptoms = ig.Symptoms.Where(s => displayProblem.SymptomIds.Contains(s.Id)).ToList();
            List<DiagnosticActionKnowledge> actions = ig.Diagnostics.SelectMany(d => symptoms, (d, s) => new { d, s })
                                                      .Where(d => d.d.GeneratesSymptomIds.Contains(d.s.Id))
                                                      .Select(d => d.d).ToList();
            foreach (var dig in actions)
            {
                if (displayProblem.Alertable)
                {
                    _logger.Debug("<< CreateNewTurtleForAlertedProblem: " + dig.Id);
                    TurtleBuilder file = new TurtleBuilder();

                    DateTime now = DateTime.Now;
                    // The entry id has one-second resolution in UTC, so it differs between
                    // iterations only because of the pause after each write.
                    string alertProblemID = "sc:AlertedProblemID-" + now.ToUniversalTime().ToString("MMddyyyy-HHmmss");
                    file.BeginAlertedProblemEntry(alertProblemID);
                    file.AddComponent(TurtleComponent.HasDiagnostic, dig.Id);
                    file.AddComponent(TurtleComponent.Computes, displayProblem.Id);
                    file.AddTimeStamp(DateTime.Now.ToUniversalTime());

                    // Falls back to the diagnostic's own interval and unit when no alert interval
                    // is set.
                    if (dig.AlertInterval == 0)
                    {
                        dig.AlertInterval = (int)dig.Interval;
                        dig.AlertIntervalUnit = dig.IntervalUnit;
                    }

                    // If both intervals are zero the entry gets no next-alert time.
                    if (dig.AlertInterval != 0)
                    {
                        DateTime dt = GetNextDateTimeForAlert(dig);
                        file.AddTimeComponent(TurtleComponent.NextAlert, dt);
                    }
                    file.EndEntry();
                    
                    // The file name uses local time to the second and is written into the symptoms
                    // folder.
                    string fileName = String.Format("alertedProblem_{0:MMddyyyy_HHmmss}.ttl", DateTime.Now);
                    var path = System.IO.Path.Combine(ConfigHelper.SymptomsFolder, fileName);
                    try
                    {                        
                        System.IO.File.WriteAllText(path, file.ToString());
                        // The one-second pause also makes the next iteration's file name and entry
                        // id differ from this one.
                        System.Threading.Thread.Sleep(1000); // wait for writing file complete.
                    }
                    catch (Exception e)
                    {
                        _logger.ErrorException(string.Format("   failed to write to file {0}!", path), e);
                    }
                }
            }
        }
        
        /// <summary>
        /// Alert problem was appear so this will be another alerted problem.
        /// Update existing Turtle file.
        /// </summary>
        /// <param name="list">List<AlertedProblemKnowledge></param>
        /// <param name="displayProblem">ProblemKnowledge</param>
        private void UpdateTurtleForAlertedProblem(List<AlertedProblemKnowledge> list, ProblemKnowledge displayProblem)
        {
            _logger.Debug("<< UpdateTurtleForAlertedProblem");

            InferenceGram ig = _engine.GetInferenceGram();
            List<SymptomKnowledge> symptoms = ig.Symptoms.Where(s => displayProblem.SymptomIds.Contains(s.Id)).ToList();
            List<DiagnosticActionKnowledge> digs = ig.Diagnostics.SelectMany(d => symptoms, (d, s) => new { d, s })
                                                      .Where(d => d.d.GeneratesSymptomIds.Contains(d.s.Id))
                                                      .Select(d => d.d).ToList();
            foreach (var item in list)
            {
                // Matches the record's diagnostic to one of the problem's diagnostics; records for
                // other problems or diagnostics are left alone.
                var dig = digs.Where(s => s.Id == item.Diagnostic).FirstOrDefault();
                if (item.Problem.Equals(displayProblem.Id) && dig != null)
                {
                    _logger.Debug("<< UpdateTurtleForAlertedProblem: " + displayProblem.Id);                    
                    if (dig.AlertInterval == 0)
                    {
                        dig.AlertInterval = (int)dig.Interval;
                        dig.AlertIntervalUnit = dig.IntervalUnit;
                    }
                    DateTime dt = GetNextDateTimeForAlert(dig);
                    // The record's next-alert time is set to now plus the alert interval,
                    // formatted as a timestamp string.
                    item.NextAlertOn = TimeStamp.GetTimeStampStr(DateTime.SpecifyKind(dt, DateTimeKind.Local));
                    // The engine receives the changed record; this class does not write it to disk
                    // itself.
                    _engine.UpdateAlertedProblemEntryForUserContext(item);
                }
            }
        }

        /// <summary>
        /// Get info from Turtle file for problem which has alert.
        /// </summary>
        /// <param name="displayProblem">ProblemKnowledge</param>
        /// <returns>List<AlertedProblemKnowledge></returns>
        private List<AlertedProblemKnowledge> GetTheProblemAlertedInformation(ProblemKnowledge displayProblem)
        {
            InferenceGram ig = _engine.GetInferenceGram();
            List<SymptomKnowledge> symptoms = ig.Symptoms.Where(s => displayProblem.SymptomIds.Contains(s.Id)).ToList();
            List<DiagnosticActionKnowledge> digs = ig.Diagnostics.SelectMany(d => symptoms, (d, s) => new { d, s })
                                                      .Where(d => d.d.GeneratesSymptomIds.Contains(d.s.Id))
                                                      .Select(d => d.d).ToList();

            // Records stored under the agent for this problem, then narrowed to those whose
            // diagnostic generates one of the problem's symptoms.
            List<AlertedProblemKnowledge> list =
                    ig.Agent.AlertedProblems.Where(ap => ap.Problem.Equals(displayProblem.Id)).ToList();

            // The join can repeat a record when a diagnostic is listed more than once.
            List<AlertedProblemKnowledge> alerted = (from ap in list
                                                     from d in digs
                                                     where ap.Diagnostic.Equals(d.Id)
                                                     select ap).ToList();

            if (alerted.Any())
            {
                return alerted;
            }
            // Returns null rather than an empty list when no record matches; both callers test for
            // null.
            return null;
        }

        /// <summary>
        /// True when the problem has no record; otherwise only the first record's next-alert time
        /// decides.
        /// </summary>
        private bool IsTimeToAlert(ProblemKnowledge displayProblem)
        {
            bool bResult = true;
            List<AlertedProblemKnowledge> list = GetTheProblemAlertedInformation(displayProblem);
            
            if (list != null && list.Any())
            {
                // False while the current time is before the stored next-alert time, or when that
                // time is empty.
                if (DateTime.Now < TerraDateTime.ToLocalTime(list[0].NextAlertOn) || string.IsNullOrEmpty(list[0].NextAlertOn))
                {
                    bResult = false;
                }
            }
            
            return bResult;
        }

        /// <summary>
        /// Adds the diagnostic's alert interval, converted by unit, to the current UTC time.
        /// </summary>
        private DateTime GetNextDateTimeForAlert(DiagnosticActionKnowledge knowledge)
        {
            TimeSpan timespan = ScheduleHelper.CalculateTimespanDuration(knowledge.AlertInterval, knowledge.AlertIntervalUnit);

            return TestableTime.UtcNow.Add(timespan);
        }
    }
}
