using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ValsaZo.AlviDor.Tests
{
    /// <summary>
    /// The commands run through the host and the real package, as Visual Studio runs a clicked menu
    /// item; the stand-in for TORTALIX Grep tells in its log what it was started on. The project
    /// command runs here only with nothing selected: on a project, Mono ends the process (see the
    /// README).
    /// </summary>
    public class CommandTests
    {
        private static readonly string NL = Environment.NewLine;
        private static readonly string Log = Path.Combine(Path.GetTempPath(), "TORTALIXGrep.log");

        static CommandTests()
        {
            // This process and the programs it starts keep their registry in a temporary store.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        }

        private static string Entry(string scope, params string[] files)
        {
            return "scope: " + scope + NL + string.Concat(files.Select(file => "file: " + file + NL)) + NL;
        }

        /// <summary>
        /// Runs the command on the selection and gives the entry that the started tool logged.
        /// </summary>
        private static string Run(uint command, params string[] selection)
        {
            File.Delete(Log);
            Assert.Equal(0, new Host { Selection = selection }.Run(command));
            for (int wait = 0; wait < 600 && !(File.Exists(Log) && File.ReadAllText(Log).EndsWith(NL + NL)); wait++)
                Thread.Sleep(100);
            return File.ReadAllText(Log);
        }

        [Fact]
        public void EachCommandStartsTheInstalledToolOnItsScope()
        {
            Assert.Equal(0, FileTools.RunProgram(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TortalixGrep.exe"), "-Install", true));
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "AlviDor " + Guid.NewGuid())).FullName;
            string code = Path.Combine(folder, "a.cs"), xaml = Path.Combine(folder, "b.xaml");
            File.WriteAllText(code, "");
            File.WriteAllText(xaml, "");

            Assert.Equal(Entry(""), Run(PkgCmdIDList.ToolsMenuGrepCommand));
            string folderEntry = Run(PkgCmdIDList.SolutionFolderGrepCommand, folder);
            Assert.StartsWith("scope: -SearchDir=" + folder + NL, folderEntry);
            Assert.Contains("file: " + code + NL, folderEntry);
            Assert.Contains("file: " + xaml + NL, folderEntry);
            Assert.Equal(Entry("-SearchFile=" + code, code), Run(PkgCmdIDList.SolutionItemGrepCommand, code));
            Assert.Equal(Entry("-SearchFile=" + xaml, xaml), Run(PkgCmdIDList.SolutionMultiItemGrepCommand, xaml, code));
            Assert.Equal(Entry("-SearchFile=" + code, code), Run(PkgCmdIDList.CodeEditorGrepCommand, code));
            Assert.Equal(Entry("-SearchFile=" + xaml, xaml), Run(PkgCmdIDList.XamlEditorGrepCommand, xaml));
        }

        [Fact]
        public void TheProjectCommandWithNoProjectSelectedDoesNothing()
        {
            Assert.Equal(0, new Host().Run(PkgCmdIDList.SolutionProjGrepCommand));
        }

        /// <summary>
        /// Runs the Tools command with the answer given to the message box it shows, and gives
        /// the box's text.
        /// </summary>
        private static string RunAnswering(DialogResult answer)
        {
            string text = null;
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) => {
                foreach (Form box in Application.OpenForms.Cast<Form>().ToList()) {
                    timer.Stop();
                    // Mono's message box keeps its text in this field.
                    text = box.Text + ": " + box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box);
                    box.DialogResult = answer;
                }
            };
            timer.Start();
            try {
                Assert.Equal(0, new Host().Run(PkgCmdIDList.ToolsMenuGrepCommand));
            } finally {
                timer.Dispose();
            }
            return text;
        }

        [Fact]
        public void WithoutTheToolTheDownloadPageIsOffered()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\TORTALIX Software", false);
            File.Delete(Log);
            Assert.Equal("Error: TORTALIX Grep does not appear to be installed.  Do you want do download it now?", RunAnswering(DialogResult.No));
            var failure = Assert.Throws<Exception>(() => RunAnswering(DialogResult.Yes));
            Assert.Equal("Failed to run the file \"http://www.tool-vendor.example/grep-search-download.htm\"", failure.Message);
            Assert.False(File.Exists(Log));
        }
    }
}
