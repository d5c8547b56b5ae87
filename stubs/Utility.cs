// Stand-in for the engine host's utility libraries, which can't be had here: only the members that
// UpdateVICalls calls, in the namespaces it imports.
using System;
using System.Runtime.InteropServices;
using NationalInstruments.TestStand.Interop.API;

namespace NationalInstruments.TestStand.Utility
{
    public static class TSHelper
    {
        // Finds "/env <path>" and returns the path, taking both out of args when removeFromArgs is set.
        // Returns defaultPath when args holds no such pair.
        public static string ParseEnvironmentPathFromArgs(ref string[] args, bool removeFromArgs, string defaultPath)
        {
            int switchIndex = Array.FindIndex(args, arg => string.Equals(arg, "/env", StringComparison.OrdinalIgnoreCase));
            if (switchIndex < 0 || switchIndex + 1 >= args.Length)
                return defaultPath;

            string environmentPath = args[switchIndex + 1];
            if (removeFromArgs)
            {
                string[] remainingArgs = new string[args.Length - 2];
                Array.Copy(args, 0, remainingArgs, 0, switchIndex);
                Array.Copy(args, switchIndex + 2, remainingArgs, switchIndex, args.Length - switchIndex - 2);
                args = remainingArgs;
            }
            return environmentPath;
        }
    }

    public static class MiscUtil
    {
        public static bool StringEqualsIgnoreCase(string first, string second)
        {
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }

        public static void DoSynchronousGCForCOMObjectDestruction()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
    }

    public static class Win32Interop
    {
        public static class WindowsFunction
        {
            // The stand-in can only end its own process.
            public static bool TerminateProcess(IntPtr processHandle, int exitCode)
            {
                Environment.Exit(exitCode);
                return true;
            }
        }

        public static class ErrorCodes
        {
            public const int CO_E_SERVER_EXEC_FAILURE = unchecked((int)0x80080005);
        }
    }
}

namespace NationalInstruments.TestStand.TSUtils
{
    public class Translator
    {
        private readonly Engine mEngine;
        private readonly string mCategory;

        public Translator(Engine engine, string category)
        {
            mEngine = engine;
            mCategory = category;
        }

        public string Translate(string key)
        {
            return Translate(key, mCategory);
        }

        public string Translate(string key, string category)
        {
            return mEngine.GetResourceString(category, key);
        }
    }

    public static class ModuleUI
    {
        public static class LabVIEWUtils
        {
            // Compares with the minimum that the [FLEXG_ADAPTER] strings give for this process's bitness.
            public static bool LVVersionIsMinimumVersionOrGreater(string version)
            {
                string minimumVersion = Engine.ReadResourceString("FLEXG_ADAPTER",
                    Environment.Is64BitProcess ? "MINIMUM_ALLOWED_64BIT_LVVERSION" : "MINIMUM_ALLOWED_32BIT_LVVERSION");
                return Version.Parse(version) >= Version.Parse(minimumVersion);
            }
        }
    }
}
