/*
 * Provides one shared xunit fixture for the Host collection. The assembly attribute turns off
 * parallel runs because the fixture changes process-wide state: cultures, console output, an
 * environment variable, static AppCore fields and static bus subscriptions. Tests observe the
 * plug-in through the queues of published messages, the captured console text and the engine taken
 * from the container.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Solution.ServiceCore.Helpers;
using Solution.Types.InferenceEngine;
using VAIOCareToolkit.App;
using VAIOCareToolkit.Plugins;
using VAIOCareToolkit.PubSub;
using VAIOCareToolkit.PubSub.ProcessBridge;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solution.InferenceEngineBL.Tests
{
	[CollectionDefinition("Host")]
	public class HostCollection : ICollectionFixture<HostFixture>
	{
	}

	// Does what the start does, once: a temporary data folder holding the sample cabinet, the agent service composed and loaded.
	public class HostFixture
	{
		public const string Prefix = TurtleBuilder.PrefixLine + "\n";
		/// <summary>
		/// Filled by the subscriptions at construction and never drained, so tests take
		/// Published.Count as a mark and look only past it.
		/// </summary>
		public readonly ConcurrentQueue<CrossPluginCommandXME> Published = new ConcurrentQueue<CrossPluginCommandXME>();
		public readonly ConcurrentQueue<CrossProcessCommandXME> ProcessCommands = new ConcurrentQueue<CrossProcessCommandXME>();
		private readonly StringWriter _output = new StringWriter();
		private readonly TextWriter _console;

		public HostFixture() {
			CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("en-US");
			// Default cultures also cover threads started later, so the engine's language stays
			// "en", matching the copied KnowledgeStore.en.cab.
			CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("en-US");
			_console = TextWriter.Synchronized(_output);
			Console.SetOut(_console);
			// A new GUID-named temp folder, so no earlier run's files are read.
			Environment.SetEnvironmentVariable(ConfigHelper.DataFolderVariable, Path.Combine(Path.GetTempPath(), "InferenceEngineBL.Tests-" + Guid.NewGuid().ToString("N")));
			File.Copy("KnowledgeStore.en.cab", Path.Combine(ConfigHelper.KnowledgeStoreFolder, "KnowledgeStore.en.cab"));

			// Subscribed before the modules initialize, so messages they publish at start, such as
			// InferenceEngineInitialized, are caught.
			CrossModuleCommunication<CrossPluginCommandXME>.Subscribe(Published.Enqueue);
			CrossModuleCommunication<CrossProcessCommandXME>.Subscribe(ProcessCommands.Enqueue);
			AppCore.HostProcess = VCHostProcess.VCAgentService;
			AppCore.ApplicationService = new ApplicationService(new AggregateCatalog(new AssemblyCatalog(typeof(AppCore).Assembly), new AssemblyCatalog(typeof(ModuleInit).Assembly)));
			// Each module gets ConfigureLocalization and then Initialize.
			foreach(IModuleInit module in AppCore.ApplicationService.GetInstancesOf<IModuleInit>()) {
				module.ConfigureLocalization();
				module.Initialize();
			}
			CrossModuleCommunication<PluginLoadXME>.Publish(new PluginLoadXME { LoadEvent = true, InitializedEvent = true });
		}

		public ISolutionInferenceEngine Engine {
			get { return AppCore.ApplicationService.GetInstanceOf<ModuleInit>().InferenceEngine; }
		}

		public bool PublishedSince(int mark, string command) {
			// Enumerating the concurrent queue gives a snapshot in publish order.
			return Published.Skip(mark).Any(c => c.Command == command);
		}

		public int OutputCount(string text) {
			lock(_console) {
				// Regex.Escape makes the text count literally; counts cover all output since the
				// fixture started.
				return Regex.Matches(_output.ToString(), Regex.Escape(text)).Count;
			}
		}

		public static void DropSymptoms(string fileName, string ttl) {
			File.WriteAllText(Path.Combine(ConfigHelper.SymptomsFolder, fileName), Prefix + ttl);
		}

		public static string Now() {
			// Whole seconds only, so two calls in the same second give equal stamps.
			return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
		}

		public static void WaitFor(Func<bool> condition) {
			Stopwatch watch = Stopwatch.StartNew();
			while(!condition()) {
				// Polls every 100 ms and fails the test after 20 seconds.
				Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "Timed out waiting.");
				Thread.Sleep(100);
			}
		}
	}
}
