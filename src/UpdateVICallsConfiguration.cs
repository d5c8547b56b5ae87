/*
 * Holds the settings for one update session, which UpdateVICallsProcessor reads while it runs. The
 * source category decides which input is used: ActiveWorkspace uses ActiveWorkspaceFile,
 * SingleDirectory uses SequenceFileDirectoryPath, and any other value uses
 * SpecifiedSequenceFilePaths. Each VI kind has three flags: whether to process its calls, whether
 * to reload them when modified, and whether to reload them always.
 */
using System.Collections.Generic;
using NationalInstruments.TestStand.Interop.API;

namespace UpdateVICalls
{
    // Where the sequence files to update come from
    internal enum SequenceFileSourceCategories
    {
        /// <summary>
        /// The processor's switch also sends any unlisted category value to this source.
        /// </summary>
        SequenceFileSourceCategory_SpecifiedFilePaths,
        SequenceFileSourceCategory_ActiveWorkspace,
        SequenceFileSourceCategory_SingleDirectory
    }

    // The settings of one update session, as the command line gives them
    internal class UpdateVICallsConfiguration
    {
        public SequenceFileSourceCategories SequenceFileSourceCategory { get; set; }
        public List<string> SpecifiedSequenceFilePaths { get; set; }
        public WorkspaceFile ActiveWorkspaceFile { get; set; }
        public string SequenceFileDirectoryPath { get; set; }

        public bool InteractiveProcessing { get; set; }

        public bool ProcessExpressVI { get; set; }
        public bool UpdateExpressVIPrototype { get; set; }
        /// <summary>
        /// A force flag reloads the call even when nothing differs, and it wins over the matching
        /// Update flag.
        /// </summary>
        public bool ForceUpdateExpressVIPrototype { get; set; }

        public bool ProcessStandardVI { get; set; }
        public bool UpdateStandardVIPrototype { get; set; }
        public bool ForceUpdateStandardVIPrototype { get; set; }

        public bool ProcessGVI { get; set; }
        public bool UpdateGVIPrototype { get; set; }
        public bool ForceUpdateGVIPrototype { get; set; }

        public bool IgnoreVINamespace { get; set; }

        public bool IgnoreLockedFiles { get; set; }
        /// <summary>
        /// Passwords are tried in list order, and the first one that unlocks is used. An empty list
        /// makes every locked file or VI fail.
        /// </summary>
        public List<string> CachedFilePasswords { get; set; } = new List<string>();
        public List<string> ConfigVIPasswords { get; set; } = new List<string>();

        public string LogFilePath { get; set; }
        /// <summary>
        /// This silences only the non-error lines, which the processor writes through Log; LogError
        /// lines are still written.
        /// </summary>
        public bool ReportErrorsOnly { get; set; }
        public bool ReportParamChanges { get; set; }
    }
}
