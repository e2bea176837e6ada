/*
 * Each instance makes a fresh temporary folder holding a bin folder with the built program and its
 * RSG.Tools.xml, and a branch folder whose src subfolder gets the helper script step.sh. Start
 * writes the settings file next to the program, runs it with dotnet from the branch folder and
 * keeps its standard output for the test to inspect. Bin and Branch give tests the paths for
 * reading outputs and writing branch files.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace MasterCompileTool.Tests
{
    /// <summary>
    /// Copies the built program into a folder of its own, with a branch folder beside it, and
    /// starts it there as a user would, with stubs/ on PATH.
    /// </summary>
    internal sealed class ProgramRun
    {
        /// <summary>
        /// Resolved four levels above the test assembly's folder; Start puts it ahead of the
        /// inherited PATH so executables found there win.
        /// </summary>
        private static readonly String Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));

        internal String Bin { get; }
        internal String Branch { get; }
        internal String Output { get; private set; }

        internal ProgramRun(String branchName = "branch")
        {
            // A new GUID per instance keeps runs from sharing any files.
            String root = Path.Combine(Path.GetTempPath(), "mct" + Guid.NewGuid().ToString("N"));
            Bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
            // Parent of the created src folder, so Branch is the branch root and src already
            // exists for step.sh.
            Branch = Directory.CreateDirectory(Path.Combine(root, branchName, "src")).Parent.FullName;
            foreach (var file in new[] { "MasterCompileTool.dll", "MasterCompileTool.runtimeconfig.json", "RSG.Base.dll", "RSG.Tools.xml" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(Bin, file));
            }
            // step.sh <name> [other]: marks <name> as started, waits for <other> to start, then
            // appends <name> to order.txt.
            Write("src/step.sh", "d=$(dirname \"$0\"); touch \"$d/$1.here\"; n=0\n" +
                "while [ -n \"$2\" ] && [ ! -e \"$d/$2.here\" ]; do n=$((n+1)); [ $n -gt 200 ] && exit 1; sleep 0.05; done\n" +
                "echo \"$1\" >> \"$d/order.txt\"\n");
        }

        internal void Write(String branchFile, String text)
        {
            String path = Path.Combine(Branch, branchFile);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        internal String Read(String binFile)
        {
            return File.ReadAllText(Path.Combine(Bin, binFile));
        }

        internal Int32 Start(String runType, String runTypes)
        {
            // Rewritten on every call, so a second Start in the same test sees only the new run
            // types.
            File.WriteAllText(Path.Combine(Bin, "Settings_local.xml"), "<MasterCompile>" + runTypes + "</MasterCompile>");
            var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(Bin, "MasterCompileTool.dll"), runType })
            {
                WorkingDirectory = Branch,
                RedirectStandardOutput = true,
            };
            // The colon separator is the Unix PATH form, matching the /bin commands the tests run.
            start.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            using (var process = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                Output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
