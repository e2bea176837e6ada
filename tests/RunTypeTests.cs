/*
 * Runs the program on settings files and checks what it leaves on disk and in its output: each
 * command's output file, macro expansion, failures that are reported without failing the run, the
 * order in which batched commands and settings run, and where $(version) comes from. Ordering is
 * proven with step.sh, which makes a command wait for a partner to start and then append its name
 * to order.txt.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MasterCompileTool.Tests
{
    public class RunTypeTests
    {
        [Fact]
        public void Run_type_runs_every_command_into_its_output_with_macros_expanded()
        {
            var run = new ProgramRun();
            // A [VERSION_NUMBER] header followed by the value; 1.23-dev is expected to come out as
            // 1.23, so the part after the dash is dropped.
            run.Write("sub/game_version.txt", "[VERSION_NUMBER]\n1.23-dev\n");
            // A stale output from an earlier run, which the assertions below require to be gone
            // once its command fails to start.
            File.WriteAllText(Path.Combine(run.Bin, "code_missing.txt"), "previous run");
            File.WriteAllText(Path.Combine(run.Bin, "MasterCompileTool.log"), "previous run");

            Int32 exitCode = run.Start("nightly", @"<RunType name=""nightly"">
  <Sequential name=""code"">
    <Compile command=""/bin/echo"" arguments=""$(branch) $(studio) $(version) $(src) $(cwd)"" output=""code_build"" runType=""Sequential"" />
    <Post command=""/bin/sh"" arguments=""-c 'echo packed; exit 1'"" output=""code_pack"" runType=""Simultaneous"" successValues=""1"" />
  </Sequential>
  <Sequential name=""code"">
    <Compile command=""/bin/false"" output=""code_fail"" runType=""Simultaneous"" />
    <Post command=""/missing/tool"" output=""code_missing"" runType=""Sequential"" />
  </Sequential>
  <Parallel name=""data"">
    <Compile command=""/bin/echo"" arguments=""$(Assets) $(build)"" output=""data_build"" runType=""Simultaneous"" />
    <Post command=""/bin/echo"" arguments=""$(metadata) $(script) $(rage)"" output=""data_post"" runType=""Sequential"" />
  </Parallel>
</RunType>");

            // Exit code 0 although /bin/false and the missing tool fail: command failures are only
            // reported.
            Assert.Equal(0, exitCode);
            String b = run.Branch;
            // $(src) expands to the branch's src folder and $(cwd) to the branch folder, which
            // ProgramRun uses as working directory.
            Assert.Equal($"dev local 1.23 {b}/src {b}\n", run.Read("code_build.txt"));
            // successValues of 1 turns the shell's exit code 1 into success, which is why /bin/sh
            // is absent from the errors below.
            Assert.Equal("packed\n", run.Read("code_pack.txt"));
            Assert.Equal($"{b}/assets {b}/build\n", run.Read("data_build.txt"));
            // These macros are not plain subfolders of the branch: $(metadata) sits under assets
            // and $(rage) under src.
            Assert.Equal($"{b}/assets/metadata {b}/script {b}/src/rage\n", run.Read("data_post.txt"));
            // The two spaces come from the empty arguments joined into the message.
            Assert.Contains("Errored process /bin/false  exited with code 1", run.Output);
            Assert.Contains("Errors occured trying to run cmd /missing/tool", run.Output);
            Assert.DoesNotContain("Errored process /bin/sh", run.Output);
            Assert.False(File.Exists(Path.Combine(run.Bin, "code_missing.txt")));
            Assert.Contains("Finished process /bin/echo", run.Read("MasterCompileTool.log"));
        }

        [Fact]
        public void Run_type_without_settings_exits_with_1()
        {
            var run = new ProgramRun();
            // An empty RunType gives no settings, which is reported and yields exit code 1.
            Assert.Equal(1, run.Start("empty", @"<RunType name=""empty"" />"));
            Assert.Contains("No settings found to run.", run.Output);
        }

        [Fact]
        public void Commands_are_batched_by_run_type_and_settings_by_type_and_name()
        {
            var run = new ProgramRun();
            // Each step line names a step and optionally a partner it waits for; a wait never met
            // times out after about 200 polls of 0.05 s and would show as another Errored line.
            const String step = @"command=""/bin/sh"" arguments=""$(src)/step.sh";
            Int32 exitCode = run.Start("batch", $@"<RunType name=""batch"">
  <Sequential name=""all"">
    <Compile {step} s1 other"" output=""s1"" runType=""Sequential"" />
    <Compile {step} p1 p2"" output=""p1"" runType=""Simultaneous"" />
    <Compile {step} p2 p1"" output=""p2"" runType=""Simultaneous"" />
    <Compile {step} s2"" output=""s2"" runType=""Sequential"" />
  </Sequential>
  <Sequential name=""all"">
    <Compile command=""/bin/sh"" arguments=""-c 'exit 3'"" output=""fail"" runType=""Sequential"" />
    <Post {step} post"" output=""post"" runType=""Sequential"" />
  </Sequential>
  <Parallel name=""all""><Compile {step} c d"" output=""c"" runType=""Sequential"" /></Parallel>
  <Parallel name=""all""><Compile {step} d c"" output=""d"" runType=""Sequential"" /></Parallel>
  <Sequential name=""other""><Compile {step} other"" output=""other"" runType=""Sequential"" /></Sequential>
</RunType>");

            Assert.Equal(0, exitCode);
            // Only the deliberate failure is reported: every wait for a partner was met.
            Assert.Single(run.Output.Split('\n'), line => line.Contains("Errored process"));
            Assert.Contains("Errored process /bin/sh -c 'exit 3'", run.Output);
            // other is left out because it runs alongside the all settings and may land anywhere
            // in the file.
            var order = File.ReadAllLines(Path.Combine(run.Branch, "src/order.txt")).Where(l => l != "other").ToArray();
            // s1 waits for other to start, so the setting named other runs at the same time as
            // those named all.
            Assert.Equal("s1", order[0]);
            // p1 and p2 wait for each other, so they form one Simultaneous batch; their order
            // inside it is free, hence the sort.
            Assert.Equal(new[] { "p1", "p2" }, order.Skip(1).Take(2).OrderBy(l => l));
            // s2 runs after that batch, and the second Sequential all setting follows; its Post
            // still runs after its Compile exits with 3.
            Assert.Equal(new[] { "s2", "post" }, order.Skip(3).Take(2));
            // The two Parallel all settings wait for each other, so they run together, and only
            // after both Sequential ones.
            Assert.Equal(new[] { "c", "d" }, order.Skip(5).OrderBy(l => l));
        }

        [Fact]
        public void Version_comes_from_game_version_then_folder_name_then_build_version()
        {
            const String runType = @"<RunType name=""v""><Sequential name=""v""><Compile command=""/bin/echo"" arguments=""$(version)"" output=""version"" /></Sequential></RunType>";
            var run = new ProgramRun("Dev2.50");
            run.Write("build/common/data/version.txt", "[VERSION_NUMBER]\n7.10\n");
            // Nested game_version.txt wins over version.txt's 7.10: lines before the header, which
            // matches in either case, and the # line are passed over, and 3.40-rc gives 3.40.
            run.Write("deep/er/game_version.txt", "1.00\n[version_number]\n# 0.99\n3.40-rc\n");
            run.Start("v", runType);
            Assert.Equal("3.40\n", run.Read("version.txt"));

            File.Delete(Path.Combine(run.Branch, "deep/er/game_version.txt"));
            run.Start("v", runType);
            // With game_version.txt gone, the lowercased folder name Dev2.50 is used ahead of
            // version.txt; with the default folder name branch below, version.txt's 7.10 is used.
            Assert.Equal("dev2.50\n", run.Read("version.txt"));

            run = new ProgramRun();
            run.Write("build/common/data/version.txt", "[VERSION_NUMBER]\n7.10\n");
            run.Start("v", runType);
            Assert.Equal("7.10\n", run.Read("version.txt"));

            File.Delete(Path.Combine(run.Branch, "build/common/data/version.txt"));
            run.Start("v", runType);
            // With no source left, VERSIONNOTFOUND is substituted.
            Assert.Equal("VERSIONNOTFOUND\n", run.Read("version.txt"));
        }
    }
}
