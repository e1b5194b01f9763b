/*
 * Static helpers for temp file names, path splitting and starting processes; the package uses them
 * to find a project folder and to launch the grep program. Temp names combine a random per-process
 * ID with a counter guarded by a lock, placed under TempPath. The path helpers split only on
 * DirectorySeparatorChar. The RunProgram overloads all lead to one method that can wait for the
 * program and capture its output.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace ValsaZo.AlviDor
{
    public static class FileTools
    {
        #region Temp
        /// <summary>
        /// Random 32-hex-digit ID fixed for the life of the process, so names from separate
        /// processes are unlikely to clash.
        /// </summary>
        private static string _TempNameId = Guid.NewGuid().ToString().Replace("-", "");
        private static int _TempNameIndex = 0;
        private static object _LockToken = new object();

        private const string TempPrefix = "TORTALIX-";

        private static string MakeTempName()
        {
            // The lock keeps the increment and the read together, so concurrent callers each get a
            // distinct index: the prefix and ID followed by _1, then _2.
            lock (_LockToken) {
                _TempNameIndex++;
                return TempPrefix + _TempNameId + "_" + _TempNameIndex;
            }
        }

        private static string _TempPath = null;
        public static string TempPath
        {
            get {
                // A null field falls back to the system temp directory on every read, so assigning
                // null restores the default.
                if (_TempPath == null) {
                    return Path.GetTempPath();
                } else {
                    return _TempPath;
                }
            }
            set { _TempPath = value; }
        }

        public static string MakeTempFileName(string Extension)
        {
            // Null becomes .tmp, an empty string means no extension, and a missing leading dot is
            // added, so txt gives .txt.
            if (Extension == null)
                Extension = "tmp";
            if (Extension != string.Empty && !Extension.StartsWith("."))
                Extension = "." + Extension;
            return CombinePath(TempPath, MakeTempName()) + Extension;
        }

        public static string MakeTempFile(string Extension)
        {
            string fileName = MakeTempFileName(Extension);
            // CreateNew throws if the name already exists instead of reusing the file; the empty
            // file is closed at once and left on disk for the caller.
            using (new FileStream(fileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) {
            }
            return fileName;
        }
        #endregion

        #region GetFilePath
        public static string GetFilePath(string FileName)
        {
            // Cuts at the last separator: C:\a\b.txt gives C:\a, a name with no separator gives an
            // empty string, and \b gives a lone separator; TrimEnd turns C:\a\\b into C:\a.
            int i = FileName.LastIndexOf(Path.DirectorySeparatorChar);
            if (i < 0)
                return string.Empty;
            if (i == 0)
                return Path.DirectorySeparatorChar.ToString();
            string result = FileName.Substring(0, i);
            return result.TrimEnd(Path.DirectorySeparatorChar);
        }
        #endregion

        #region GetFileExt
        public static string GetFileExt(string FileName)
        {
            int i = FileName.LastIndexOf('.');
            int j = FileName.LastIndexOf(Path.DirectorySeparatorChar);
            // A dot before the last separator belongs to a folder, so dir.v1\file gives an empty
            // string; otherwise the dot is kept, so a.txt gives .txt.
            if (i < 0 || i < j)
                return string.Empty;
            return FileName.Substring(i, FileName.Length - i);
        }
        #endregion

        #region CombinePath
        public static string CombinePath(string Part1, string Part2)
        {
            if (Part1 != string.Empty && !Part1.EndsWith(Path.DirectorySeparatorChar.ToString()))
                Part1 = Part1 + Path.DirectorySeparatorChar;
            return Part1 + Part2;
        }
        #endregion

        #region RunFile
        public static void RunFile(string FileName)
        {
            try {
#pragma warning disable IDE0067 // Dispose objects before losing scope
                // The string overload starts the file through the shell, so a URL or document
                // opens in its associated program.
                Process.Start(FileName);
#pragma warning restore IDE0067 // Dispose objects before losing scope
            } catch (Exception ex) {
                throw new Exception("Failed to run the file \"" + FileName + "\"", ex);
            }
        }
        #endregion

        #region RunProgram
        public static void RunProgram(string FileName, string CommandLine)
        {
            RunProgram(FileName, CommandLine, false);
        }

        public static int RunProgram(string FileName, string CommandLine, bool WaitUntilExit)
        {
            string StdOut;
            string StdError;
            return RunProgram(FileName, CommandLine, WaitUntilExit, out StdOut, out StdError);
        }

        public static int RunProgram(string FileName, string CommandLine, bool WaitUntilExit, out string StdOut, out string StdError)
        {
            // Stays -1, and both outputs stay null, when WaitUntilExit is false, because nothing
            // is read or waited for.
            int retval = -1;
            StdOut = null;
            StdError = null;
            try {
                using (Process localProc = new Process()) {
                    localProc.StartInfo.FileName = FileName;
                    localProc.StartInfo.Arguments = CommandLine;
                    localProc.StartInfo.CreateNoWindow = true;
                    localProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    localProc.StartInfo.UseShellExecute = false;
                    localProc.StartInfo.RedirectStandardError = true;
                    localProc.StartInfo.RedirectStandardOutput = true;
                    localProc.Start();

                    if (WaitUntilExit) {
                        // Standard error is read asynchronously while standard output is read to
                        // the end, so a child that fills one pipe is not blocked waiting for the
                        // other to be drained.
                        var localStdError = localProc.StandardError.ReadToEndAsync();
                        StdOut = localProc.StandardOutput.ReadToEnd();
                        StdError = localStdError.Result;
                        localProc.WaitForExit();       // Wait until the program exits
                        retval = localProc.ExitCode;
                    }
                }
            } catch (Exception ex) {
                throw new Exception("Failed to run the program \"" + FileName + " " + CommandLine + "\"", ex);
            }
            return retval;
        }
        #endregion
    }
}
