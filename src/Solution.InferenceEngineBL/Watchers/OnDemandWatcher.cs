/*
 * Treats the creation or change of ondemand.trg in the inferences folder as a trigger. The watcher
 * deletes the file and publishes a cross-plugin command to all listeners. The file is only a
 * signal: its content is never read.
 */
using System;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Threading;
using Solution.ServiceCore.Helpers;
using VAIOCareToolkit.App;
using VAIOCareToolkit.PubSub;

namespace Solution.InferenceEngineBL.Watchers
{
	[PartCreationPolicy(CreationPolicy.Shared)]
	[Export]
	public class OnDemandWatcher : BaseFileWatcher
	{

		public OnDemandWatcher()
			: base(ConfigHelper.InferencesFolder, "ondemand.trg") {
			Logger.Trace(">> OnDemandWatcher()");
			Watcher.IncludeSubdirectories = false;
			Logger.Trace("<< OnDemandWatcher()");
		}

		public override void Dispose() {
			Logger.Trace(">> KnowledgeWatcher.Dispose()");
			base.Dispose();
			Logger.Trace("<< KnowledgeWatcher.Dispose()");
		}

		protected override void FileChanged(object sender, FileSystemEventArgs e) {
			// The name is compared case-insensitively with the invariant culture, so
			// "OnDemand.TRG" also matches.
			if(String.Compare(e.Name, "ondemand.trg", true, CultureInfo.InvariantCulture) == 0) {
				string ondemandTriggerFile = Path.Combine(ConfigHelper.InferencesFolder, "ondemand.trg");
				// An event that arrives after the file is already deleted finds it missing and
				// publishes nothing.
				if(File.Exists(ondemandTriggerFile)) {
					// This wait of one second blocks the thread that raised the event, before the
					// file is deleted.
					Thread.Sleep(1000);
					BaseFileHelper.DeleteFile(ondemandTriggerFile);

					// Notify all listeners
					var command = new CrossPluginCommandXME {Command = "VaioCareUIDisplayed"};
					CrossModuleCommunication<CrossPluginCommandXME>.Publish(command);
				}
			}
		}
	}
}
