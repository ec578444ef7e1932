// The start: does the host's part of the VAIO Care toolkit for the plug-in.
using System;
using System.ComponentModel.Composition.Hosting;
using VAIOCareToolkit.APIs.Notification;
using VAIOCareToolkit.App;
using VAIOCareToolkit.Plugins;
using VAIOCareToolkit.PubSub;
using VAIOCareToolkit.PubSub.ProcessBridge;

namespace Host
{
	/// <summary>
	/// HostProcess is set from the first argument only when it is exactly "VCAppHost"; no argument
	/// or any other value selects VCAgentService.
	/// </summary>
	internal static class Program
	{
		static void Main(string[] args) {
			AppCore.HostProcess = args.Length > 0 && args[0] == "VCAppHost" ? VCHostProcess.VCAppHost : VCHostProcess.VCAgentService;
			// The catalog joins the parts of two assemblies, and GetInstancesOf below finds its
			// modules there.
			AppCore.ApplicationService = new ApplicationService(new AggregateCatalog(new AssemblyCatalog(typeof(AppCore).Assembly), new AssemblyCatalog(typeof(Solution.InferenceEngineBL.ModuleInit).Assembly)));

			// These subscribers echo every published command to the console, so module traffic can
			// be watched.
			CrossModuleCommunication<CrossPluginCommandXME>.Subscribe(m => Console.WriteLine("Published CrossPluginCommandXME " + m.Command + " " + m.Data));
			CrossModuleCommunication<CrossProcessCommandXME>.Subscribe(m => Console.WriteLine("Published CrossProcessCommandXME " + m.Command + " " + m.Parameter + " " + m.Data + " -> " + m.TargetProcess));

			// Each module gets its localization configured before Initialize runs.
			foreach(var module in AppCore.ApplicationService.GetInstancesOf<IModuleInit>()) {
				module.ConfigureLocalization();
				module.Initialize();
			}

			// This is published only after all modules have initialized.
			CrossModuleCommunication<PluginLoadXME>.Publish(new PluginLoadXME { LoadEvent = true, InitializedEvent = true });

			// An empty line or end of input publishes shutdownapp and exits, "click" clicks the
			// notification, and any other line is ignored.
			while(true) {
				var line = Console.ReadLine();
				if(string.IsNullOrEmpty(line)) {
					CrossModuleCommunication<CrossPluginCommandXME>.Publish(new CrossPluginCommandXME { Command = "shutdownapp" });
					return;
				}
				// The cast requires the registered INotification to be a ToastNotification, or it
				// throws InvalidCastException.
				if(line == "click") {
					((ToastNotification)AppCore.ApplicationService.GetInstanceOf<INotification>()).Click();
				}
			}
		}
	}
}
