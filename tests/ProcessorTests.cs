/*
 * These tests write small XML VI and sequence files into a fresh temporary folder and run the app
 * through AppRunner.Run with command-line switches. They then check both the printed lines and the
 * files left on disk. The constructor writes two VIs and sets an environment variable. Dispose
 * clears that variable and deletes the folder, so each test starts from the same files. Step and
 * WriteSequenceFile build sequence-file XML by string concatenation.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace UpdateVICalls.Tests
{
    // Runs the app from behind the licence check on small files written to a temporary folder.
    public class ProcessorTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own new temporary folder, and every expected path in the
        /// assertions is built from it.
        /// </summary>
        private readonly string mDirectory = Directory.CreateTempSubdirectory().FullName;

        public ProcessorTests()
        {
            // The environment variable is process-wide, so Dispose clears it again after each
            // test.
            Environment.SetEnvironmentVariable("LABVIEW_DEV_VERSION", "23.3");
            // Add.vi: the current prototype differs from the calls stored below
            Write("Add.vi", "<VI Library='Math.lvlib'><Terminal Name='x' Type='Number'/><Terminal Name='y' Type='Number'/><Terminal Name='w' Type='Boolean'/></VI>");
            // Same.vi matches SameCall exactly (one Number terminal x), so calls to it count as
            // unchanged unless a reload is forced.
            Write("Same.vi", "<VI><Terminal Name='x' Type='Number'/></VI>");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("LABVIEW_DEV_VERSION", null);
            // The recursive delete also removes subfolders such as sub/ that Write creates.
            Directory.Delete(mDirectory, true);
        }

        /// <summary>
        /// Creates any missing parent folders, so names like "sub/b.seq" work, and overwrites
        /// existing files. It returns the full path that the app's output is compared against.
        /// </summary>
        private string Write(string name, string xml)
        {
            string path = Path.Combine(mDirectory, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, xml);
            return path;
        }

        private static string Step(string name, string module, string viPath, string viName, string parameters)
        {
            // Attribute values are single-quoted, and parameters is inner XML that may be empty.
            return "<Step Name='" + name + "' Module='" + module + "' VIPath='" + viPath + "' VIName='" + viName + "'>" + parameters + "</Step>";
        }

        // A call to Add.vi stored before its prototype changed
        private static readonly string OldAddCall = Step("Add", "StandardVI", "Add.vi", "Math.lvlib:Add.vi",
            "<Parameter Name='x' Type='Number' Value='1'/><Parameter Name='y' Type='String' Value='a'/><Parameter Name='z' Type='Number' Value='3'/>");
        /// <summary>
        /// Its one parameter matches Same.vi's only terminal, which makes it the unchanged call in
        /// several tests.
        /// </summary>
        private static readonly string SameCall = Step("Same", "StandardVI", "Same.vi", "Same.vi", "<Parameter Name='x' Type='Number' Value='5'/>");

        private string WriteSequenceFile(string name, string steps, string password = null)
        {
            // The Password attribute appears only when a password is passed, and that is what
            // makes a file locked in these tests.
            return Write(name, "<SequenceFile" + (password == null ? "" : " Password='" + password + "'") + "><Sequence Name='Main'>" + steps + "</Sequence></SequenceFile>");
        }

        [Fact]
        public void LogOnlyReportsEachCallAndLeavesTheFileAlone()
        {
            // The Wait step has no module or VI, so the expected output has no line for it.
            string sequenceFilePath = WriteSequenceFile("a.seq", OldAddCall + SameCall + "<Step Name='Wait'/>");
            string before = File.ReadAllText(sequenceFilePath);

            string output = AppRunner.Run(sequenceFilePath);

            Assert.Equal(new[] { sequenceFilePath + ": Main: Add: the call to " + Path.Combine(mDirectory, "Add.vi") + " is modified.",
                sequenceFilePath + ": Main: Same: the call to " + Path.Combine(mDirectory, "Same.vi") + " is unchanged." },
                output.Trim().Split('\n'));
            // Comparing the whole text shows that reporting alone never writes the file.
            Assert.Equal(before, File.ReadAllText(sequenceFilePath));
        }

        [Fact]
        public void ReloadModifiedUpdatesTheCallKeepsValuesAndReportsParameterChanges()
        {
            string sequenceFilePath = WriteSequenceFile("a.seq", OldAddCall + SameCall);

            // Traced changes: x keeps type Number and its value 1, y goes from String to Number, z
            // is gone from Add.vi, and w is new.
            string output = AppRunner.Run(sequenceFilePath, "/StandardVI:reloadModified", "/reportParameterChanges");

            Assert.Contains("Add: the call to " + Path.Combine(mDirectory, "Add.vi") + " is reloaded.", output);
            Assert.Contains("Same: the call to " + Path.Combine(mDirectory, "Same.vi") + " is unchanged.", output);
            Assert.Contains("Parameter type changed: y (String to Number)", output);
            Assert.Contains("Parameter added: w (Boolean)", output);
            Assert.Contains("Parameter removed: z (Number)", output);
            XElement step = XDocument.Load(sequenceFilePath).Root.Element("Sequence").Element("Step");
            // The rewritten call follows Add.vi's terminal order x, y, w. Only x keeps its value,
            // because y's type changed and w is new.
            Assert.Equal("<Step Name=\"Add\" Module=\"StandardVI\" VIPath=\"Add.vi\" VIName=\"Math.lvlib:Add.vi\"><Parameter Name=\"x\" Type=\"Number\" Value=\"1\" />" +
                "<Parameter Name=\"y\" Type=\"Number\" /><Parameter Name=\"w\" Type=\"Boolean\" /></Step>", step.ToString(SaveOptions.DisableFormatting));
        }

        [Fact]
        public void ForceReloadReloadsUnchangedCallsAndSkipLeavesCallsAlone()
        {
            // The Express call matches Same.vi, so only forceReload can make it reloaded. The skip
            // switches cover the GVI step and SameCall.
            string sequenceFilePath = WriteSequenceFile("a.seq", Step("Express", "ExpressVI", "Same.vi", "Same.vi", "<Parameter Name='x' Type='Number'/>") +
                Step("NXG", "GVI", "Add.vi", "Add.gvi", "") + SameCall);

            string output = AppRunner.Run(sequenceFilePath, "/ExpressVI:forceReload", "/LabVIEWNXGVI:skip", "/StandardVI:skip");

            // Output has exactly one line, so skipped calls print nothing.
            Assert.Equal(sequenceFilePath + ": Main: Express: the call to " + Path.Combine(mDirectory, "Same.vi") + " is reloaded.", output.Trim());
            Assert.Contains("VIName=\"Add.gvi\"", File.ReadAllText(sequenceFilePath));
        }

        [Fact]
        public void WorkspaceUpdatesTheSequenceFilesItLists()
        {
            // VIPath is relative to the sequence file, so "../Same.vi" from sub/ resolves to the
            // Same.vi in the temporary folder.
            WriteSequenceFile("sub/b.seq", Step("Same", "StandardVI", "../Same.vi", "Same.vi", "<Parameter Name='x' Type='Number'/>"));
            WriteSequenceFile("c.seq", SameCall);
            // c.seq is not listed and notes.txt is not a sequence file, so only b.seq may appear
            // in the output.
            string workspacePath = Write("w.tsw", "<Workspace><File Path='sub/b.seq'/><File Path='notes.txt'/></Workspace>");

            string output = AppRunner.Run(workspacePath);

            Assert.Equal(Path.Combine(mDirectory, "sub", "b.seq") + ": Main: Same: the call to " + Path.Combine(mDirectory, "Same.vi") + " is unchanged.", output.Trim());
        }

        [Fact]
        public void DirectoryUpdatesItsOwnSequenceFilesAndGoesOnAfterOneThatCantBeOpened()
        {
            Write("a.seq", "not a sequence file");
            WriteSequenceFile("b.seq", SameCall);
            WriteSequenceFile("sub/c.seq", SameCall);

            // Only two lines are expected, so sub/c.seq is not searched. The error for a.seq comes
            // before b.seq's line.
            string[] lines = AppRunner.Run(mDirectory).Trim().Split('\n');

            Assert.Equal(2, lines.Length);
            Assert.StartsWith("Error: the sequence file " + Path.Combine(mDirectory, "a.seq") + " could not be opened", lines[0]);
            Assert.StartsWith(Path.Combine(mDirectory, "b.seq") + ": Main: Same:", lines[1]);
        }

        [Fact]
        public void LockedFileIsSkippedUnlessOneOfThePasswordsOpensIt()
        {
            // The password holds a comma and a trailing backslash, which makes the password list
            // need escaping.
            string sequenceFilePath = WriteSequenceFile("a.seq", OldAddCall, "p,q\\");

            Assert.Equal("The sequence file " + sequenceFilePath + " is locked and is skipped.", AppRunner.Run(sequenceFilePath).Trim());
            // Unescaped, the list splits at the comma into "p" and "q\", and neither equals the
            // password.
            Assert.Equal("Error: none of the passwords unlocks the sequence file " + sequenceFilePath + ".", AppRunner.Run(sequenceFilePath, "/seqFilePasswords", "p,q\\").Trim());

            // Here "\," is a literal comma and "\\" a literal backslash, so the second entry is
            // exactly "p,q\".
            string output = AppRunner.Run(sequenceFilePath, "/seqFilePasswords", "wrong,p\\,q\\\\", "/StandardVI:reloadModified");

            Assert.Contains("Add: the call to " + Path.Combine(mDirectory, "Add.vi") + " is reloaded.", output);
            // Saving the unlocked file keeps its original password.
            Assert.Equal("p,q\\", (string)XDocument.Load(sequenceFilePath).Root.Attribute("Password"));
        }

        [Fact]
        public void ProtectedVIIsReadOnlyWithItsPassword()
        {
            Write("Secret.vi", "<VI Password='s'><Terminal Name='x' Type='Number'/></VI>");
            string sequenceFilePath = WriteSequenceFile("a.seq", Step("Secret", "StandardVI", "Secret.vi", "Secret.vi", ""));
            string viPath = Path.Combine(mDirectory, "Secret.vi");

            Assert.Equal("Error: " + sequenceFilePath + ": Main: Secret: none of the passwords opens the VI " + viPath + ".", AppRunner.Run(sequenceFilePath, "/VIPasswords", "t").Trim());
            // With "s" in the list the VI opens. Without a reload switch the call is only
            // reported, and the empty stored call differs from the one-terminal VI.
            Assert.Equal(sequenceFilePath + ": Main: Secret: the call to " + viPath + " is modified.", AppRunner.Run(sequenceFilePath, "/VIPasswords", "t,s").Trim());
        }

        [Fact]
        public void LogFileGetsOnlyTheErrorsOfThisRunWhileTheConsoleIsSilent()
        {
            // Gone.vi is never written, so loading it fails, while OldAddCall yields a normal line
            // that /reportErrorsOnly must leave out.
            string sequenceFilePath = WriteSequenceFile("a.seq", OldAddCall + Step("Gone", "StandardVI", "Gone.vi", "Gone.vi", ""));
            string logFilePath = Write("log.txt", "an earlier run\n");

            string output = AppRunner.Run(sequenceFilePath, "/logFile", logFilePath, "/silent", "/reportErrorsOnly");

            Assert.Equal("", output);
            string[] logLines = File.ReadAllText(logFilePath).Trim().Split('\n');
            // A single line means the earlier run's text was replaced, not appended to.
            Assert.Single(logLines);
            Assert.StartsWith("Error: " + sequenceFilePath + ": Main: Gone: the VI " + Path.Combine(mDirectory, "Gone.vi") + " could not be loaded", logLines[0]);
        }

        [Fact]
        public void IgnoreVINamespaceComparesOnlyTheNamesAfterTheLibrary()
        {
            // The stored VIName names library Old.lvlib but Same.vi has none. Only the part before
            // the colon differs, so the call is modified unless /ignoreVINamespace is given.
            string sequenceFilePath = WriteSequenceFile("a.seq", Step("Same", "StandardVI", "Same.vi", "Old.lvlib:Same.vi", "<Parameter Name='x' Type='Number'/>"));

            Assert.EndsWith("is modified.", AppRunner.Run(sequenceFilePath).Trim());
            Assert.EndsWith("is unchanged.", AppRunner.Run(sequenceFilePath, "/ignoreVINamespace").Trim());
        }
    }
}
