/*
 * Watches the knowledge store folder for the cab file of the language current at construction; a
 * later language change does not change the watched name. On a change, a background task waits one
 * second, reloads the engine, rewrites the inferences file and publishes a KnowledgeStoreUpdated
 * command.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Threading;
using Solution.ServiceCore.Helpers;
using Solution.Types.Logger;
using VAIOCareToolkit.App;
using VAIOCareToolkit.PubSub;

namespace Solution.InferenceEngineBL.Watchers
{
	[PartCreationPolicy(CreationPolicy.Shared)]
	[Export]
	public class KnowledgeWatcher : BaseInferenceEngineFileWatcher
	{
		private bool _isWorking;

		public KnowledgeWatcher()
			: base(ConfigHelper.KnowledgeStoreFolder, string.Format("KnowledgeStore.{0}.cab", UserContextHelper.Language)) {
			Logger.Trace(">> KnowledgeWatcher()");
			Watcher.IncludeSubdirectories = false;
			Logger.Trace("<< KnowledgeWatcher()");
		}

		public override void Dispose() {
			Logger.Trace(">> KnowledgeWatcher.Dispose()");
			base.Dispose();
			Logger.Trace("<< KnowledgeWatcher.Dispose()");
		}

		protected override void FileChanged(object sender, FileSystemEventArgs e) {
			// While an update is queued or running, further events are dropped, so several events
			// from one write cause a single reload.
			if(!_isWorking) {
				_isWorking = true;
				TaskFactory.StartNew(UpdateInferenceEngineKnowledge);
			}
		}

		private void UpdateInferenceEngineKnowledge() {
			// Events that arrive during this pause are dropped by the _isWorking check, and the
			// file is read only after it.
			Thread.Sleep(1000);

			try {
				InitializeInferenceEngine();
				UpdateInferencesXml();

				Logger.Debug("Inferences updated - publishing command to any listeners");
				var command = new CrossPluginCommandXME {Command = "KnowledgeStoreUpdated"};
				CrossModuleCommunication<CrossPluginCommandXME>.Publish(command);
			}
			catch(Exception e) {
				Logger.ErrorException("Unable to initialize the Inference Engine.", e, LoggerEx.LoggingFilter.Detailed);
			}
			finally {
				// The flag is cleared even after a failure, so the next change can trigger a
				// reload again.
				_isWorking = false;
			}
		}
	}
}
