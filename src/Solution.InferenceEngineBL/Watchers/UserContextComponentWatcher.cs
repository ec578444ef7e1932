/*
 * Watches UserContext.ttl in the knowledge store folder and reads it through a separate
 * SimpleReasoner to get the component's country and language. Only when that knowledge is
 * non-empty and differs from the values last read does it reinitialize the main engine with the
 * knowledge for that language. It then updates the inferences and publishes KnowledgeStoreUpdated.
 * Initialize must supply the main engine first. A lock per instance handles one event at a time.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using Solution.InferenceEngineCore.Reasoners;
using Solution.ServiceCore.Helpers;
using Solution.Types.InferenceEngine;
using Solution.Types.Logger;
using VAIOCareToolkit.App;
using VAIOCareToolkit.PubSub;

namespace Solution.InferenceEngineBL.Watchers
{
	[PartCreationPolicy(CreationPolicy.Shared)]
	[Export]
	public class UserContextComponentWatcher : BaseFileWatcher
	{
		#region Fields

		private ISolutionInferenceEngine _actualInferenceEngine;
		private ISolutionReasoner _temporaryInferenceEngine;
		private readonly LoggerEx _logger = LoggerEx.Instance;

		// To avoid race condition
		private readonly object ExecuteLock = new object();

		/// <summary>
		/// Both start empty, so the first non-empty knowledge whose country or language is set
		/// counts as new.
		/// </summary>
		private string _oldCountry = string.Empty;
		private string _oldLanguage = string.Empty;
		#endregion

		// Lazily creates a single instance of the Simple Reasoner
		private ISolutionReasoner TemporaryInferenceEngine
		{
			get { return _temporaryInferenceEngine ?? (_temporaryInferenceEngine = new SimpleReasoner()); }
		}

		public UserContextComponentWatcher()
			: base(ConfigHelper.KnowledgeStoreFolder, "UserContext.ttl") { }

		protected override void FileChanged(object sender, FileSystemEventArgs e) {
			lock(ExecuteLock) {
				try {
					string userContextDocument = UserContextFileHelper.ReadContext();

					// An empty or whitespace-only file returns before the stored country and
					// language are changed.
					if(string.IsNullOrWhiteSpace(userContextDocument))
						return;

					// The reasoner is cleared first so that facts from an earlier file do not mix
					// with the new ones.
					TemporaryInferenceEngine.UserContext.Clear();
					TemporaryInferenceEngine.UserContext.LoadFromTurtleString(userContextDocument);

					_logger.Trace(">> UserContextComponentWatcher.FileChanged()");
					ComponentKnowledge componentKnowledge = TemporaryInferenceEngine.GetComponentKnowledge();

					if(!componentKnowledge.IsEmpty()) {

						// Example: stored "US"/"en" with new "US"/"fr" reloads the engine with the
						// "fr" knowledge, while "US"/"en" again does nothing.
						if(componentKnowledge.Country != _oldCountry || componentKnowledge.Language != _oldLanguage) {
							_logger.Trace("   Component information is new or different from previous data");

							// The language comes from the file's content, not from
							// UserContextHelper.Language.
							string knowledgeDocument = KnowledgeStoreFileHelper.ReadContent(componentKnowledge.Language);
							_actualInferenceEngine.InitializeWithContextTtl(knowledgeDocument, userContextDocument);
							_actualInferenceEngine.UpdateInferences(string.Empty);

							Logger.Debug("    Inferences updated - publishing command to any listeners");
							var command = new CrossPluginCommandXME {Command = "KnowledgeStoreUpdated"};
							CrossModuleCommunication<CrossPluginCommandXME>.Publish(command);
						}
					}
					// The values are stored after every successful read, including empty
					// knowledge, so the next event compares against the latest file.
					_oldCountry = componentKnowledge.Country;
					_oldLanguage = componentKnowledge.Language;
					_logger.Trace("<< UserContextComponentWatcher.FileChanged()");
				}
				catch(Exception ex) {
					// On an exception the stored values stay as they were, so the same change is
					// tried again on the next event.
					_logger.ErrorException("Exception in FileChanged().\n" + ex.StackTrace, ex);
				}
			}
		}

		public void Initialize(ISolutionInferenceEngine inferenceEngine) {
			_actualInferenceEngine = inferenceEngine;
		}

	}
}
