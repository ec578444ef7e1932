/*
 * Reacts to changes of Inferences.xml in the configured inferences folder by asking the imported
 * alert engine to alert the user.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using Solution.InferenceEngineBL.Alert;
using Solution.ServiceCore.Helpers;
using VAIOCareToolkit.App;
using VAIOCareToolkit.PubSub;

namespace Solution.InferenceEngineBL.Watchers
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export]
    public class InferencesFileWatcher : BaseInferenceEngineFileWatcher
    {
        [Import]
        private AlertEngine _alertEngine;

        public InferencesFileWatcher()
            : base(ConfigHelper.InferencesFolder, "Inferences.xml")
        {
        }

        /// <summary>
        /// Ignores which kind of change occurred; every event triggers an alert with the base
        /// class's Engine.
        /// </summary>
        protected override void FileChanged(Object sender, FileSystemEventArgs e)
        {
            _alertEngine.AlertUser(Engine);
        }
    }
}
