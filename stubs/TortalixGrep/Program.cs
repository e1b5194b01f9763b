// Stand-in for TORTALIX Grep, the outside search tool that AlviDor starts. It searches nothing: it
// registers itself as the tool's installer would (-Install), and each start appends to
// TORTALIXGrep.log in the temp folder the scope it was given and the files that scope covers.
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace TortalixGrep
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Contains("-Install")) {
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\TORTALIX Software\Installed", "TORTALIXGrep", typeof(Program).Assembly.Location);
                return;
            }
            string[] files = new string[0];
            foreach (string arg in args) {
                if (arg.StartsWith("-SearchDir="))
                    files = Directory.GetFiles(arg.Substring(11), "*", SearchOption.AllDirectories);
                else if (arg.StartsWith("-SearchFile="))
                    files = new[] { arg.Substring(12) };
            }
            string entry = "scope: " + string.Join(" ", args) + Environment.NewLine
                + string.Concat(files.Select(file => "file: " + file + Environment.NewLine)) + Environment.NewLine;
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "TORTALIXGrep.log"), entry);
        }
    }
}
