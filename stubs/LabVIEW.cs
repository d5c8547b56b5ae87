// Stand-in for the VI host, the program that loads VIs, which can't be had here. It is registered when
// the environment variable LABVIEW_DEV_VERSION is set, and is then the development system of that
// version. It reads the plain XML VI files that the README describes:
// <VI Library="optional" Password="optional"> holding <Terminal Name Type/> in connector order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace LabVIEW
{
    public class Application
    {
        public Application()
        {
            string version = Environment.GetEnvironmentVariable("LABVIEW_DEV_VERSION");
            if (version == null)
                throw new COMException("The VI host is not registered.", unchecked((int)0x80040154));
            if (!System.Version.TryParse(version, out _))
                throw new COMException("The VI host could not be started.", unchecked((int)0x80080005));
            Version = version;
        }

        public string Version { get; private set; }

        public VirtualInstrument OpenVI(string viPath)
        {
            return new VirtualInstrument(viPath);
        }
    }

    public class VirtualInstrument
    {
        private readonly XElement mRoot;
        private bool mUnlocked;

        internal VirtualInstrument(string viPath)
        {
            mRoot = XDocument.Load(viPath).Root;
            string library = (string)mRoot.Attribute("Library");
            QualifiedName = library == null ? System.IO.Path.GetFileName(viPath) : library + ":" + System.IO.Path.GetFileName(viPath);
        }

        // Library:FileName, or the file name alone
        public string QualifiedName { get; private set; }

        public bool IsLocked
        {
            get { return !mUnlocked && mRoot.Attribute("Password") != null; }
        }

        public bool Unlock(string password)
        {
            mUnlocked |= password == (string)mRoot.Attribute("Password");
            return mUnlocked;
        }

        public List<Terminal> Terminals
        {
            get
            {
                if (IsLocked)
                    throw new UnauthorizedAccessException("The VI is password-protected.");
                return mRoot.Elements("Terminal").Select(terminal => new Terminal((string)terminal.Attribute("Name"), (string)terminal.Attribute("Type"))).ToList();
            }
        }
    }

    public class Terminal
    {
        public Terminal(string name, string type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; private set; }
        public string Type { get; private set; }
    }
}
