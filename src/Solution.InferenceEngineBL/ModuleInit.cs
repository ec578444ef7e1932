/*
 * Wires the inference engine into the host as a shared MEF module. Initialize only subscribes to
 * messages. The engine itself is built later, when a plugin load message reports both its load and
 * initialized flags. Setup reads the user context to pick a knowledge language, loads the
 * knowledge for that language and initializes the engine with both. In the agent service it may
 * reload knowledge for the current culture, then starts file watchers, a query responder and a
 * search host, and publishes a readiness message. In the app host it builds the user context file
 * and feeds it to the engine. In the agent service, cross-plugin commands assert or retract
 * schedules or add diagnostic results.
 */
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Globalization;
using Solution.InferenceEngineBL.Models;
using Solution.InferenceEngineBL.Watchers;
using Solution.InferenceEngineCore.InferenceEngine;
using Solution.ServiceCore.Helpers;
using Solution.ServiceCore.LogEntries;
using Solution.ServiceCore.Wcf;
using Solution.Types.CommandXME;
using Solution.Types.InferenceEngine;
using Solution.Types.InferenceEngine.KnowledgeClasses;
using Solution.Types.Logger;
using VAIOCareToolkit.App;
using VAIOCareToolkit.Plugins;
using VAIOCareToolkit.PubSub;
using VAIOCareToolkit.WcfLocalization;
using VAIOCareToolkit.WcfHelper;

namespace Solution.InferenceEngineBL
{
    /// <summary>
    /// Shared creation policy means every import of IModuleInit or ModuleInit gets this same
    /// instance, and therefore the same engine field.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IModuleInit))]
    [Export(typeof(ModuleInit))]
    public class ModuleInit : IModuleInit
    {
        #region Public Methods and Operators

        /// <summary>
        /// IsInitialized makes repeated calls subscribe only once; the flag is set before
        /// subscribing. The command subscription is made only in the agent service process, so in
        /// other hosts this class receives no cross-plugin commands.
        /// </summary>
        public virtual void Initialize()
        {
			if( !IsInitialized )
			{
                IsInitialized = true;

			    // Do not init inference engine before preload event has been published:
                // will subscribe, so can gather all needed context info from loaded module
                CrossModuleCommunication<PluginLoadXME>.Subscribe(InitializePostLoadPlugins);

				if( AppCore.HostProcess == VCHostProcess.VCAgentService )
				{
					CrossModuleCommunication<CrossPluginCommandXME>.Subscribe(OnInferenceEngineRequest);
				}
			}
        }
        #endregion

        #region Methods

        /// <summary>
        /// Relies on _inferenceEngine having already been created by InitializePostLoadPlugins,
        /// since that is the only place the field is assigned.
        /// </summary>
        protected void OnInferenceEngineRequest(CrossPluginCommandXME obj)
        {

            // The test accepts either an exact match on this module's name or no target at all.
            // For example, a target of "Other" is ignored, while an empty or null target is
            // handled here.
            if ((!string.IsNullOrEmpty(obj.EventTarget) && obj.EventTarget == "Solution.InferenceEngineBL") || string.IsNullOrEmpty(obj.EventTarget))
            {
                switch (obj.Command)
                {
                    case "AssertSchedule":
                        // Data is cast with as, so data of the wrong type becomes null; only an
                        // error is logged and nothing is asserted.
                        var scheduleKnowledgeList = obj.Data as List<ScheduleKnowledge>;
                        if(scheduleKnowledgeList != null)
                            _inferenceEngine.AssertSchedule(scheduleKnowledgeList, true);
                        else
                            _logger.Error("'AssertSchedule' message sent but Data was not of the right format!");
                        break;
                    case "DeleteEntriesFromPersistedList":
                        // Holds the names of the schedule entries to retract; data of the wrong
                        // type is logged rather than thrown.
                        var listOfNames = obj.Data as List<string>;
                        if(listOfNames != null)
                            _inferenceEngine.RetractSchedule(listOfNames, true);
                        else
                            _logger.Error("'DeleteEntriesFromPersistedList' message sent but Data was not of the right format!");
                        break;
                    case "AssertDiagnosticResult":
                        var psResult = obj.Data as PowerShellExecutionResultPayload;
                        if (psResult == null)
                        {
                            _logger.Error("Symptom found did not pass data in the correct format!");
                            // Returning here has the same effect as break, because the switch is
                            // the method's last statement.
                            return;
                        }

                        // obj.Parameter travels with the PowerShell result into the symptom. The
                        // symptom is added to the engine context first, then inferences are
                        // recomputed with an empty argument.
                        var diagnostic = SymptomModel.CreateSymptomFromDiagnostic(psResult, obj.Parameter);

                        _inferenceEngine.UpdateContext(diagnostic, true);
                        _inferenceEngine.UpdateInferences(String.Empty);
                        break;
                    case "shutdownapp":
                        // On app shutdown this blocks until pending metrics finish; the engine is
                        // not touched.
                        TerraIMetricEntry.WaitTillMetricsComplete();
                        break;
					default :
						break;

                }
            }
        }

