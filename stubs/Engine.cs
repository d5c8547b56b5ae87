// Stand-in for the engine host: the sequence engine that UpdateVICalls runs on can't be had here.
// This plain replacement holds only the members that UpdateVICalls calls. It reads the plain XML
// sequence files and workspaces and the INI string files that the README describes. Its licence
// check always refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace NationalInstruments.TestStand.Interop.API
{
    public enum ApplicationLicenses
    {
        ApplicationLicenses_TestStandDevelopmentSystem,
        ApplicationLicenses_TestStandDebugDeploymentEnvironment
    }

    public enum LicenseFlags
    {
        LicenseFlags_DisplayUserInterface = 1
    }

    public enum TypeConflictHandlerTypes
    {
        TSConflictHandlerType_FailAll
    }

    public enum LoadTypePaletteFilesExConstants
    {
        LoadTypePaletteFilesExConstants_LoadFullTypes = 1
    }

    public enum InternalStartupOptions
    {
        InternalStartupOptions_DisableErrorDialogAndFallback
    }

    public enum LoadWorkspaceOptions
    {
        LoadWorkspaceOptions_IsHidden = 1
    }

    public class EngineInitializationSettings
    {
        public void SetInternalStartupOption(InternalStartupOptions option, ApplicationLicenses value)
        {
        }

        public void SetEnvironmentPath(string environmentFilePath)
        {
            if (!File.Exists(environmentFilePath))
                throw new FileNotFoundException("The environment file " + environmentFilePath + " does not exist.");
        }
    }

    public class Engine
    {
        // Category and key, joined by a newline, to the text of every string file in the program's folder
        private static Dictionary<string, string> sResourceStrings;

        public bool Is64Bit
        {
            get { return Environment.Is64BitProcess; }
        }

        public void AcquireLicense(ApplicationLicenses license, int licenseFlags)
        {
            // This stub always throws, so every run that reaches the licence check stops here; the
            // real engine grants a licence when one is available.
            throw new COMException("No license is available to run this application.", unchecked((int)0x80004005));
        }

        public void LoadTypePaletteFilesEx(TypeConflictHandlerTypes conflictHandler, int options)
        {
            // The stand-in has no type palettes to load.
        }

        public WorkspaceFile OpenWorkspaceFile(string workspaceFilePath, int options, TypeConflictHandlerTypes conflictHandler)
        {
            return new WorkspaceFile(workspaceFilePath);
        }

        public SequenceFile OpenSequenceFile(string sequenceFilePath)
        {
            return new SequenceFile(sequenceFilePath);
        }

        public string GetResourceString(string category, string key)
        {
            return ReadResourceString(category, key);
        }

        // String files are INI files: [CATEGORY] then KEY = "text" lines, with \n for a new line.
        internal static string ReadResourceString(string category, string key)
        {
            if (sResourceStrings == null)
            {
                Dictionary<string, string> resourceStrings = new Dictionary<string, string>();
                foreach (string stringFilePath in Directory.GetFiles(AppContext.BaseDirectory, "*.ini"))
                {
                    string currentCategory = "";
                    foreach (string rawLine in File.ReadAllLines(stringFilePath))
                    {
                        string line = rawLine.Trim();
                        int equalsIndex = line.IndexOf('=');
                        if (line.StartsWith("[") && line.EndsWith("]"))
                            currentCategory = line.Substring(1, line.Length - 2);
                        else if (equalsIndex > 0 && !line.StartsWith(";"))
                            resourceStrings[currentCategory + "\n" + line.Substring(0, equalsIndex).Trim()] = line.Substring(equalsIndex + 1).Trim().Trim('"').Replace("\\n", "\n");
                    }
                }
                sResourceStrings = resourceStrings;
            }
            return sResourceStrings[category + "\n" + key];
        }
    }

    // <Workspace> holding <File Path="..."/>, each path relative to the workspace file
    public class WorkspaceFile
    {
        public WorkspaceFile(string workspaceFilePath)
        {
            string directory = Path.GetDirectoryName(workspaceFilePath);
            FilePaths = XDocument.Load(workspaceFilePath).Root.Elements("File")
                .Select(file => Path.GetFullPath(Path.Combine(directory, (string)file.Attribute("Path")))).ToList();
        }

        public List<string> FilePaths { get; private set; }
    }

    // <SequenceFile Password="optional"> holding <Sequence Name> holding <Step Name>
    public class SequenceFile
    {
        private readonly XDocument mDocument;
        private bool mUnlocked;

        public SequenceFile(string sequenceFilePath)
        {
            Path = sequenceFilePath;
            mDocument = XDocument.Load(sequenceFilePath);
        }

        public string Path { get; private set; }

        public bool IsLocked
        {
            get { return !mUnlocked && mDocument.Root.Attribute("Password") != null; }
        }

        public bool Unlock(string password)
        {
            mUnlocked |= password == (string)mDocument.Root.Attribute("Password");
            return mUnlocked;
        }

        public IEnumerable<Sequence> Sequences
        {
            get
            {
                if (IsLocked)
                    throw new InvalidOperationException("The sequence file " + Path + " is locked.");
                return mDocument.Root.Elements("Sequence").Select(sequence => new Sequence(sequence));
            }
        }

        // The password attribute stays in the document, so a locked file stays locked.
        public void Save()
        {
            mDocument.Save(Path);
        }
    }

    public class Sequence
    {
        private readonly XElement mElement;

        internal Sequence(XElement element)
        {
            mElement = element;
        }

        public string Name
        {
            get { return (string)mElement.Attribute("Name"); }
        }

        public IEnumerable<Step> Steps
        {
            get { return mElement.Elements("Step").Select(step => new Step(step)); }
        }
    }

    // A step that calls a VI has Module, VIPath and VIName, and a <Parameter Name Type Value/> per parameter.
    public class Step
    {
        private readonly XElement mElement;

        internal Step(XElement element)
        {
            mElement = element;
        }

        public string Name
        {
            get { return (string)mElement.Attribute("Name"); }
        }

        public string Module
        {
            get { return (string)mElement.Attribute("Module"); }
        }

        public string VIPath
        {
            get { return (string)mElement.Attribute("VIPath"); }
        }

        public string VIName
        {
            get { return (string)mElement.Attribute("VIName"); }
            set { mElement.SetAttributeValue("VIName", value); }
        }

        public List<Parameter> Parameters
        {
            get
            {
                return mElement.Elements("Parameter").Select(parameter => new Parameter((string)parameter.Attribute("Name"),
                    (string)parameter.Attribute("Type"), (string)parameter.Attribute("Value"))).ToList();
            }
            set
            {
                mElement.Elements("Parameter").Remove();
                mElement.Add(value.Select(parameter => new XElement("Parameter", new XAttribute("Name", parameter.Name),
                    new XAttribute("Type", parameter.Type), parameter.Value == null ? null : new XAttribute("Value", parameter.Value))));
            }
        }
    }

    public class Parameter
    {
        public Parameter(string name, string type, string value)
        {
            Name = name;
            Type = type;
            Value = value;
        }

        public string Name { get; private set; }
        public string Type { get; private set; }
        public string Value { get; private set; }
    }
}
