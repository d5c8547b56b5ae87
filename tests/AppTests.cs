/*
 * Runs UpdateVICallsApp in two ways. AppRunner runs it in-process, starting past the licence check
 * and capturing the console. Start runs it as a child dotnet process, the way users start it,
 * where the stub engine's licence check applies. The assertions cover the printed text for help,
 * configuration errors, VI host errors, the licence and the environment file. The VI host cases
 * change LABVIEW_DEV_VERSION and put it back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace UpdateVICalls.Tests
{
    public class AppTests
    {
        private const string HELP = "Usage: UpdateVICalls PATH [switches]";

        [Fact]
        public void HelpIsPrintedEvenWhenSilent()
        {
            // Help is still printed even though /silent comes first.
            string output = AppRunner.Run("/silent", "/?");

            Assert.StartsWith(HELP, output);
            Assert.Contains("/reportParameterChanges", output);
        }

        public static IEnumerable<object[]> InvalidConfigurations()
        {
            // The test assembly is a file that surely exists, so this case fails because of its
            // kind, not because it is missing.
            string existingFileOfAnotherType = typeof(AppTests).Assembly.Location;
            yield return new object[] { new string[0], "No arguments were given." };
            yield return new object[] { new[] { "relative.seq" }, "The path \"relative.seq\" is not" };
            yield return new object[] { new[] { "/missing/file.seq" }, "The path \"/missing/file.seq\" is not" };
            yield return new object[] { new[] { existingFileOfAnotherType }, "The path \"" + existingFileOfAnotherType + "\" is not" };
            // "/" is an existing path, so these cases pass the path check and fail on a switch. A
            // following switch is not accepted as the log file path.
            yield return new object[] { new[] { "/", "/logFile", "/silent" }, "/logFile must be followed by the path of the log file." };
            yield return new object[] { new[] { "/", "/seqFilePasswords" }, "/seqFilePasswords must be followed by a list of passwords." };
            yield return new object[] { new[] { "/", "/VIPasswords" }, "/VIPasswords must be followed by a list of passwords." };
            yield return new object[] { new[] { "/", "/tmp" }, "Unexpected argument \"/tmp\"" };
            yield return new object[] { new[] { "/", "/StandardVI:logOnly", "/reportParameterChanges" }, "/reportParameterChanges needs a reloadModified or forceReload switch." };
        }

        [Theory]
        [MemberData(nameof(InvalidConfigurations))]
        public void InvalidConfigurationPrintsTheErrorItsReasonAndTheHelp(string[] args, string reason)
        {
            string output = AppRunner.Run(args);

            int errorIndex = output.IndexOf("Configuration error:");
            int reasonIndex = output.IndexOf(reason);
            // The error must come first, followed by the reason and then the help, in that order.
            Assert.Equal(0, errorIndex);
            Assert.True(reasonIndex > errorIndex, output);
            Assert.True(output.IndexOf(HELP) > reasonIndex, output);
        }

        /// <summary>
        /// A null version removes the variable. The last case expects a 64-bit process and a
        /// minimum of 19.0 from the string files.
        /// </summary>
        [Theory]
        [InlineData(null, "The VI host is not registered.", "/")]
        [InlineData(null, "The VI host is not registered.", "/", "/silent")]
        [InlineData("not a version", "The registered version of the VI host is not known", "/")]
        [InlineData("18.0", "LabVIEW 18.0 (64-bit) is not supported. The minimum version is 19.0.", "/")]
        public void VIHostThatCantBeUsedStopsTheRun(string labVIEWVersion, string message, params string[] args)
        {
            string savedVersion = Environment.GetEnvironmentVariable("LABVIEW_DEV_VERSION");
            Environment.SetEnvironmentVariable("LABVIEW_DEV_VERSION", labVIEWVersion);
            try
            {
                // Only a prefix of the trimmed output is compared, so more text may follow it.
                Assert.Equal(message, AppRunner.Run(args).Trim().Substring(0, message.Length));
            }
            finally
            {
                // Restoring the variable in finally keeps a failing case from leaking its setting
                // into the serially run tests.
                Environment.SetEnvironmentVariable("LABVIEW_DEV_VERSION", savedVersion);
            }
        }

        // The program as users start it
        private static string Start(params string[] args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UpdateVICalls.dll"));
            foreach (string arg in args)
                startInfo.ArgumentList.Add(arg);
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // The exit code must be 0 even for these error runs.
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void StartStopsAtTheLicenceCheck()
        {
            // The whole trimmed output must equal the stub's licence message, so nothing else may
            // be printed.
            Assert.Equal("No license is available to run this application.", Start("/", "/StandardVI:forceReload").Trim());
        }

        [Fact]
        public void MissingEnvironmentFilePrintsTheEnvironmentError()
        {
            // A missing environment file must produce the environment error at the very start of
            // the output, ahead of anything else.
            Assert.StartsWith("An Error occurred while loading the specified engine environment file.", Start("/env", "/missing/env.ini", "/"));
        }
    }
}