    /// <summary>
    /// Runs for every plugin load message but proceeds only when LoadEvent and InitializedEvent are
    /// both true. Each qualifying message creates a fresh engine that replaces the field, so
    /// earlier state is dropped.
    /// </summary>
    protected virtual void InitializePostLoadPlugins(PluginLoadXME obj)
    {
        if (!(obj.LoadEvent && obj.InitializedEvent)) 
            return;

        _inferenceEngine = new InferenceEngine();

        _logger.Info(">> Initializing InferenceEngine.", LoggerEx.LoggingFilter.TriageInitializing);

        //read the kowledge from file.
        _logger.Info("   Initializing inference engine knowledge.", LoggerEx.LoggingFilter.TriageInitializing);
        // The user context is read before the knowledge, because its language decides which
        // knowledge content is loaded.
        var userContextDocument = UserContextFileHelper.ReadContext();
        var knowledgeLanguage = GetLanguageFromUserContext(userContextDocument);

        var content = KnowledgeStoreFileHelper.ReadContent(knowledgeLanguage);
        // Knowledge plus context initialize the engine here. The agent service may do this again
        // below if a language is only found later.
        _inferenceEngine.InitializeWithContextTtl(content, userContextDocument);

        if (AppCore.HostProcess == VCHostProcess.VCAgentService)
        {
            // When the user context carried no language, the agent service asks the localization
            // service for the current culture and reloads knowledge for it. Any exception is
            // logged, and the engine keeps the knowledge loaded above.
            if (string.IsNullOrEmpty(knowledgeLanguage))
            {
                try
                {
                    var localizationServiceProxy = AppCore.ApplicationService.GetInstanceOf<ILocalizationVCAgentServiceContract>();
                    var currentCultureName = localizationServiceProxy.GetCurrentCultureName();
                    if(!string.IsNullOrEmpty(currentCultureName))
                    {
                        knowledgeLanguage = currentCultureName;
                        // Culture names starting with zh keep their full name, while others shrink
                        // to the two-letter language. For example, fr-FR becomes fr, but zh-TW
                        // stays whole and is lowercased to zh-tw.
                        if (!knowledgeLanguage.StartsWith("zh")) // exception for zh
                        {
                            knowledgeLanguage = new CultureInfo(currentCultureName).TwoLetterISOLanguageName;
                        }
                        knowledgeLanguage = knowledgeLanguage.ToLowerInvariant();
                        content = KnowledgeStoreFileHelper.ReadContent(knowledgeLanguage);
                        _inferenceEngine.InitializeWithContextTtl(content, userContextDocument);
                    }
                }
                catch (Exception ex)
                {
                    _logger.ErrorException("Init inferences, failed to get language from memory: " + ex.Message, ex);
                }
                
            }
         
            //Initialize mechanism to keep inferences up to date:
            //.. When symptoms are changed on disk, new inferences have to be regenerated AND exported
            //.. When knowledge is changed on disk, new inferences have to be regenerated AND exported
            InitializeWatchers();            
        }

        // Only the app host builds the user context file and pushes it into the engine. Watchers
        // are not started in this process.
        if( AppCore.HostProcess == VCHostProcess.VCAppHost )
        {
            // If this is the initializer on the VCAppHost, we need to generate the user context
            _logger.Info("   Building initial user context.", LoggerEx.LoggingFilter.TriageInitializing);
            //Initialize local user context and inference engine
            UserContextHelper.InitializeFile();

            //Initial filling of inferences
            _logger.Info("   Updating inferences based on user context.", LoggerEx.LoggingFilter.TriageInitializing);
            _inferenceEngine.UpdateContext(UserContextHelper.UserContext, true);
        }
    }

        /// <summary>
        /// Initializes the engine with context only (null knowledge) so its component knowledge can
        /// report a Language. This needs the engine created first, and the caller reinitializes it
        /// afterwards with real content.
        /// </summary>
        private string GetLanguageFromUserContext(string userContextTtl)
        {
            _inferenceEngine.InitializeWithContextTtl(null, userContextTtl);
            return _inferenceEngine.GetComponentKnowledge().Language;
        }

