/*
 * Drives the plug-in end to end through the shared fixture. Tests send commands on the static
 * message bus, drop Turtle files into the symptoms folder or replace the knowledge files. They
 * then wait on published messages, files on disk, console output or the engine's state. All tests
 * share one engine and one context file, so each uses its own schedule ids, and most message
 * checks start from a mark taken before acting.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Solution.InferenceEngineBL.Alert;
using Solution.ServiceCore.Helpers;
using Solution.Types.CommandXME;
using Solution.Types.InferenceEngine;
using Solution.Types.InferenceEngine.KnowledgeClasses;
using VAIOCareToolkit.App;
using VAIOCareToolkit.APIs.Notification;
using VAIOCareToolkit.PubSub;
using Xunit;

namespace Solution.InferenceEngineBL.Tests
{
	// What the plug-in does, through ModuleInit as the start loads it.
	[Collection("Host")]
	public class ModuleTests
	{
		private readonly HostFixture _host;

		public ModuleTests(HostFixture host) {
			_host = host;
		}

		private static void Send(string command, object data, string parameter = null, string target = null) {
			// The stub's Publish calls every subscriber on this thread before returning; the tests
			// check results right after Send without waiting.
			CrossModuleCommunication<CrossPluginCommandXME>.Publish(new CrossPluginCommandXME { Command = command, Data = data, Parameter = parameter, EventTarget = target });
		}

		private static List<ScheduleKnowledge> Schedule(string id) {
			return new List<ScheduleKnowledge> { new ScheduleKnowledge { Id = id, Diagnostic = "sc:CheckDisk", NextRun = "2026-12-24T00:00:00Z" } };
		}

		private bool HasSchedule(string id) {
			// Reads the context, so it does not depend on a rebuild.
			return _host.Engine.GetPersistedSchedule().Any(s => s.Id == id);
		}

		[Fact]
		public void AgentServiceStartLoadsKnowledgeWritesInferencesAndPublishes() {
			// Mark 0 looks back to the fixture's start, when the agent service loaded.
			Assert.True(_host.PublishedSince(0, "InferenceEngineInitialized"));
			Assert.True(File.Exists(Path.Combine(ConfigHelper.InferencesFolder, "Inferences.xml")));
			// OrderBy makes the check independent of the order in which the knowledge yields its
			// actions.
			Assert.Equal(new[] { "sc:CheckBattery", "sc:CheckDisk", "sc:CheckStorage" }, _host.Engine.Diagnostics.Select(d => d.Id).OrderBy(id => id));
			Assert.True(AppCore.WcfHosts.Hosts.ContainsKey("Search"));
		}

		private class AppHostModule : ModuleInit
		{
			/// <summary>
			/// A fresh instance outside the container, used to run the post-load step as the app
			/// host would.
			/// </summary>
			public void Load() {
				InitializePostLoadPlugins(new PluginLoadXME { LoadEvent = true, InitializedEvent = true });
			}
		}

		[Fact]
		public void AppHostStartAddsTheUserComponentAndKeepsTheContext() {
			// Persisted first, so the test can show that the app-host start adds the user
			// component without losing earlier context.
			_host.Engine.AssertSchedule(Schedule("sc:AppHostCheck"), true);
			AppCore.HostProcess = VCHostProcess.VCAppHost;
			try {
				new AppHostModule().Load();
			}
			finally {
				// HostProcess is static, so it is restored even when Load throws; otherwise later
				// tests would run as the app host.
				AppCore.HostProcess = VCHostProcess.VCAgentService;
			}
			string context = UserContextFileHelper.ReadContext();
			Assert.Contains("sc:UserComponent a sc:Component", context);
			Assert.Contains("sc:country \"US\"", context);
			Assert.Contains("sc:language \"en\"", context);
			Assert.Contains("sc:AppHostCheck", context);
		}

		[Fact]
		public void SymptomFileIsAssertedBackedUpAndScheduleChangePublished() {
			int mark = _host.Published.Count;
			HostFixture.DropSymptoms("collect.ttl", "sc:UnknownSymptom a sc:Instance ; sc:found \"true\" ; sc:timeStamp \"" + HostFixture.Now() + "\" .\n"
				+ "sc:CollectCheck a sc:Schedule ; sc:hasDiagnostic sc:CheckBattery .");
			// The schedule change in the file is what makes the plug-in publish the diagnostic
			// knowledge.
			HostFixture.WaitFor(() => _host.PublishedSince(mark, "Solution.Scheduler.DiagnosticKnowledge"));
			var models = (RetrievedScheduleCollection)_host.Published.Skip(mark).First(c => c.Command == "Solution.Scheduler.DiagnosticKnowledge").Data;
			Assert.Contains(models.PersistedSchedule, s => s.Id == "sc:CollectCheck");
			Assert.True(File.Exists(Path.Combine(ConfigHelper.SymptomsFolder, "Backup", "collect.ttl")));
			// The earlier inferences file is kept as Inferences-old.xml when new inferences are
			// written.
			Assert.True(File.Exists(Path.Combine(ConfigHelper.InferencesFolder, "Inferences-old.xml")));
			Assert.Contains(_host.Engine.GetInferenceGram().Symptoms, s => s.Id == "sc:UnknownSymptom");
			Assert.Contains("sc:UnknownSymptom", UserContextFileHelper.ReadContext());

			// Without a change in the schedule or the diagnostics nothing is published.
			mark = _host.Published.Count;
			HostFixture.DropSymptoms("collect2.ttl", "sc:UnknownSymptom sc:found \"false\" .");
			// The backup copy shows that the second file was handled; the sleep gives a late
			// publish time to arrive before the check that none came.
			HostFixture.WaitFor(() => File.Exists(Path.Combine(ConfigHelper.SymptomsFolder, "Backup", "collect2.ttl")));
			Thread.Sleep(500);
			Assert.False(_host.PublishedSince(mark, "Solution.Scheduler.DiagnosticKnowledge"));
		}

		[Fact]
		public void AlertShowsOneToastRecordsItAndClickNavigates() {
			HostFixture.DropSymptoms("alert.ttl", "sc:BatteryWorn a sc:Instance ; sc:found \"true\" ; sc:timeStamp \"" + HostFixture.Now() + "\" .");
			// The count covers all output since the start; this is the only test that shows
			// toasts.
			HostFixture.WaitFor(() => _host.OutputCount("Toast: ") == 1);
			var toast = (ToastNotification)AppCore.ApplicationService.GetInstanceOf<INotification>();
			// Title and description are joined by a newline; removing "\r" lets the check hold
			// with either line ending.
			Assert.Equal("Your battery is wearing out\nCheck the battery's health.", toast.LastText.Replace("\r", ""));
			HostFixture.WaitFor(() => _host.Engine.GetInferenceGram().Agent.AlertedProblems.Any(ap => ap.Problem == "sc:BatteryDegraded"));
			Assert.Contains("sc:BatteryDegraded", _host.Engine.AlertedProblemIds);

			toast.Click();
			// Single requires exactly one cross-process command since the fixture started, and
			// this click sends it.
			var navigation = _host.ProcessCommands.Single();
			Assert.Equal(new object[] { "VAIOCareNavigation", "Solve", "sc:BatteryDegraded", VCHostProcess.ExecutionProcess },
				new object[] { navigation.Command, navigation.Parameter, navigation.Data, navigation.TargetProcess });

			// A newer symptom before the next alert time: no second toast, from either check.
			Thread.Sleep(1000);
			HostFixture.DropSymptoms("alert2.ttl", "sc:BatteryWorn sc:timeStamp \"" + HostFixture.Now() + "\" .");
			HostFixture.WaitFor(() => File.Exists(Path.Combine(ConfigHelper.SymptomsFolder, "Backup", "alert2.ttl")));
			Thread.Sleep(1000);
			// Runs the alert check directly as well as through the file drop.
			AppCore.ApplicationService.GetInstanceOf<AlertEngine>().AlertUserDueToAlertStateChangeInKnowledge(_host.Engine);
			Assert.Equal(1, _host.OutputCount("Toast: "));

			// Past its next alert time it is shown again; several problems show their titles, and the existing entry is updated.
			string entry = _host.Engine.GetInferenceGram().Agent.AlertedProblems.First(ap => ap.Problem == "sc:BatteryDegraded").Id;
			// A past nextAlert, persisted, makes the existing entry due again and removes its
			// problem from AlertedProblemIds at once.
			_host.Engine.UpdateContext(HostFixture.Prefix + entry + " sc:nextAlert \"2000-01-01T00:00:00Z\" .", true);
			Assert.DoesNotContain("sc:BatteryDegraded", _host.Engine.AlertedProblemIds);
			HostFixture.DropSymptoms("alert3.ttl", "sc:BatteryWorn sc:timeStamp \"" + HostFixture.Now() + "\" .\n"
				+ "sc:DiskAlmostFull a sc:Instance ; sc:found \"true\" ; sc:timeStamp \"" + HostFixture.Now() + "\" .");
			HostFixture.WaitFor(() => _host.OutputCount("Toast: ") == 2);
			// With several problems the toast lists each title on its own line, with no
			// description.
			Assert.Equal("Your disk is almost full\nYour battery is wearing out\n", toast.LastText.Replace("\r", ""));
			HostFixture.WaitFor(() => _host.Engine.AlertedProblemIds.Contains("sc:LowDiskSpace"));
			// Each diagnostic that generates its symptom is recorded in an entry and a file of its own.
			HostFixture.WaitFor(() => _host.Engine.GetInferenceGram().Agent.AlertedProblems.Where(ap => ap.Problem == "sc:LowDiskSpace")
				.Select(ap => ap.Diagnostic).OrderBy(id => id).SequenceEqual(new[] { "sc:CheckDisk", "sc:CheckStorage" }));
			// The existing entry holds again only because the second alert set its nextAlert ahead
			// once more.
			Assert.Contains("sc:BatteryDegraded", _host.Engine.AlertedProblemIds);
		}

		[Fact]
		public void ReplacedKnowledgeStoreReinitializesTheEngine() {
			_host.Engine.InitializeWithContextTtl(string.Empty, UserContextFileHelper.ReadContext());
			// An empty knowledge string plus a rebuild leaves no diagnostics, so the count of 3
			// later can only come from the reload.
			_host.Engine.UpdateInferences(string.Empty);
			Assert.Empty(_host.Engine.Diagnostics);
			int mark = _host.Published.Count;
			// Overwriting the cabinet with the same file is enough to trigger the reload; the
			// diagnostics are already rebuilt when KnowledgeStoreUpdated is published.
			File.Copy("KnowledgeStore.en.cab", Path.Combine(ConfigHelper.KnowledgeStoreFolder, "KnowledgeStore.en.cab"), true);
			HostFixture.WaitFor(() => _host.PublishedSince(mark, "KnowledgeStoreUpdated"));
			Assert.Equal(3, _host.Engine.Diagnostics.Count);
		}

		[Fact]
		public void UserContextLanguageChangeLoadsThatKnowledgeOnce() {
			// Gives the plug-in a cabinet for "de" to load when the language changes.
			File.Copy("KnowledgeStore.stored.cab", Path.Combine(ConfigHelper.KnowledgeStoreFolder, "KnowledgeStore.de.cab"), true);
			_host.Engine.InitializeWithContextTtl(string.Empty, UserContextFileHelper.ReadContext());
			int mark = _host.Published.Count;
			// Replaces the country and language values of sc:UserComponent, which is the change
			// the plug-in reacts to.
			_host.Engine.UpdateContext(HostFixture.Prefix + "sc:UserComponent a sc:Component ; sc:country \"DE\" ; sc:language \"de\" .", true);
			HostFixture.WaitFor(() => _host.PublishedSince(mark, "KnowledgeStoreUpdated"));
			Assert.Equal(3, _host.Engine.Diagnostics.Count);

			mark = _host.Published.Count;
			// Rewriting the file unchanged keeps the same language, so no reload may follow; the
			// sleep leaves time for one to show up.
			File.WriteAllText(UserContextFileHelper.UserContextFile, UserContextFileHelper.ReadContext());
			Thread.Sleep(1000);
			Assert.False(_host.PublishedSince(mark, "KnowledgeStoreUpdated"));
		}

		[Fact]
		public void OnDemandTriggerIsDeletedAndPublished() {
			int mark = _host.Published.Count;
			string trigger = Path.Combine(ConfigHelper.InferencesFolder, "ondemand.trg");
			File.WriteAllText(trigger, string.Empty);
			HostFixture.WaitFor(() => _host.PublishedSince(mark, "VaioCareUIDisplayed"));
			// The trigger is deleted before the publish that the wait sees.
			Assert.False(File.Exists(trigger));
		}

		[Fact]
		public void AssertScheduleKeepsTheEntriesAndRefusesOtherData() {
			Send("AssertSchedule", Schedule("sc:AssertedCheck"));
			Assert.True(HasSchedule("sc:AssertedCheck"));
			Assert.Contains("sc:AssertedCheck", UserContextFileHelper.ReadContext());

			int count = _host.Engine.GetPersistedSchedule().Count;
			// A plain string instead of a schedule list is ignored, leaving the count unchanged.
			Send("AssertSchedule", "sc:OtherCheck");
			Assert.Equal(count, _host.Engine.GetPersistedSchedule().Count);
		}

		[Fact]
		public void DeleteEntriesRemovesThemAndRefusesOtherData() {
			Send("AssertSchedule", Schedule("sc:DeletedCheck"));
			// A list of schedules is not a list of ids, so nothing is removed; only the string
			// list on the next call deletes the entry.
			Send("DeleteEntriesFromPersistedList", Schedule("sc:DeletedCheck"));
			Assert.True(HasSchedule("sc:DeletedCheck"));
			Send("DeleteEntriesFromPersistedList", new List<string> { "sc:DeletedCheck" });
			Assert.False(HasSchedule("sc:DeletedCheck"));
			Assert.DoesNotContain("sc:DeletedCheck", UserContextFileHelper.ReadContext());
		}

		[Fact]
		public void DiagnosticResultAssertsSymptomsAndUpdatesInferences() {
			var payload = new PowerShellExecutionResultPayload {
				Knowledge = new DiagnosticActionKnowledge { Id = "sc:CheckDisk", GeneratesSymptomIds = new List<string> { "sc:DiskAlmostFull" } },
				Exceptions = new List<string> { "Drive \"C:\\\" not ready" }
			};
			// Parameter "true" asserts the diagnostic's symptoms as found and rebuilds, so
			// LowDiskSpace appears.
			Send("AssertDiagnosticResult", payload, "true");
			Assert.Contains(_host.Engine.GetInferenceGram().Problems, p => p.Id == "sc:LowDiskSpace");
			// The exception text is stored escaped in Turtle: Drive "C:\" not ready is written as
			// Drive \"C:\\\" not ready.
			Assert.Contains("Drive \\\"C:\\\\\\\" not ready", UserContextFileHelper.ReadContext());

			// Parameter "false" marks the symptoms not found, so the problem leaves the rebuilt
			// gram; a string payload then changes nothing.
			Send("AssertDiagnosticResult", payload, "false");
			Assert.DoesNotContain(_host.Engine.GetInferenceGram().Problems, p => p.Id == "sc:LowDiskSpace");
			Send("AssertDiagnosticResult", "not a payload", "true");
			Assert.DoesNotContain(_host.Engine.GetInferenceGram().Problems, p => p.Id == "sc:LowDiskSpace");
		}

		[Fact]
		public void DiagnosticsQueryAnswersTheScheduleCollection() {
			// The query target is the plug-in's name; only GetDiagnosticsCommand gets an answer,
			// and other commands get null.
			var collection = (RetrievedScheduleCollection)CrossModuleCommunication<CrossPluginCommandXME>.Query("Solution.InferenceEngineBL", new CrossPluginCommandXME { Command = "GetDiagnosticsCommand" });
			Assert.Equal(3, collection.Diagnostics.Count);
			Assert.NotNull(collection.PersistedSchedule);
			// The collection carries the very engine instance the container holds, not a copy.
			Assert.Same(_host.Engine, collection.InferenceEngine);
			Assert.Null(CrossModuleCommunication<CrossPluginCommandXME>.Query("Solution.InferenceEngineBL", new CrossPluginCommandXME { Command = "Other" }));
		}

		[Fact]
		public void ShutdownWaitsForTheMetrics() {
			int count = _host.OutputCount("Metrics complete");
			Send("shutdownapp", null);
			// The stub writes "Metrics complete" once per call, on this thread, so the count rises
			// by exactly one.
			Assert.Equal(count + 1, _host.OutputCount("Metrics complete"));
		}

		[Fact]
		public void CommandsForOtherModulesAreIgnored() {
			// An EventTarget naming another module makes the plug-in ignore the command.
			Send("AssertSchedule", Schedule("sc:OtherModuleCheck"), null, "Solution.Scheduler");
			Assert.False(HasSchedule("sc:OtherModuleCheck"));
		}
	}
}
