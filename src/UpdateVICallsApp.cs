/*
 * Command-line tool that turns its arguments into an UpdateVICallsConfiguration and hands it to
 * UpdateVICallsProcessor, which works on one sequence file, one workspace or one directory. Main
 * sets up engine settings and may read an environment path from the arguments. It then constructs
 * the app, which creates the engine, acquires a license, loads type palettes and creates the
 * translator. Run parses the arguments before anything else. An invalid configuration or a help
 * request only prints usage text. Otherwise FullInitialization creates the processor and checks
 * the LabVIEW version, and UpdateSequenceFiles registers the log callback and starts processing.
 * The mSilent and mPrintHelpOnly flags are set while parsing and decide what is printed
 * afterwards, and Cleanup releases the engine once Main is done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Utility;
using NationalInstruments.TestStand.TSUtils;

namespace UpdateVICalls
{
    internal class UpdateVICallsApp
    {
        // Tokens for command line arguments
        private const string HELP_SWITCH = "/help";
        /// <summary>
        /// Matched directly in the parsing loop with a plain comparison, not through the recognized
        /// switch set that holds "/help".
        /// </summary>
        private const string HELP_SHORT_SWITCH = "/?";

        // Tokens for changing application settings or adding more files to process
        // at time of invocation
        private const string PROCESS_LOCKED_FILES_PASSWORDS = "/seqFilePasswords";

        /// <summary>
        /// Each VI family (Express, standard and NXG) has four modes, which map to its
        /// Process/Update/ForceUpdate flags as follows: skip sets false/false/false, logOnly sets
        /// true/false/false, reloadModified sets true/true/false and forceReload sets
        /// true/true/true. When two switches of the same family are given, the later one wins
        /// because each branch overwrites all three flags.
        /// </summary>
        private const string EXPRESS_VI_SKIP_SWITCH = "/ExpressVI:skip";
        private const string EXPRESS_VI_LOG_ONLY_SWITCH = "/ExpressVI:logOnly";
        private const string EXPRESS_VI_RELOAD_MODIFIED_SWITCH = "/ExpressVI:reloadModified";
        private const string EXPRESS_VI_FORCE_RELOAD_SWITCH = "/ExpressVI:forceReload";

        private const string STANDARD_VI_SKIP_SWITCH = "/StandardVI:skip";
        private const string STANDARD_VI_LOG_ONLY_SWITCH = "/StandardVI:logOnly";
        private const string STANDARD_VI_RELOAD_MODIFIED_SWITCH = "/StandardVI:reloadModified";
        private const string STANDARD_VI_FORCE_RELOAD_SWITCH = "/StandardVI:forceReload";

        private const string IGNORE_VI_NAMESPACE_SWITCH = "/ignoreVINamespace";

        /// <summary>
        /// Any of these except skip turns on ProcessGVI, which the parsing loop rejects when the
        /// engine is 32-bit.
        /// </summary>
        private const string GVI_SKIP_SWITCH = "/LabVIEWNXGVI:skip";
        private const string GVI_LOG_ONLY_SWITCH = "/LabVIEWNXGVI:logOnly";
        private const string GVI_RELOAD_MODIFIED_SWITCH = "/LabVIEWNXGVI:reloadModified";
        private const string GVI_FORCE_RELOAD_SWITCH = "/LabVIEWNXGVI:forceReload";

        /// <summary>
        /// /logFile, /VIPasswords and /seqFilePasswords each consume the next argument as their
        /// value, and that value must not itself be a recognized switch.
        /// </summary>
        private const string LOG_FILE_PATH_SWITCH = "/logFile";
        private const string REPORT_ERRORS_ONLY_SWITCH = "/reportErrorsOnly";
        private const string REPORT_PARAMETER_CHANGES_SWITCH = "/reportParameterChanges";
        private const string VI_PASSWORDS_SWITCH = "/VIPasswords";
        private const string SILENT_SWITCH = "/silent";

        // Temporary tokens used to make this app work with commandline parsing
        private const string TEMPORARY_COMMA_PLACEHOLDER = "\nCOMMA\n";
        /// <summary>
        /// GetPasswordListFromArg swaps escaped backslashes and commas for these markers before
        /// splitting on commas, then swaps them back in each entry.
        /// </summary>
        private const string TEMPORARY_BACKSLASH_PLACEHOLDER = "\nBACKSLASH\n";

        // COM error codes that can occur while creating the processor
        private const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);
        /// <summary>
        /// FullInitialization compares these with COMException.ErrorCode to choose a specific
        /// message. Any other code is rethrown.
        /// </summary>
        private const int LVVER_E_LVDEV_NOT_SET = 0x080401F7;

        // The set of recognized command line switches
        private static HashSet<string> sValidSwitchSet;

        // The TestStand engine used for this update session
        private Engine mEngine;
        // An object used to retrieve translated strings
        private Translator mTranslator;
        // True if just displaying the command line options
        private bool mPrintHelpOnly;
        // True if we shouldn't display anything for any reason
        private bool mSilent;

        /// <summary>
        /// Created in FullInitialization rather than in the constructor, so help-only and
        /// invalid-argument runs never create it. Cleanup sets it back to null.
        /// </summary>
        private UpdateVICallsProcessor mUpdateVICallsProcessor;

        /// <summary>
        /// Routes the processor's log lines through PrintLogMessage, so they follow the /silent
        /// setting.
        /// </summary>
        private UpdateVICallsProcessor.LogNotify mProcessorLogCallback;

        /// <summary>
        /// Called once from the static constructor. The set is case-insensitive, and
        /// SwitchContainsNeededArgument uses it to decide whether a token after a value-taking
        /// switch is really another switch.
        /// </summary>
        private static void CreateValidSwitchSet()
        {
            sValidSwitchSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (sValidSwitchSet.Add(HELP_SWITCH) &&
                sValidSwitchSet.Add(PROCESS_LOCKED_FILES_PASSWORDS) &&
                sValidSwitchSet.Add(EXPRESS_VI_SKIP_SWITCH) &&
                sValidSwitchSet.Add(EXPRESS_VI_LOG_ONLY_SWITCH) &&
                sValidSwitchSet.Add(EXPRESS_VI_RELOAD_MODIFIED_SWITCH) &&
                sValidSwitchSet.Add(EXPRESS_VI_FORCE_RELOAD_SWITCH) &&
                sValidSwitchSet.Add(STANDARD_VI_SKIP_SWITCH) &&
                sValidSwitchSet.Add(STANDARD_VI_LOG_ONLY_SWITCH) &&
                sValidSwitchSet.Add(STANDARD_VI_RELOAD_MODIFIED_SWITCH) &&
                sValidSwitchSet.Add(STANDARD_VI_FORCE_RELOAD_SWITCH) &&
                sValidSwitchSet.Add(IGNORE_VI_NAMESPACE_SWITCH) &&
                sValidSwitchSet.Add(GVI_SKIP_SWITCH) &&
                sValidSwitchSet.Add(GVI_LOG_ONLY_SWITCH) &&
                sValidSwitchSet.Add(GVI_RELOAD_MODIFIED_SWITCH) &&
                sValidSwitchSet.Add(GVI_FORCE_RELOAD_SWITCH) &&
                sValidSwitchSet.Add(LOG_FILE_PATH_SWITCH) &&
                sValidSwitchSet.Add(REPORT_ERRORS_ONLY_SWITCH) &&
                sValidSwitchSet.Add(REPORT_PARAMETER_CHANGES_SWITCH) &&
                sValidSwitchSet.Add(VI_PASSWORDS_SWITCH) &&
                sValidSwitchSet.Add(SILENT_SWITCH))
            { }
        }

        /// <summary>
        /// The comparison ignores case, so "/SILENT" and "/silent" both count as switches.
        /// </summary>
        private static bool IsValidSwitch(string arg)
        {
            return sValidSwitchSet.Contains(arg);
        }

        static UpdateVICallsApp()
        {
            CreateValidSwitchSet();
        }

        /// <summary>
        /// If licensing or type palette loading throws a COMException, the message is printed and
        /// the process is terminated at once with exit code 0. /silent has not been parsed yet, so
        /// the message always appears, and neither Main's finally block nor Cleanup runs.
        /// </summary>
        public UpdateVICallsApp()
        {
            mEngine = new Engine();

            try
            {
                // Loading type palettes with the FailAll conflict handler makes any type conflict
                // fail the load, which then ends up in the catch below.
                mEngine.AcquireLicense(ApplicationLicenses.ApplicationLicenses_TestStandDevelopmentSystem, (int)LicenseFlags.LicenseFlags_DisplayUserInterface);
                mEngine.LoadTypePaletteFilesEx(TypeConflictHandlerTypes.TSConflictHandlerType_FailAll, (int)LoadTypePaletteFilesExConstants.LoadTypePaletteFilesExConstants_LoadFullTypes);
            }
            catch (System.Runtime.InteropServices.COMException COMex)
            {
                PrintMessage(COMex.Message);
                Win32Interop.WindowsFunction.TerminateProcess(System.Diagnostics.Process.GetCurrentProcess().Handle, 0);
            }

            // All user-facing text in this class comes from this translator by key. Callers fill
            // in the %1 and %2 markers in the returned templates themselves.
            mTranslator = new Translator(mEngine, "UPDATE_VI_CALLS_TOOL");
        }

        /// <summary>
        /// Returns false when the processor could not be created for one of the three known COM
        /// codes, or when the development LabVIEW version is below the minimum. Any other
        /// COMException propagates out to Run's generic error message.
        /// </summary>
        private bool FullInitialization()
        {
            bool initSucceded = true;

            // Only created here. UpdateSequenceFiles registers it with the processor.
            mProcessorLogCallback = new UpdateVICallsProcessor.LogNotify(this.PrintLogMessage);

            string detailedInitializationFailureMessage = null;
            try
            {
                mUpdateVICallsProcessor = new UpdateVICallsProcessor(mEngine);
            }
            catch (System.Runtime.InteropServices.COMException COMex)
            {
                initSucceded = false;
                // Only this branch forces its message past /silent. The other two known codes
                // print through the normal, suppressible path.
                if (COMex.ErrorCode == REGDB_E_CLASSNOTREG)
                {
                    detailedInitializationFailureMessage = mTranslator.Translate("UPDATE_VI_CALLS_APP_COM_EXCEPTION_NOT_REGISTERED");
                    // PrintMessage was being supressed by Updater's silence in all cases. we need to print this message (at least) to inform users of setup issue
                    PrintMessage(detailedInitializationFailureMessage, true);
                }
                else if (COMex.ErrorCode == Win32Interop.ErrorCodes.CO_E_SERVER_EXEC_FAILURE)
                {
                    // a result of registered version of LabVIEW not being known
                    detailedInitializationFailureMessage = mTranslator.Translate("UPDATE_VI_CALLS_APP_COM_EXCEPTION_SERVER_EXECUTION_FAILED");
                    PrintMessage(detailedInitializationFailureMessage);
                }
                else if (COMex.ErrorCode == LVVER_E_LVDEV_NOT_SET)
                {
                    // MINIMUM_ALLOWED_{32|64}BIT_LVVERSION are not defined
                    detailedInitializationFailureMessage = COMex.Message;
                    PrintMessage(COMex.Message);
                }
                else
                    throw COMex;
            }

            // The detailed message is still null exactly when the processor was created, so the
            // version check never touches a null processor.
            if (detailedInitializationFailureMessage == null)
            {
                // The version check is skipped when IsLVDevSet is false.
                if (mUpdateVICallsProcessor.IsLVDevSet && !ModuleUI.LabVIEWUtils.LVVersionIsMinimumVersionOrGreater(mUpdateVICallsProcessor.LVVersionString))
                {
                    detailedInitializationFailureMessage = mTranslator.Translate("LV_DEV_VERSION_NOT_SUPPORTED");

                    string fullMinimumVersion = mTranslator.Translate(System.Environment.Is64BitProcess ? "MINIMUM_ALLOWED_64BIT_LVVERSION" : "MINIMUM_ALLOWED_32BIT_LVVERSION", "FLEXG_ADAPTER");

                    // For example, a template "found %1, need %2" becomes "found <full display
                    // version>, need <minimum string>". The minimum string is looked up with the
                    // 64-bit or 32-bit key depending on the process bitness.
                    detailedInitializationFailureMessage = detailedInitializationFailureMessage.Replace("%1", mUpdateVICallsProcessor.FullLVDisplayVersion);
                    detailedInitializationFailureMessage = detailedInitializationFailureMessage.Replace("%2", fullMinimumVersion);
                    
                    PrintMessage(detailedInitializationFailureMessage);
                    initSucceded = false;
                }
            }

            return initSucceded;
        }

        /// <summary>
        /// STAThread makes the main thread a single-threaded COM apartment, which is where the
        /// engine's COM objects are created.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Staying null tells the catch block below that the constructor itself failed.
            UpdateVICallsApp updateTool = null;

            try
            {
                // This is assuming UI licensing, but since we don't let the user pick which license, this
                // could fail if the application is licensed improperly and will show a silent dialog!
                EngineInitializationSettings initSettings = new EngineInitializationSettings();
                initSettings.SetInternalStartupOption(InternalStartupOptions.InternalStartupOptions_DisableErrorDialogAndFallback, ApplicationLicenses.ApplicationLicenses_TestStandDebugDeploymentEnvironment);

                // args is passed by reference so the helper can hand back a different argument
                // array, and that array is what reaches Run.
                string envFilePath = TSHelper.ParseEnvironmentPathFromArgs(ref args, true, null);
                if (envFilePath != null && envFilePath.Length > 0)
                {
                    initSettings.SetEnvironmentPath(envFilePath);
                }
            }
            catch (Exception e)
            {
                // Returns before any engine exists, so there is nothing to clean up on this path.
                System.Console.Out.WriteLine("An Error occurred while loading the specified engine environment file. " +
                    "Error Details:\n" + e.Message);
                return;
            }

            try
            {
                // Run catches exceptions from initialization and processing itself. Exceptions
                // from argument parsing, such as opening a workspace, reach the catch below and
                // end the run without a message.
                updateTool = new UpdateVICallsApp();
                updateTool.Run(args);
            }
            catch (Exception)
            {
                if (updateTool == null)
                    System.Console.Out.WriteLine("Unable to initialize the TestStand Engine for UpdateVICallsApp. Please contact Northwind Labs support.");
                return;
            }
            finally
            {
                // Runs on both success and failure, as long as the constructor returned, so the
                // engine reference is always released.
                if (updateTool != null)
                    updateTool.Cleanup();
            }
        }

        /// <summary>
        /// Parsing must come first: it sets mSilent and mPrintHelpOnly, which control every later
        /// message, and the processor is only created once the configuration is known to be usable.
        /// </summary>
        public void Run(string[] args)
        {
            UpdateVICallsConfiguration updateConfiguration = new UpdateVICallsConfiguration();

            string invalidConfigurationReason;
            bool validConfiguration = this.GetConfigurationFromCommandLineArgs(args, updateConfiguration, out invalidConfigurationReason);

            if (!validConfiguration)
                PrintInvalidConfigurationMessage(invalidConfigurationReason);

            // When the configuration is invalid, the reason is printed first and the help text
            // after it. A valid "/help" run prints only the help.
            if (mPrintHelpOnly || !validConfiguration)
            {
                PrintCommandLineHelp();
                return;
            }

            try
            {
                if (FullInitialization())
                    UpdateSequenceFiles(updateConfiguration);
            }
            catch (Exception)
            {
                PrintMessage(mTranslator.Translate("UPDATE_VI_CALLS_APP_GENERIC_ERROR"));
            }
        }

        public void UpdateSequenceFiles(UpdateVICallsConfiguration updateConfiguration)
        {
            // The listener is registered before processing starts, so the first log lines from
            // ProcessSequenceFiles are already printed.
            mUpdateVICallsProcessor.RegisterLogListener(mProcessorLogCallback);
            mUpdateVICallsProcessor.ProcessSequenceFiles(updateConfiguration);
        }

        // Releases all of the references we have to the engine
        private void Cleanup()
        {
            // The processor reference is dropped before the synchronous collection so its COM
            // wrappers can be finalized before the engine itself is released.
            mUpdateVICallsProcessor = null;
            if (mEngine != null)
            {
                // This will call the COM objects destructors so that TS may close the type info containing
                // any references to the COM objects before releasing the com objects.
                MiscUtil.DoSynchronousGCForCOMObjectDestruction();
                System.Runtime.InteropServices.Marshal.ReleaseComObject(mEngine);
                mEngine = null;
            }
        }

        // Builds up a configuration object based on what was passed into the application on
        // the command line
        private bool GetConfigurationFromCommandLineArgs(string[] args, UpdateVICallsConfiguration updateConfiguration, out string invalidConfigurationReason)
        {
            // Returns false with a translated reason on the first problem. The loop stops as soon
            // as validConfiguration turns false, but the checks after the loop can still replace
            // the reason.
            bool validConfiguration = true;
            string invalidConfigurablePath = null;
            invalidConfigurationReason = "Valid Configuration";

            // With no arguments the loop never runs. The later invalid-path message also needs
            // args.Length > 0, so this NO_ARGS reason is kept unless the report check below
            // replaces it.
            if (args.Length < 1)
            {
                validConfiguration = false;
                invalidConfigurationReason = mTranslator.Translate("UPDATE_VI_CALLS_APP_INVALID_CFG_NO_ARGS");
            }

            // We can't do interactive processing yet, so drive the configurations until thats supported:
            updateConfiguration.InteractiveProcessing = false; 

            // These defaults match the logOnly mode, so Express and standard VI calls are
            // processed but not reloaded unless a switch says otherwise.
            updateConfiguration.ProcessExpressVI = true;
            updateConfiguration.UpdateExpressVIPrototype = false;
            updateConfiguration.ForceUpdateExpressVIPrototype = false;

            updateConfiguration.ProcessStandardVI = true;
            updateConfiguration.UpdateStandardVIPrototype = false;
            updateConfiguration.ForceUpdateStandardVIPrototype = false;

            // Switched to false only by /seqFilePasswords, which also supplies the passwords for
            // locked files.
            updateConfiguration.IgnoreLockedFiles = true; // Start by ignoring locked sequence files

            // NXG VI calls are processed by default only on a 64-bit engine. This keeps the 32-bit
            // check inside the loop from rejecting a run that gives no NXG switch.
            if (mEngine.Is64Bit)
                updateConfiguration.ProcessGVI = true;
            else
                updateConfiguration.ProcessGVI = false;
            updateConfiguration.UpdateGVIPrototype = false;
            updateConfiguration.ForceUpdateGVIPrototype = false;

            updateConfiguration.ReportErrorsOnly = false;
            updateConfiguration.ReportParamChanges = false;

            bool openedConfigurablePath = false;
            // The loop condition includes validConfiguration, so the argument that caused an error
            // is the last one examined.
            for (int argIndex = 0; argIndex < args.Length && validConfiguration; argIndex++)
            {
                string singleArg = args[argIndex];
                if (MiscUtil.StringEqualsIgnoreCase(HELP_SWITCH, singleArg) || singleArg.Equals(HELP_SHORT_SWITCH))
                {
                    mPrintHelpOnly = true;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(SILENT_SWITCH, singleArg))
                {
                    mSilent = true;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(PROCESS_LOCKED_FILES_PASSWORDS, singleArg))
                {
                    // For example, "/seqFilePasswords /silent" fails here because "/silent" is a
                    // recognized switch, not a password list.
                    if (!SwitchContainsNeededArgument(args, argIndex))
                    {
                        validConfiguration = false;
                        invalidConfigurationReason = mTranslator.Translate("UPDATE_VI_CALLS_APP_INVALID_CFG_NO_FILE_PASSWDS");
                    }
                    else
                    {
                        updateConfiguration.IgnoreLockedFiles = false;
                        // The index is advanced below so the password list is not parsed again as
                        // a path or an unexpected token.
                        updateConfiguration.CachedFilePasswords = GetPasswordListFromArg(args[argIndex + 1]);

                        // Increment to skip password parsing
                        ++argIndex;
                    }
                }
                else if (MiscUtil.StringEqualsIgnoreCase(EXPRESS_VI_SKIP_SWITCH, singleArg))
                {
                    updateConfiguration.ProcessExpressVI = false;
                    updateConfiguration.UpdateExpressVIPrototype = false;
                    updateConfiguration.ForceUpdateExpressVIPrototype = false;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(EXPRESS_VI_LOG_ONLY_SWITCH, singleArg))
                {
                    updateConfiguration.ProcessExpressVI = true;
                    updateConfiguration.UpdateExpressVIPrototype = false;
                    updateConfiguration.ForceUpdateExpressVIPrototype = false;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(EXPRESS_VI_RELOAD_MODIFIED_SWITCH, singleArg))
                {
                    updateConfiguration.ProcessExpressVI = true;
                    updateConfiguration.UpdateExpressVIPrototype = true;
                    updateConfiguration.ForceUpdateExpressVIPrototype = false;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(EXPRESS_VI_FORCE_RELOAD_SWITCH, singleArg))
                {
                    updateConfiguration.ProcessExpressVI = true;
                    updateConfiguration.UpdateExpressVIPrototype = true;
                    updateConfiguration.ForceUpdateExpressVIPrototype = true;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(STANDARD_VI_SKIP_SWITCH, singleArg))
                {
                    updateConfiguration.ProcessStandardVI = false;
                    updateConfiguration.UpdateStandardVIPrototype = false;
                    updateConfiguration.ForceUpdateStandardVIPrototype = false;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(STANDARD_VI_LOG_ONLY_SWITCH, singleArg))
                {
                    updateConfiguration.ProcessStandardVI = true;
                    updateConfiguration.UpdateStandardVIPrototype = false;
                    updateConfiguration.ForceUpdateStandardVIPrototype = false;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(STANDARD_VI_RELOAD_MODIFIED_SWITCH, singleArg))
                {
                    updateConfiguration.ProcessStandardVI = true;
                    updateConfiguration.UpdateStandardVIPrototype = true;
                    updateConfiguration.ForceUpdateStandardVIPrototype = false;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(STANDARD_VI_FORCE_RELOAD_SWITCH, singleArg))
                {
                    updateConfiguration.ProcessStandardVI = true;
                    updateConfiguration.UpdateStandardVIPrototype = true;
                    updateConfiguration.ForceUpdateStandardVIPrototype = true;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(IGNORE_VI_NAMESPACE_SWITCH, singleArg))
                {
                    updateConfiguration.IgnoreVINamespace = true;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(GVI_SKIP_SWITCH, singleArg))
                {
                    updateConfiguration.ProcessGVI = false;
                    updateConfiguration.UpdateGVIPrototype = false;
                    updateConfiguration.ForceUpdateGVIPrototype = false;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(GVI_LOG_ONLY_SWITCH, singleArg))
                {
                    updateConfiguration.ProcessGVI = true;
                    updateConfiguration.UpdateGVIPrototype = false;
                    updateConfiguration.ForceUpdateGVIPrototype = false;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(GVI_RELOAD_MODIFIED_SWITCH, singleArg))
                {
                    updateConfiguration.ProcessGVI = true;
                    updateConfiguration.UpdateGVIPrototype = true;
                    updateConfiguration.ForceUpdateGVIPrototype = false;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(GVI_FORCE_RELOAD_SWITCH, singleArg))
                {
                    updateConfiguration.ProcessGVI = true;
                    updateConfiguration.UpdateGVIPrototype = true;
                    updateConfiguration.ForceUpdateGVIPrototype = true;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(LOG_FILE_PATH_SWITCH, singleArg))
                {
                    if (!SwitchContainsNeededArgument(args, argIndex))
                    {
                        validConfiguration = false;
                        invalidConfigurationReason = mTranslator.Translate("UPDATE_VI_CALLS_APP_INVALID_CFG_NO_LOG");
                    }
                    else
                    {
                        string logFilePath = args[argIndex + 1];
                        string logInvalidConfigurationReason = null;
                        // The &= keeps an earlier failure, although the loop condition already
                        // guarantees validConfiguration is true at this point.
                        validConfiguration &= AddLogFileToConfiguration(logFilePath, updateConfiguration, out logInvalidConfigurationReason);

                        if (!validConfiguration)
                            invalidConfigurationReason = logInvalidConfigurationReason;

                        // Increment to skip the log file parsing
                        ++argIndex;
                    }
                }
                else if (MiscUtil.StringEqualsIgnoreCase(REPORT_ERRORS_ONLY_SWITCH, singleArg))
                {
                    updateConfiguration.ReportErrorsOnly = true;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(REPORT_PARAMETER_CHANGES_SWITCH, singleArg))
                {
                    updateConfiguration.ReportParamChanges = true;
                }
                else if (MiscUtil.StringEqualsIgnoreCase(VI_PASSWORDS_SWITCH, singleArg))
                {
                    if (!SwitchContainsNeededArgument(args, argIndex))
                    {
                        validConfiguration = false;
                        invalidConfigurationReason = mTranslator.Translate("UPDATE_VI_CALLS_APP_INVALID_CFG_NO_VI_PASSWDS");
                    }
                    else
                    {
                        updateConfiguration.ConfigVIPasswords = GetPasswordListFromArg(args[argIndex + 1]);

                        // Increment to skip password parsing
                        ++argIndex;
                    }
                }
                else
                {
                    // Assume that its a directory, sequence, or workspace file to process if its a valid path (only one argument is supported)
                    if (argIndex == 0)
                    {
                        // Only the first argument may be a path. "C:\a.seq /silent" is accepted,
                        // while "/silent C:\a.seq" fails as an unexpected token, and a first
                        // argument that is not a usable path ends the loop.
                        validConfiguration &= this.AddFileToConfiguration(singleArg, updateConfiguration);
                        openedConfigurablePath = validConfiguration;
                        if (!openedConfigurablePath)
                        {
                            invalidConfigurablePath = singleArg;
                        }
                    }
                    else
                    {
                        // Any unrecognized token after the first position is reported with the
                        // token itself filled into %1.
                        validConfiguration = false;
                        invalidConfigurationReason = mTranslator.Translate("UPDATE_VI_CALLS_APP_INVALID_CFG_UNEXPECTED_TOKEN");
                        invalidConfigurationReason = invalidConfigurationReason.Replace("%1", args[argIndex]);
                    }
                }

                // Checked after every argument, so on a 32-bit engine any NXG mode other than skip
                // fails immediately with the 32-bit message.
                if (updateConfiguration.ProcessGVI && !mEngine.Is64Bit)
                {
                    validConfiguration = false;
                    invalidConfigurationReason = mTranslator.Translate("LV_NXG_VI_CALL_32BIT_TS");
                }
            } // End for each arg while still valid configuration

            // Can't print the usage warning if something other than the help switch is specified:
            bool noInvalidConfigurablePathPassed = openedConfigurablePath || mPrintHelpOnly;
            // A run is valid only if a path was opened or help was requested, so "/help" alone
            // passes and "/silent" alone fails.
            validConfiguration &= noInvalidConfigurablePathPassed;

            // This message replaces any earlier reason whenever no path was opened and help was
            // not requested. %1 becomes the rejected path, or an empty string when no path
            // argument was ever examined.
            if (!noInvalidConfigurablePathPassed && args.Length > 0)
            {
                invalidConfigurationReason = mTranslator.Translate("UPDATE_VI_CALLS_APP_INVALID_CFG_INVALID_PATH");

                if (invalidConfigurablePath != null)
                    invalidConfigurationReason = invalidConfigurationReason.Replace("%1", invalidConfigurablePath);
                else
                    invalidConfigurationReason = invalidConfigurationReason.Replace("%1", "");
            }

            // /reportParameterChanges is only valid together with a reloadModified or forceReload
            // mode. For example, "C:\a.seq /reportParameterChanges" with the logOnly defaults
            // fails here, and this reason replaces any earlier one.
            if (!updateConfiguration.UpdateStandardVIPrototype &&
                !updateConfiguration.UpdateExpressVIPrototype  &&
                !updateConfiguration.UpdateGVIPrototype        &&
                !updateConfiguration.UpdateGVIPrototype        &&
                    updateConfiguration.ReportParamChanges)
            {
                validConfiguration = false;
                invalidConfigurationReason = mTranslator.Translate("UPDATE_VI_CALLS_APP_INVALID_CFG_BAD_REPORT_PRAM_CHANGES");
            }

            return validConfiguration;
        }

        // Ensures that the switch in the specified args array at the index of switchIndex is followed by
        // another string (we require that the switch contains an argument)
        private bool SwitchContainsNeededArgument(string[] args, int switchIndex)
        {
            // True only when another argument follows and it is not a recognized switch (compared
            // case-insensitively). For example, "/logFile C:\x.log" passes, while a trailing
            // "/logFile" or "/logFile /silent" does not.
            return (switchIndex + 1 < args.Length) && !IsValidSwitch(args[switchIndex + 1]);
        }

        // Adds the file or directory at filePath set in the specified configuration object.
        private bool AddFileToConfiguration(string filePath, UpdateVICallsConfiguration updateConfiguration)
        {
            // The path must be absolute and accepted by FileInfo. An existing file must end in
            // .seq or .tsw, and otherwise the path must be an existing directory.
            bool validFileNameConfiguration = true;
            System.IO.FileInfo testExtentionFile = null;

            // Ensure pathName is valid.  Reject WildChars (*) or drives without a slash
            try
            {
                // A NotSupportedException from the FileInfo constructor, such as for a path with a
                // misplaced colon, makes the path invalid.
                testExtentionFile = new System.IO.FileInfo(filePath);
            }
            catch (NotSupportedException)
            {
                validFileNameConfiguration = false;
            }

            // Paths relative to the working directory are rejected even when they exist.
            if (!Path.IsPathRooted(filePath)) // Must be absolute path name ex: C:\newDir.tsw or (if mapped) X:\newDir.tsw
                validFileNameConfiguration = false;

            if (validFileNameConfiguration)
            {
                // Set options based on type and extension of file
                if (testExtentionFile.Exists)
                {
                    FileAttributes fileAttributes = File.GetAttributes(filePath);

                    // The extension comparison ignores case. A .seq file becomes a one-entry list
                    // of specified paths, and any earlier list is replaced.
                    if (testExtentionFile.Extension.Equals(".seq", StringComparison.OrdinalIgnoreCase))
                    {
                        updateConfiguration.SequenceFileSourceCategory = SequenceFileSourceCategories.SequenceFileSourceCategory_SpecifiedFilePaths;
                        updateConfiguration.SpecifiedSequenceFilePaths = new List<string>();
                        updateConfiguration.SpecifiedSequenceFilePaths.Add(filePath);
                    }
                    else if (testExtentionFile.Extension.Equals(".tsw", StringComparison.OrdinalIgnoreCase))
                    {
                        updateConfiguration.SequenceFileSourceCategory = SequenceFileSourceCategories.SequenceFileSourceCategory_ActiveWorkspace;
                        // The workspace is opened hidden with the FailAll conflict handler while
                        // the arguments are still being parsed. An exception from this call is not
                        // caught here and ends the run in Main's catch block.
                        updateConfiguration.ActiveWorkspaceFile = mEngine.OpenWorkspaceFile(filePath, (int)LoadWorkspaceOptions.LoadWorkspaceOptions_IsHidden, TypeConflictHandlerTypes.TSConflictHandlerType_FailAll);
                    }
                    else
                    {
                        validFileNameConfiguration = false;
                    }
                }
                else
                {
                    try
                    {
                        // For a path that does not exist, GetAttributes throws, and the catch
                        // below marks the configuration invalid.
                        if (File.GetAttributes(filePath).HasFlag(FileAttributes.Directory))
                        {
                            updateConfiguration.SequenceFileSourceCategory = SequenceFileSourceCategories.SequenceFileSourceCategory_SingleDirectory;
                            updateConfiguration.SequenceFileDirectoryPath = filePath;
                        }
                    }
                    catch (Exception)
                    {
                        validFileNameConfiguration = false;
                    }
                }
            }
            return validFileNameConfiguration;
        }

        private bool AddLogFileToConfiguration(string logFilePath, UpdateVICallsConfiguration updateConfiguration, out string invalidConfigurationReason)
        {
            bool validLogFile = true;
            invalidConfigurationReason = "Valid Configuration";

            try
            {
                // Check to see if parent directory exists
                FileInfo logFileInfo = new FileInfo(logFilePath);
                // Only the parent directory has to exist, because the log file itself may be
                // created later. For a root path the Directory property is null, and the resulting
                // exception lands in the catch below.
                validLogFile &= logFileInfo.Directory.Exists;

                // We also need to check that this is an absolute path
                validLogFile &= Path.IsPathRooted(logFilePath);
            }
            catch (Exception)
            {
                // There were issues with creating the actual FileInfo object, so the validLogFile is false:
                validLogFile = false;
            }

            // The invalid-path message is reused here with the log file path filled into %1.
            if (!validLogFile)
            {
                invalidConfigurationReason = mTranslator.Translate("UPDATE_VI_CALLS_APP_INVALID_CFG_INVALID_PATH");
                invalidConfigurationReason = invalidConfigurationReason.Replace("%1", logFilePath);
            }
            else
            {
                updateConfiguration.LogFilePath = logFilePath;
            }
            return validLogFile;
        }

        // We need to make this application still be able to process parameters
        // that contain commas...and we use "\," to ignore as a speparator character
        // and "\\" for a literal backslash.
        private static List<string> GetPasswordListFromArg(string arg)
        {
            // Double backslashes are replaced before "\," so that "x\\,y" yields "x\" and "y",
            // with the comma still acting as a separator.
            arg = arg.Replace("\\\\", TEMPORARY_BACKSLASH_PLACEHOLDER);
            arg = arg.Replace("\\,", TEMPORARY_COMMA_PLACEHOLDER);

            // For example, "a\,b,c\\d,,e" yields "a,b", "c\d" and "e". RemoveEmptyEntries drops
            // the empty entry between the two commas, so no password in the list is an empty
            // string.
            List<string> retList = new List<string>(arg.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries));
            for (int i = 0; i < retList.Count; i++)
            {
                retList[i] = retList[i].Replace(TEMPORARY_COMMA_PLACEHOLDER, ",");
                retList[i] = retList[i].Replace(TEMPORARY_BACKSLASH_PLACEHOLDER, "\\");
            }

            return retList;
        }

        private void PrintMessage(string message)
        {
            this.PrintMessage(message, false);
        }

        private void PrintMessage(string message, bool force)
        {
            // Silent mode hides everything except forced messages: the help text and the setup
            // error for an unregistered processor. Messages printed before "/silent" is parsed, such
            // as constructor errors, are still shown.
            if (force || !mSilent)
                Console.WriteLine(message);
        }

        private void PrintCommandLineHelp()
        {
            // Forced, so the help text appears even when /silent was given.
            this.PrintMessage(mTranslator.Translate("UPDATE_VI_CALLS_COMMAND_LINE_HELP"), true);
        }

        private void PrintInvalidConfigurationMessage(string invalidConfigurationReason)
        {
            // Both lines go through the non-forced path, so /silent hides the reason for an
            // invalid configuration while the help text that follows still prints.
            this.PrintMessage(mTranslator.Translate("TOOL_CONFIGURATION_ERROR"));
            this.PrintMessage(invalidConfigurationReason + "\n");
        }

        private void PrintLogMessage(string message)
        {
            // Used as the processor's log callback, so processor messages are also hidden by
            // /silent.
            PrintMessage(message);
        }
    }
}
