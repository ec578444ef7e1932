/*
 * Adds an inference engine to the file watcher, and Initialize must supply it before any other
 * method here runs because Engine is used without a null check. UpdateInferencesXml recomputes the
 * inferences and writes them as encrypted XML to Inferences.xml, first moving any earlier file to
 * Inferences-old.xml. InitializeInferenceEngine reloads the engine from the knowledge store for
 * the current user language together with the user context file.
 */
using System;
using System.IO;
using System.Threading;
using Solution.ServiceCore.Helpers;
using Solution.Types.InferenceEngine;
using Solution.Types.Logger;

namespace Solution.InferenceEngineBL.Watchers
{
	public abstract class BaseInferenceEngineFileWatcher : BaseFileWatcher
	{

		protected BaseInferenceEngineFileWatcher(string path, string filter) : base(path, filter) {
		}

		public void Initialize(ISolutionInferenceEngine inferenceEngine) {
			Engine = inferenceEngine;
		}

		public void UpdateInferencesXml() {
			Logger.Trace(">> SymptomsWatcher.UpdateInferencesXml()");
			try {
				Engine.UpdateInferences(string.Empty);
				InferenceGram inferenceGram = Engine.GetInferenceGram();

				string filename = Path.Combine(ConfigHelper.InferencesFolder, "Inferences.xml");
				string backupFile = Path.Combine(ConfigHelper.InferencesFolder, "Inferences-old.xml");
				if(File.Exists(filename)) {
					Logger.Trace("Deleting old inference file.");
					// The old backup is removed first because File.Move fails when its target
					// already exists.
					BaseFileHelper.DeleteFile(backupFile);

					int attempt = 0;
					// On IOException, for example while the file is held open, the move is retried
					// up to 10 times at 150 ms intervals. After the tenth failure the loop ends
					// and the new file is still written. Any other exception is rethrown and lands
					// in the outer catch, so nothing is written.
					do {
						try {
							File.Move(filename, backupFile);
							break;
						}
						catch(IOException) {
							Logger.Debug("Failed to backup existing inferences file. Attempt #{0}", attempt);
							attempt++;
							Thread.Sleep(150);
						}
						catch(Exception ex) {
							Logger.ErrorException("Failed to backup inferences file", ex);
							throw;
						}
					} while (attempt < 10);
				}

				SerializationHelper.SerializeToEncryptedXml(inferenceGram, filename);
				Logger.Trace("Serializing results to file {0}", LoggerEx.LoggingFilter.Detailed, filename);
			}
			catch(Exception e) {
				Logger.ErrorException("Failed to update Inferences.xml", e, LoggerEx.LoggingFilter.Detailed);
			}
			Logger.Trace("<< SymptomsWatcher.UpdateInferencesXml()");
		}

		#region Protected Methods
		protected void InitializeInferenceEngine() {
			// The knowledge file is picked by UserContextHelper.Language at the time of the call.
			string knowledgeDocument = KnowledgeStoreFileHelper.ReadContent(UserContextHelper.Language);
			string userContextDocument = UserContextFileHelper.ReadContext();
			Engine.InitializeWithContextTtl(knowledgeDocument, userContextDocument);
		}
		#endregion

		#region Fields
		protected ISolutionInferenceEngine Engine;
		#endregion

	}
}
