/*
 * Collects symptom .ttl files from the symptoms folder. It asserts each file into the engine,
 * moves it to a Backup subfolder and rewrites the inferences file. When the diagnostics or the
 * persisted schedule changed, it then publishes scheduler data. File events do not collect
 * directly: they start a 750 ms timer, and its Elapsed handler stops the timer and runs the
 * collection as a background task. IsCollecting and NewFilesWhileCollecting link the two: files
 * that arrive during a collection make it restart the timer when it ends. Start also starts the
 * timer, so files already present get collected.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Timers;
using Solution.ServiceCore.Helpers;
using Solution.Types.CommandXME;
using Solution.Types.InferenceEngine;
using Solution.Types.InferenceEngine.KnowledgeClasses;
using Solution.Types.Logger;
using VAIOCareToolkit.App;
using VAIOCareToolkit.PubSub;


namespace Solution.InferenceEngineBL.Watchers
{
	[Export]
	[PartCreationPolicy(CreationPolicy.Shared)]
	public class SymptomsWatcher : BaseInferenceEngineFileWatcher
	{
		#region Lock
		/// <summary>
		/// The lock is static, so one lock serves every instance.
		/// </summary>
		private static readonly object ExecutionLock = new object();
		#endregion
		
		private readonly Timer _collectionTimer;
		private readonly string _symptomsFolder;
		private readonly string _symptomsFolderBackup;

		public SymptomsWatcher()
			: base(ConfigHelper.SymptomsFolder, "*.ttl") {
			Logger.Trace(">> SymptomsWatcher()");
			_symptomsFolder = ConfigHelper.SymptomsFolder;
			// The symptoms, backup and inferences folders are created here, so later GetFiles and
			// File.Move calls find them.
			if (!Directory.Exists(_symptomsFolder)) {
				Directory.CreateDirectory(_symptomsFolder);
			}

			_symptomsFolderBackup = Path.Combine(_symptomsFolder, "Backup");
			if (!Directory.Exists(_symptomsFolderBackup)) {
				Directory.CreateDirectory(_symptomsFolderBackup);
			}

			var inferencesFolder = ConfigHelper.InferencesFolder;
			if (!Directory.Exists(inferencesFolder)) {
				Directory.CreateDirectory(inferencesFolder);
			}

			// System.Timers.Timer repeats by default, which is why SpawnCollectSymptoms stops it
			// before collecting.
			_collectionTimer = new Timer(750);
			_collectionTimer.Elapsed += SpawnCollectSymptoms;
			Watcher.IncludeSubdirectories = false;
			Logger.Trace("<< SymptomsWatcher()");
		}

		#region Properties
		public bool IsCollecting { get; set; }
		public bool NewFilesWhileCollecting { get; set; }
		#endregion

		#region Override Methods
		protected override void FileChanged(object sender, FileSystemEventArgs e) {
			lock(ExecutionLock) {
				try {
					Logger.Debug(">> SymptomsWatcher.FileChanged()");
					Logger.Debug("   Symptoms added!");

					// If SymptomsWatcher is not collecting, start a collector job
					// else, signal the collector to collect again
					if(!IsCollecting) {
						IsCollecting = true;
						Logger.Trace("   Restarting collection timer");
						// Stop followed by Start restarts the 750 ms countdown from now.
						_collectionTimer.Stop();
						_collectionTimer.Start();
					}
					else {
						Logger.Trace("   Collection is in progress - signalling collection restart when collection is done");
						// Example: file A starts the timer, and file B arrives 300 ms later and
						// only sets this flag. CollectSymptoms clears the flag when it starts, but
						// B is still in the folder and is read by GetFiles. A file C written
						// during the loop sets the flag again and brings on another collection.
						NewFilesWhileCollecting = true;
					}

					Logger.Trace("<< SymptomsWatcher.FileChanged()");
				}
				catch(Exception ex) {
					Logger.ErrorException("Exception in SymptomWatcher.\n" + ex.StackTrace, ex);
				}
			}
		}

		public override void Start() {
			base.Start();
			_collectionTimer.Start();
		}
		#endregion

		private void SpawnCollectSymptoms(object sender, ElapsedEventArgs e) {
			_collectionTimer.Stop();

			// The lock covers only the queuing of the task; the task body runs outside it.
			lock(ExecutionLock) {
				TaskFactory.StartNew(() => {
					// The gram and schedule are captured before collection so they can be compared
					// with those after it.
					InferenceGram existingGram = Engine.GetInferenceGram();

					var existingPersistedSchedule = Engine.GetPersistedSchedule();

					CollectSymptoms();
					
					var retrievedPersistedSchedule = Engine.GetPersistedSchedule();

					var compareDiagnostics = InferenceGram.CompareList(existingGram.Diagnostics, Engine.GetInferenceGram().Diagnostics);
					var comparePersistedSchedule = InferenceGram.CompareList(existingPersistedSchedule, retrievedPersistedSchedule);

					// A nonzero result from either CompareList call counts as a change and sends
					// fresh scheduling data.
					if(compareDiagnostics != 0 || comparePersistedSchedule != 0) {

						Logger.Debug(">> SymptomWatcher << Change in schedule detected -- re-initializing scheduler");

						var models = new RetrievedScheduleCollection {
							Diagnostics = Engine.Diagnostics,
							PersistedSchedule = Engine.GetPersistedSchedule(),
							InferenceEngine = Engine,
						};

						var command = new CrossPluginCommandXME {Command = "Solution.Scheduler.DiagnosticKnowledge", Data = models};
						CrossModuleCommunication<CrossPluginCommandXME>.Publish(command);

					}
					else
						Logger.Debug(">> SymptomWatcher << No change in schedule detected.");

				});
			}
		}

		private void CollectSymptoms() {
			Logger.Trace(">> SymptomsWatcher.CollectSymptoms()");

			IsCollecting = true;
			try {
				NewFilesWhileCollecting = false;
				Logger.Trace("   Collecting symptoms to infer problems and solutions");
				var dir = new DirectoryInfo(_symptomsFolder);
				var fileCount = 0;
				// GetFiles takes a snapshot; files created after this point are left for a later
				// run.
				var infoFiles = dir.GetFiles("*.ttl");
				foreach (FileInfo file in infoFiles) {

					// read symptoms from .ttl and assert
					TurtleBuilder tb = TurtleBuilder.FromFile(file.FullName);
					Engine.UpdateContext(tb.ToString(), true);
					Logger.Trace("   Asserted context from {0} --- Moving file to backup", file.Name, LoggerEx.LoggingFilter.Detailed);

					// move symptom file to backup directory
					try {
						string backupFilePath = Path.Combine(_symptomsFolderBackup, file.Name);

						// Any backup of the same name is deleted first because File.Move does not
						// overwrite.
						BaseFileHelper.DeleteFile(backupFilePath);
						File.Move(file.FullName, backupFilePath);
					}
					catch(Exception e) {
						Logger.ErrorException("   Failed to move symptom file to backup location", e, LoggerEx.LoggingFilter.Detailed);
					}

					fileCount++;
				}

				// The inferences file is rewritten only when at least one symptom file was
				// processed.
				if(fileCount > 0) {
					UpdateInferencesXml();
					IsCollecting = false;
				}
				else {
					Logger.Trace("No symptoms to assert");
				}
			}
			catch(Exception ex) {
				Logger.ErrorException("Failed to collect symptoms", ex,LoggerEx.LoggingFilter.Detailed);
			}
			finally {
				// The flag is cleared even on failure, so the next file event starts the timer
				// again.
				IsCollecting = false;
			}

			// The restarted timer fires again after 750 ms, to collect files that were flagged
			// during this run.
			if(NewFilesWhileCollecting)
				_collectionTimer.Start();
			Logger.Trace("<< SymptomsWatcher.CollectSymptoms()");
		}
		
	}
}
