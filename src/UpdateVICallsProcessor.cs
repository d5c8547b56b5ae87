/*
 * Walks every step of every sequence file from the configured source and matches each VI call
 * against the VI the host opens: the stored name against the qualified name, and the parameters
 * against the terminals. Depending on the per-kind flags, each call is logged or reloaded, and a
 * file is saved only if one of its calls was reloaded. ProcessSequenceFiles sets mConfiguration
 * and opens mLogFile before anything else runs, and Log, LogError and ComparableVIName depend on
 * that state. Each message is a translated key whose %N placeholders are filled in, then sent to
 * every listener and to the log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.TSUtils;

namespace UpdateVICalls
{
    // Finds the steps that call VIs, compares the prototype each call stores with the VI's current
    // prototype, and logs, reloads or skips each call as the configuration says.
    internal class UpdateVICallsProcessor
    {
        /// <summary>
        /// Receives each finished message; listeners are called in the order they were registered.
        /// </summary>
        public delegate void LogNotify(string message);

        private Engine mEngine;
        private Translator mTranslator;
        // The VI host, which reads the current prototype of each VI
        private LabVIEW.Application mLabVIEW;
        private List<LogNotify> mLogListeners = new List<LogNotify>();

        // Only set while ProcessSequenceFiles runs
        private UpdateVICallsConfiguration mConfiguration;
        private StreamWriter mLogFile;

        public UpdateVICallsProcessor(Engine engine)
        {
            mEngine = engine;
            // Every message key in this class is looked up under this one string category.
            mTranslator = new Translator(engine, "UPDATE_VI_CALLS_TOOL");
            // A VI host that is not registered or can't start throws a COMException, which the
            // caller reports.
            mLabVIEW = new LabVIEW.Application();
        }

        public bool IsLVDevSet
        {
            // True when the host reports any non-empty version string.
            get { return !string.IsNullOrEmpty(mLabVIEW.Version); }
        }

        public string LVVersionString
        {
            get { return mLabVIEW.Version; }
        }

        public string FullLVDisplayVersion
        {
            // The bitness comes from this process, not the host; for example, version "19.0" in a
            // 64-bit process gives "LabVIEW 19.0 (64-bit)".
            get { return "LabVIEW " + mLabVIEW.Version + (Environment.Is64BitProcess ? " (64-bit)" : " (32-bit)"); }
        }

        public void RegisterLogListener(LogNotify listener)
        {
            // Duplicates are not filtered, so a listener registered twice gets each message twice.
            mLogListeners.Add(listener);
        }

        public void ProcessSequenceFiles(UpdateVICallsConfiguration configuration)
        {
            mConfiguration = configuration;
            // The log file is written anew for each run.
            if (configuration.LogFilePath != null)
                mLogFile = new StreamWriter(configuration.LogFilePath, false);

            try
            {
                // A file that fails to open is logged and skipped, but any other exception ends
                // the run. The finally block still disposes the writer, so the lines already
                // written reach the file.
                foreach (string sequenceFilePath in GetSequenceFilePaths())
                    ProcessSequenceFile(sequenceFilePath);
            }
            finally
            {
                if (mLogFile != null)
                    mLogFile.Dispose();
                // Cleared so that a later LogError call reaches the listeners only.
                mLogFile = null;
            }
        }

        private IEnumerable<string> GetSequenceFilePaths()
        {
            switch (mConfiguration.SequenceFileSourceCategory)
            {
                case SequenceFileSourceCategories.SequenceFileSourceCategory_ActiveWorkspace:
                    // The Where is lazy and only runs inside the foreach. The extension test
                    // ignores case, so "A.SEQ" is kept and "b.txt" is dropped.
                    return mConfiguration.ActiveWorkspaceFile.FilePaths.Where(path => Path.GetExtension(path).Equals(".seq", StringComparison.OrdinalIgnoreCase));
                case SequenceFileSourceCategories.SequenceFileSourceCategory_SingleDirectory:
                    // Ordinal sorting fixes both the processing order and the log order; for
                    // example, "B.seq" comes before "a.seq" because uppercase letters sort first.
                    return Directory.GetFiles(mConfiguration.SequenceFileDirectoryPath, "*.seq").OrderBy(path => path, StringComparer.Ordinal);
                default:
                    // The list is used as given, so its order is kept and a duplicated path is
                    // processed twice.
                    return mConfiguration.SpecifiedSequenceFilePaths;
            }
        }

        private void ProcessSequenceFile(string sequenceFilePath)
        {
            SequenceFile sequenceFile;
            try
            {
                // Any failure to open is logged with its message and skips only this file, so the
                // remaining files still run.
                sequenceFile = mEngine.OpenSequenceFile(sequenceFilePath);
            }
            catch (Exception e)
            {
                LogError("UPDATE_VI_CALLS_PROC_FILE_OPEN_ERROR", sequenceFilePath, e.Message);
                return;
            }

            if (sequenceFile.IsLocked)
            {
                if (mConfiguration.IgnoreLockedFiles)
                {
                    Log("UPDATE_VI_CALLS_PROC_FILE_LOCKED_SKIPPED", sequenceFilePath);
                    return;
                }
                // Any() with Unlock as its predicate tries the passwords in order and stops at the
                // first one that succeeds.
                if (!mConfiguration.CachedFilePasswords.Any(sequenceFile.Unlock))
                {
                    LogError("UPDATE_VI_CALLS_PROC_FILE_PASSWORD_ERROR", sequenceFilePath);
                    return;
                }
            }

            bool reloadedCall = false;
            // Each step's VIPath is resolved against this directory.
            string sequenceFileDirectory = Path.GetDirectoryName(sequenceFilePath);
            foreach (Sequence sequence in sequenceFile.Sequences)
            {
                foreach (Step step in sequence.Steps)
                    reloadedCall |= ProcessStep(step, sequenceFilePath + ": " + sequence.Name + ": " + step.Name, sequenceFileDirectory);
            }

            // The file is written once, and only when at least one call was reloaded; otherwise it
            // is left untouched.
            if (reloadedCall)
                sequenceFile.Save();
        }

        // Returns true when the call of the step was reloaded.
        private bool ProcessStep(Step step, string stepLocation, string sequenceFileDirectory)
        {
            bool processCall, updatePrototype, forceUpdatePrototype;
            // Module is matched case-sensitively, and a null Module falls to the default branch.
            switch (step.Module)
            {
                case "StandardVI":
                    processCall = mConfiguration.ProcessStandardVI;
                    updatePrototype = mConfiguration.UpdateStandardVIPrototype;
                    forceUpdatePrototype = mConfiguration.ForceUpdateStandardVIPrototype;
                    break;
                case "ExpressVI":
                    processCall = mConfiguration.ProcessExpressVI;
                    updatePrototype = mConfiguration.UpdateExpressVIPrototype;
                    forceUpdatePrototype = mConfiguration.ForceUpdateExpressVIPrototype;
                    break;
                case "GVI":
                    processCall = mConfiguration.ProcessGVI;
                    updatePrototype = mConfiguration.UpdateGVIPrototype;
                    forceUpdatePrototype = mConfiguration.ForceUpdateGVIPrototype;
                    break;
                default:
                    // Not a VI call
                    return false;
            }
            if (!processCall)
                return false;

            // Combine returns VIPath unchanged when it is absolute. GetFullPath resolves "..", so
            // directory C:\t with VIPath "..\vi\x.vi" gives C:\vi\x.vi.
            string viPath = Path.GetFullPath(Path.Combine(sequenceFileDirectory, step.VIPath));
            LabVIEW.VirtualInstrument vi;
            try
            {
                // A VI that fails to open is logged with its path, and the step counts as not
                // reloaded.
                vi = mLabVIEW.OpenVI(viPath);
            }
            catch (Exception e)
            {
                LogError("UPDATE_VI_CALLS_PROC_VI_OPEN_ERROR", stepLocation, viPath, e.Message);
                return false;
            }

            // The passwords are tried only when the VI is locked.
            if (vi.IsLocked && !mConfiguration.ConfigVIPasswords.Any(vi.Unlock))
            {
                LogError("UPDATE_VI_CALLS_PROC_VI_PASSWORD_ERROR", stepLocation, viPath);
                return false;
            }

            List<Parameter> parameters = step.Parameters;
            List<LabVIEW.Terminal> terminals = vi.Terminals;
            // Parameters and terminals are matched by position, so two swapped terminals count as
            // modified. The count test comes first, and || short-circuits, so terminals[index] is
            // only read when the counts match and stays in range.
            bool modified = ComparableVIName(step.VIName) != ComparableVIName(vi.QualifiedName) ||
                parameters.Count != terminals.Count ||
                parameters.Where((parameter, index) => parameter.Name != terminals[index].Name || parameter.Type != terminals[index].Type).Any();

            // With force set, the call is always reloaded. With update set, it is reloaded only
            // when modified. Otherwise it is only logged, so update without a change logs
            // UNCHANGED.
            if (!forceUpdatePrototype && !(updatePrototype && modified))
            {
                Log(modified ? "UPDATE_VI_CALLS_PROC_CALL_MODIFIED" : "UPDATE_VI_CALLS_PROC_CALL_UNCHANGED", stepLocation, viPath);
                return false;
            }

            // Reload: the parameters become the terminals, keeping the value of each parameter whose
            // name and type stay.
            step.Parameters = terminals.Select(terminal => new Parameter(terminal.Name, terminal.Type,
                parameters.Where(parameter => parameter.Name == terminal.Name && parameter.Type == terminal.Type).Select(parameter => parameter.Value).FirstOrDefault())).ToList();
            // Storing the VI's qualified name makes the next run's name comparison equal.
            step.VIName = vi.QualifiedName;
            Log("UPDATE_VI_CALLS_PROC_CALL_RELOADED", stepLocation, viPath);

            // Parameters are matched by name only, so a change of position is never reported.
            // These lines go through Log, so ReportErrorsOnly suppresses them.
            if (mConfiguration.ReportParamChanges)
            {
                foreach (LabVIEW.Terminal terminal in terminals)
                {
                    Parameter oldParameter = parameters.FirstOrDefault(parameter => parameter.Name == terminal.Name);
                    if (oldParameter == null)
                        Log("UPDATE_VI_CALLS_PROC_PARAM_ADDED", terminal.Name, terminal.Type);
                    else if (oldParameter.Type != terminal.Type)
                        Log("UPDATE_VI_CALLS_PROC_PARAM_TYPE_CHANGED", terminal.Name, oldParameter.Type, terminal.Type);
                }
                foreach (Parameter parameter in parameters.Where(parameter => !terminals.Any(terminal => terminal.Name == parameter.Name)))
                    Log("UPDATE_VI_CALLS_PROC_PARAM_REMOVED", parameter.Name, parameter.Type);
            }
            // Also true for a forced reload that changed nothing, which still causes a save.
            return true;
        }

        // With IgnoreVINamespace only the part after the last ':' of a qualified name is compared.
        private string ComparableVIName(string qualifiedName)
        {
            // A step without a VIName is compared as the empty string.
            qualifiedName = qualifiedName ?? "";
            // "Lib.lvlib:Main.vi" becomes "Main.vi". A name without ':' gives -1 + 1 = 0, which
            // keeps the whole string.
            return mConfiguration.IgnoreVINamespace ? qualifiedName.Substring(qualifiedName.LastIndexOf(':') + 1) : qualifiedName;
        }

        private void Log(string key, params string[] arguments)
        {
            // This reads mConfiguration, so it needs ProcessSequenceFiles to have set it.
            if (!mConfiguration.ReportErrorsOnly)
                LogError(key, arguments);
        }

        // Error lines are always logged. Each %N in the translated line is replaced by the Nth argument.
        private void LogError(string key, params string[] arguments)
        {
            string message = mTranslator.Translate(key);
            for (int argumentIndex = 0; argumentIndex < arguments.Length; argumentIndex++)
                message = message.Replace("%" + (argumentIndex + 1), arguments[argumentIndex]);

            foreach (LogNotify listener in mLogListeners)
                listener(message);
            if (mLogFile != null)
                mLogFile.WriteLine(message);
        }
    }
}