        /// <summary>
        /// Initializes the file watchers and the search host.
        /// </summary>
        private void InitializeWatchers()
        {

            //Regenerate inferences every time inferences are changed on disk
            _inferencesFileWatcher = AppCore.ApplicationService.GetInstanceOf<InferencesFileWatcher>();
            // Each watcher that takes the engine receives the same instance before it is started.
            _inferencesFileWatcher.Initialize(_inferenceEngine);
            _inferencesFileWatcher.Start();

            //Export inferences to disk into a folder to be monitored by the symptomswatcher
            _logger.Info("   Export inferences.");

            //Initialize the helper to assert all symptoms residing on disk
            _symptomsWatcher = AppCore.ApplicationService.GetInstanceOf<SymptomsWatcher>();
            _symptomsWatcher.Initialize(_inferenceEngine);
            // Called before Start, so the initial export happens before symptom file events are
            // watched.
            _symptomsWatcher.UpdateInferencesXml();
  
            _logger.Info("   Starting filewatcher for symptoms.", LoggerEx.LoggingFilter.TriageInitializing);
            _symptomsWatcher.Start();

            //Create a helper to signal changes to knowledge file => reload knowledge & reload context & regenerate inferences
            _logger.Info("   Starting filewatcher for knowledge change.", LoggerEx.LoggingFilter.TriageInitializing);
            _knowledgeWatcher = AppCore.ApplicationService.GetInstanceOf<KnowledgeWatcher>();
            _knowledgeWatcher.Initialize(_inferenceEngine);
            _knowledgeWatcher.Start();

            //Create a helper to signal changes to ondemand file => reload knowledge & reload context & regenerate inferences
            _logger.Info("   Starting filewatcher for on demand.", LoggerEx.LoggingFilter.TriageInitializing);
            _onDemandWatcher = AppCore.ApplicationService.GetInstanceOf<OnDemandWatcher>();
            // This is the only watcher started without being handed the engine.
            _onDemandWatcher.Start();

            // Add watcher for user context component changes
            _logger.Info("   Starting filewatcher for user context component changes", LoggerEx.LoggingFilter.TriageInitializing);
            _userContextComponentWatcher = AppCore.ApplicationService.GetInstanceOf<UserContextComponentWatcher>();
            _userContextComponentWatcher.Initialize(_inferenceEngine);
            _userContextComponentWatcher.Start();
            // Registers ProvideQueryResponse for queries sent to this module's name; before this
            // point no query answer is provided.
            CrossModuleCommunication<CrossPluginCommandXME>.SubscribeForQuery(
                "Solution.InferenceEngineBL", ProvideQueryResponse);
            
            // The search host is opened first and then registered under the key "Search".
            var searchHost = new SearchHost();
            searchHost.Open();
            AppCore.WcfHosts.RegisterHost("Search", searchHost);
            
            _logger.Info("   Signalling InferenceEngine initialized", LoggerEx.LoggingFilter.TriageInitializing);
            // Published last, after all watchers, the query responder and the search host are set
            // up, so listeners see a fully started module.
            CrossModuleCommunication<CrossPluginCommandXME>.Publish(new CrossPluginCommandXME { Command = "InferenceEngineInitialized" });

            _logger.Info("<< Initializing InferenceEngine.", LoggerEx.LoggingFilter.TriageInitializing);
        }

        /// <summary>
        /// Answers only GetDiagnosticsCommand and returns null for any other command. Inferences
        /// are recomputed first so the returned Diagnostics reflect the current context. The
        /// collection also carries the persisted schedule and the engine itself.
        /// </summary>
        protected object ProvideQueryResponse(CrossPluginCommandXME arg)
        {
            if (arg.Command == "GetDiagnosticsCommand")
            {
                _logger.Info(">> InferenceEngineBL.ModuleInit.ProvideQueryResponse()");
                _logger.Info("   Providing answer to Diagnostic Knowledge query");
                _inferenceEngine.UpdateInferences(String.Empty);
                RetrievedScheduleCollection collection = new RetrievedScheduleCollection
                    {
                       Diagnostics = _inferenceEngine.Diagnostics,
                       PersistedSchedule = _inferenceEngine.GetPersistedSchedule(),
                       InferenceEngine = _inferenceEngine 
                    };
                _logger.Info("   Returning {0} entries",collection.Diagnostics.Count);
                
                _logger.Info("<< InferenceEngineBL.ModuleInit.ProvideQueryResponse()");
                return collection;
            }
            return null;
        }

        public void ConfigureLocalization()
        {
            // Nothing specific
        }
        #endregion

        #region Fields

        /// <summary>
        /// Process-wide logger instance shared with other code.
        /// </summary>
        private readonly LoggerEx _logger = LoggerEx.Instance;

        #endregion

        #region Properties
        public bool IsInitialized
        { get; set; }

        /// <summary>
        /// Null until a qualifying plugin load message has been processed.
        /// </summary>
        public ISolutionInferenceEngine InferenceEngine
        {
            get { return _inferenceEngine; }
        }

        #endregion

        private SymptomsWatcher _symptomsWatcher;
        private OnDemandWatcher _onDemandWatcher;
        private KnowledgeWatcher _knowledgeWatcher;
        private InferencesFileWatcher _inferencesFileWatcher;
        private UserContextComponentWatcher _userContextComponentWatcher;
        /// <summary>
        /// Protected so subclasses that override the virtual handlers can reach the engine; it is
        /// replaced on each qualifying load message.
        /// </summary>
        protected ISolutionInferenceEngine _inferenceEngine;
    }
}
