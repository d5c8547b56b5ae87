using System;
using System.IO;
using System.Runtime.CompilerServices;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.TSUtils;
using Xunit;

// The tests share the console and the LABVIEW_DEV_VERSION setting.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateVICalls.Tests
{
    // Begins behind the licence check: makes the app without its constructor, sets the engine and
    // translator as the constructor does after the check, and runs it with the console captured.
    internal static class AppRunner
    {
        public static string Run(params string[] args)
        {
            UpdateVICallsApp app = (UpdateVICallsApp)RuntimeHelpers.GetUninitializedObject(typeof(UpdateVICallsApp));
            Engine engine = new Engine();
            typeof(UpdateVICallsApp).GetField("mEngine", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(app, engine);
            typeof(UpdateVICallsApp).GetField("mTranslator", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(app, new Translator(engine, "UPDATE_VI_CALLS_TOOL"));

            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                app.Run(args);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
