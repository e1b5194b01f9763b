/*
 * Tests FileTools: temp file names and temp files, splitting and joining paths on the platform's
 * separator, and starting programs with or without waiting for them. RunProgram is checked for its
 * exit code, its separated stdout and stderr, a child that fills stderr before writing stdout, and
 * a program that cannot start. The assembly attribute below runs all tests one at a time.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

// The command tests share the registry store, the tool's log and FileTools' settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValsaZo.AlviDor.Tests
{
    public class FileToolsTests
    {
        /// <summary>
        /// The comments' Windows paths, with the platform's separator.
        /// </summary>
        private static string P(string path)
        {
            // Only backslashes are replaced, so on Unix "C:\a\b.cs" becomes "C:/a/b.cs", and on
            // Windows the path is unchanged.
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        [Fact]
        public void MakeTempFileNameAddsTheExtensionAndNeverRepeats()
        {
            // A null extension gives ".tmp". An empty one gives a file name with no dot at all.
            Assert.EndsWith(".tmp", FileTools.MakeTempFileName(null));
            Assert.EndsWith(".txt", FileTools.MakeTempFileName("txt"));
            Assert.EndsWith(".txt", FileTools.MakeTempFileName(".txt"));
            Assert.DoesNotContain(".", Path.GetFileName(FileTools.MakeTempFileName("")));
            // Two calls with the same extension must give different names.
            Assert.NotEqual(FileTools.MakeTempFileName("x"), FileTools.MakeTempFileName("x"));
        }

        [Fact]
        public void MakeTempFileClaimsTheFileUnderTempPath()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // TempPath is static and shared with the other tests, so it is set back in finally
            // even when an assertion fails.
            FileTools.TempPath = folder;
            try {
                // The file itself is created, not just its name, and it lies directly in the given
                // folder.
                string file = FileTools.MakeTempFile("log");
                Assert.True(File.Exists(file));
                Assert.Equal(folder, Path.GetDirectoryName(file));
            } finally {
                FileTools.TempPath = null;
            }
        }

        [Fact]
        public void PathsSplitAtThePlatformSeparator()
        {
            // The project command's step: the project folder from the project file.
            Assert.Equal(P(@"C:\src\App"), FileTools.GetFilePath(P(@"C:\src\App\App.csproj")));
            // Both separators of a doubled pair before the name are dropped.
            Assert.Equal(P(@"C:\a"), FileTools.GetFilePath(P(@"C:\a\\b.cs")));
            Assert.Equal("", FileTools.GetFilePath("b.cs"));
            // A file at the root keeps the lone separator as its folder, while a bare name has an
            // empty folder.
            Assert.Equal(P(@"\"), FileTools.GetFilePath(P(@"\b.cs")));

            Assert.Equal(".cs", FileTools.GetFileExt(P(@"C:\a\b.cs")));
            // The dot in the folder name is not taken as an extension of the extensionless file.
            Assert.Equal("", FileTools.GetFileExt(P(@"C:\x.y\file")));

            Assert.Equal("b", FileTools.CombinePath("", "b"));
            Assert.Equal(P(@"C:\a\b"), FileTools.CombinePath(P(@"C:\a"), "b"));
            // A trailing separator on the folder is not doubled when the name is joined.
            Assert.Equal(P(@"C:\a\b"), FileTools.CombinePath(P(@"C:\a\"), "b"));
        }

        [Fact]
        public void RunProgramGivesTheExitCodeAndOutputOnlyWhenWaiting()
        {
            string output, error;
            Assert.Equal(3, FileTools.RunProgram("/bin/sh", "-c \"echo out; echo err >&2; exit 3\"", true, out output, out error));
            Assert.Equal("out\n", output);
            Assert.Equal("err\n", error);
            // Without waiting, -1 stands in for the exit code and no output is captured.
            Assert.Equal(-1, FileTools.RunProgram("/bin/sh", "-c \"exit 3\"", false, out output, out error));
            Assert.Null(output);
        }

        [Fact]
        public async Task RunProgramReadsAProgramThatFillsStderrFirst()
        {
            string output = null, error = null;
            // The child writes a million bytes to stderr before any stdout. Reading stdout to its
            // end first would leave the child blocked on a full stderr pipe, so the call runs on a
            // task and a 60-second limit turns a hang into a failure.
            var run = Task.Run(() => FileTools.RunProgram("/bin/sh", "-c \"head -c 1000000 /dev/zero >&2; echo done\"", true, out output, out error));
            Assert.True(run == await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(60))), "RunProgram blocked on a full stderr pipe");
            Assert.Equal("done\n", output);
            Assert.Equal(1000000, error.Length);
        }

        [Fact]
        public void RunProgramNamesAMissingProgram()
        {
            // The message joins the program and its arguments with a space, and the start failure
            // is kept as the inner exception.
            var failure = Assert.Throws<Exception>(() => FileTools.RunProgram("/no/such/program", "-x", true));
            Assert.Equal("Failed to run the program \"/no/such/program -x\"", failure.Message);
            Assert.NotNull(failure.InnerException);
        }
    }
}
