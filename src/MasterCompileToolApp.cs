/*
 * Runs a named set of build commands read from a per-studio XML settings file and then emails the
 * results. ConsoleMain clears old output files, groups the chosen run type's settings by Name, and
 * runs each group on its own task through CommandController. Inside a group, CommandController
 * splits the settings into consecutive batches of the same concrete type, and each setting's
 * commands into consecutive batches of the same RunType; each batch runs either sequentially or in
 * parallel. Every command runs under cmd.exe with its stdout redirected to a text file. The
 * combined success flag, the log copy and those text files are then handed to EmailController.
 */
using RSG.Base.Command;
using RSG.Base.Configuration;
using RSG.Base.Logging;
using RSG.Base.Logging.Universal;
using MasterCompileTool.Constants;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MasterCompileTool
{
    /// <summary>
    /// Console application whose single instance is exposed through Current so the controller
    /// classes can log through it.
    /// </summary>
    internal class MasterCompileToolApp : RsConsoleApplication
    {
        #region Static Members
        /// <summary>
        /// Set by the private constructor; Current and Studio read it, so both stay null-valued or
        /// throw until Main has built the app.
        /// </summary>
        private static MasterCompileToolApp _sInstance = null;
        #endregion // Static Members

        #region Properties
        internal static MasterCompileToolApp Current
        {
            get { return _sInstance; }
        }

        internal IUniversalLog AppLogs { get { return this.Log; } }

        /// <summary>
        /// Studio name from the command options' config; it selects which
        /// Settings_&lt;Studio&gt;.xml file ConsoleMain loads.
        /// </summary>
        internal String Studio { get { return _sInstance.CommandOptions.Config.CurrentStudio.Name; } }

        #endregion

        #region Member Data
        /// <summary>
        /// Run type taken from the first command-line argument; it is the key into both the
        /// compile-settings and email dictionaries of ToolSetting.
        /// </summary>
        private String runType;
        #endregion

        #region constructors
        private MasterCompileToolApp()
        {
            _sInstance = this;
        }
        #endregion

        #region Entry Point
        [STAThread]
        private static int Main(string[] args)
        {
            // The value returned by Run, inherited from RsConsoleApplication, becomes the process
            // exit code.
            return new MasterCompileToolApp() { runType = args[0] }.Run();
        }
        #endregion

        #region Startup
        /// <summary>
        /// Main operating function, logic is run from here
        /// </summary>
        /// <returns></returns>
        protected override int ConsoleMain()
        {
            var logFilePath = LogFactory.ApplicationLogFilename;

            SubstUtility.SetUpBranch(CommandOptions.Branch);
            // For a studio named "North" the file read is Settings_North.xml in
            // SubstUtility.executableDirectory, after SetUpBranch has run with the branch option.
            ToolSetting compileSettings = MasterCompileParser.LoadSetting(Path.Combine(SubstUtility.executableDirectory, string.Format("Settings_{0}.xml", Studio)));

            var setting = compileSettings.MasterCompileSettings[runType];
            // These paths match the outputFile that RunCommand writes for each compile and post
            // command, so stale outputs from an earlier run are removed. The query is lazy and is
            // enumerated again when each email attaches it.
            var filesToDeleteByCleanup = setting.SelectMany(s => s.CompileCommand).Select(p => Path.Combine(SubstUtility.executableDirectory, String.Format("{0}.txt", p.OutputName)));
            filesToDeleteByCleanup = filesToDeleteByCleanup.Concat(setting.SelectMany(s => s.PostCommand).Select(p => Path.Combine(SubstUtility.executableDirectory, String.Format("{0}.txt", p.OutputName))));
            // Adds the copied log file, so the previous run's copy is removed; the File.Copy below
            // takes no overwrite flag and would throw if that copy were still there.
            filesToDeleteByCleanup = filesToDeleteByCleanup.Concat(new List<string>() { Path.Combine(SubstUtility.executableDirectory, Path.GetFileName(logFilePath)) });
            CleanupUtility.DeleteFiles(filesToDeleteByCleanup);

            // An empty settings list for this run type logs an error and returns exit code 1
            // without running anything or sending email.
            if (setting.Count() > 0)
            {
                var settingsMappings = new Dictionary<string, List<IMasterCompileSetting>>();
                // Groups settings by Name while keeping their file order within each group; for
                // example A1, B1, A2 gives A: [A1, A2] and B: [B1].
                foreach (var curSetting in setting)
                {
                    if (!settingsMappings.ContainsKey(curSetting.Name))
                    {
                        settingsMappings[curSetting.Name] = new List<IMasterCompileSetting>();
                    }
                    settingsMappings[curSetting.Name].Add(curSetting);
                }

                bool processSucceeded = true;
                var masterTasks = new List<System.Threading.Tasks.Task<bool>>();
                // One controller is shared by all tasks; CommandController has no fields, so the
                // concurrent calls share no state.
                CommandController cmdController = new CommandController();
                foreach (var settingKey in settingsMappings.Keys)
                {
                    // Each name group runs concurrently on its own task; the foreach variable is
                    // fresh per iteration, so every lambda sees its own settingKey.
                    masterTasks.Add(System.Threading.Tasks.Task.Run(() => { return cmdController.RunMasterProcessing(settingsMappings[settingKey]); }));
                }

                foreach (var task in masterTasks)
                {
                    // Result blocks until the task finishes; the loop does not break on failure,
                    // so every group is waited for, and the flag ends false if any group returned
                    // false.
                    var success = task.Result;
                    if (processSucceeded)
                    {
                        processSucceeded = success;
                    }
                }
                // The log is flushed before it is copied, so the copy that is attached holds
                // everything written during processing.
                LogFactory.FlushApplicationLog();
                File.Copy(logFilePath, Path.Combine(SubstUtility.executableDirectory, Path.GetFileName(logFilePath)));

                //perform email tasks
                var EmailToSend = compileSettings.Emails[runType];
                // processSucceeded only decides which emails are sent and how; on this path the
                // exit code is 0 regardless.
                foreach (var email in EmailToSend)
                {
                    EmailController.EmailSend(email, filesToDeleteByCleanup, processSucceeded);
                }

                return 0;
            }
            else
            {
                Log.Error("No settings found to run.");
                return 1;
            }
        }
        #endregion
    }

    /// <summary>
    /// The concrete type is all that separates this from SequentialCompileSetting;
    /// RunMasterProcessing groups adjacent settings by type, and a batch of this type runs its
    /// settings concurrently.
    /// </summary>
    internal class ParallelCompileSetting : IMasterCompileSetting
    {
        public IEnumerable<ICommand> CompileCommand
        {
            get;
            private set;
        }
        public IEnumerable<ICommand> PostCommand
        {
            get;
            private set;
        }
        public string Name
        {
            get;
            private set;
        }
        internal ParallelCompileSetting(IEnumerable<ICommand> Compile, IEnumerable<ICommand> Post, string name)
        {
            CompileCommand = Compile;
            PostCommand = Post;
            Name = name;
        }
    }
    /// <summary>
    /// Same shape as ParallelCompileSetting; RunBatchMasterCompile matches this exact type to run a
    /// batch of settings one after another.
    /// </summary>
    internal class SequentialCompileSetting : IMasterCompileSetting
    {
        public IEnumerable<ICommand> CompileCommand
        {
            get;
            private set;
        }
        public IEnumerable<ICommand> PostCommand
        {
            get;
            private set;
        }
        public string Name
        {
            get;
            private set;
        }
        internal SequentialCompileSetting(IEnumerable<ICommand> Compile, IEnumerable<ICommand> Post, string name)
        {
            CompileCommand = Compile;
            PostCommand = Post;
            Name = name;
        }
    }

    /// <summary>
    /// Contains settings from the master settings xml file
    /// </summary>
    internal class ToolSetting
    {
        /// <summary>
        /// Keyed by run type; each list holds that run type's compile settings in file order.
        /// </summary>
        internal IDictionary<string, List<IMasterCompileSetting>> MasterCompileSettings { get; private set; }
        /// <summary>
        /// Keyed by run type like MasterCompileSettings; ConsoleMain sends every email in the list
        /// for the chosen run type.
        /// </summary>
        internal IDictionary<string, List<EmailSetting>> Emails { get; private set; }
        internal ToolSetting(Dictionary<string, List<IMasterCompileSetting>> _masterCompile, Dictionary<string, List<EmailSetting>> _email)
        {
            MasterCompileSettings = _masterCompile;
            Emails = _email;
        }
    }

    /// <summary>
    /// Controller class for running commands
    /// </summary>
    internal class CommandController
    {
        #region Run Single Operation

        /// <summary>
        /// Handles a one-time process task
        /// </summary>
        /// <param name="CmdToRun"></param>
        /// <returns></returns>
        private bool RunCommand(ICommand CmdToRun)
        {
            // Any exception, including a failed start or a bad path, is logged and reported as
            // false rather than stopping the other commands.
            try
            {
                // Must match the path ConsoleMain builds, since the same file is deleted at
                // startup and attached to emails later.
                string outputFile = Path.Combine(SubstUtility.executableDirectory, String.Format("{0}.txt", CmdToRun.OutputName));
                var commandToRun = SubstUtility.SubstString(CmdToRun.CommandToRun, false);
                var arguments = SubstUtility.SubstString(CmdToRun.Arguments, false);

                using Process untilCompleteProcess = new Process();
                // Starts the command in its own folder; a path with no parent directory throws
                // here and lands in the catch.
                untilCompleteProcess.StartInfo.WorkingDirectory = Directory.GetParent(commandToRun).FullName;
                untilCompleteProcess.StartInfo.FileName = "cmd.exe";
                // For command C:\t\a.exe, arguments -x and OutputName A this yields /c "C:\t\a.exe
                // -x > "<exe dir>\A.txt"", so only stdout reaches the file.
                untilCompleteProcess.StartInfo.Arguments = String.Format("/c \"{0} {1} > \"{2}\"\"", commandToRun, arguments, outputFile);
                untilCompleteProcess.StartInfo.CreateNoWindow = true;
                untilCompleteProcess.StartInfo.UseShellExecute = false;

                MasterCompileToolApp.Current.AppLogs.Message(String.Format("Starting process {0} {1} > \"{2}\"", commandToRun, arguments, outputFile));

                untilCompleteProcess.Start();
                // Blocks the calling thread until cmd.exe exits; the parallel runners get
                // concurrency by calling this from separate tasks.
                untilCompleteProcess.WaitForExit();

                MasterCompileToolApp.Current.AppLogs.Message(String.Format("Finished process {0} {1} > \"{2}\"", commandToRun, arguments, outputFile));

                // Exit code 0 always counts as success; others succeed only if listed in
                // SuccessValues, for example {1} accepts 1 but a 2 returns false.
                if (untilCompleteProcess.ExitCode != 0 && !CmdToRun.SuccessValues.Contains(untilCompleteProcess.ExitCode))
                {
                    MasterCompileToolApp.Current.AppLogs.Message(String.Format("Errored process {0} {1} exited with code {2}", commandToRun, arguments, untilCompleteProcess.ExitCode));
                    return false;
                }

            }
            catch (Exception e)
            {
                MasterCompileToolApp.Current.AppLogs.Error(String.Format("Errors occured trying to run cmd {0}: {1}", CmdToRun.CommandToRun, e.Message));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Kicks off a command to run asynchronously
        /// </summary>
        /// <param name="CmdToRun"></param>
        /// <returns></returns>
        private System.Threading.Tasks.Task<bool> RunSimultaneousCommand(ICommand CmdToRun)
        {
            return System.Threading.Tasks.Task.Run(() => { return RunCommand(CmdToRun); });
        }
        #endregion

        #region Command Run Management
        /// <summary>
        /// Runs a group of commands in sequential order
        /// </summary>
        /// <param name="sequentialCommands"></param>
        /// <returns></returns>
        private bool RunSequentialCompile(IEnumerable<ICommand> sequentialCommands)
        {
            // Every command runs even after an earlier one fails; the batch fails if any of them
            // did.
            var sequentialList = new List<bool>();
            foreach (var cmd in sequentialCommands)
            {
                sequentialList.Add(RunCommand(cmd));
            }

            if (sequentialList.Contains(false))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Runs a group of commands asynchronously
        /// </summary>
        /// <param name="parallelCommands"></param>
        /// <returns></returns>
        private bool RunParallelCompile(IEnumerable<ICommand> parallelCommands)
        {
            // All commands start before any is waited on; results are gathered in start order, and
            // the batch fails if any returned false.
            var parallelTasks = new List<System.Threading.Tasks.Task<bool>>();
            var parallelSuccess = new List<bool>();
            foreach (var cmd in parallelCommands)
            {
                parallelTasks.Add(RunSimultaneousCommand(cmd));
            }

            foreach (var task in parallelTasks)
            {
                parallelSuccess.Add(task.Result);
            }

            if (parallelSuccess.Contains(false))
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        #endregion

        #region Batch Based Commands
        /// <summary>
        /// Runs a batch of commands, controlling whether they are parallel or sequential
        /// </summary>
        /// <param name="commands"></param>
        /// <returns></returns>
        private bool RunBatchCommand(IEnumerable<ICommand> commands)
        {
            // The first command decides for the whole batch, which RunCommandProcessing keeps
            // uniform; any RunType other than Sequential runs in parallel. The batch is never
            // empty when called from there.
            if (commands.First().RunType == ConstsCommandRun.Sequential)
            {
                return RunSequentialCompile(commands);
            }
            else
            {
                return RunParallelCompile(commands);
            }
        }

        /// <summary>
        /// Controls the flow of commands, handles chunking and proper process division
        /// </summary>
        /// <param name="commands"></param>
        /// <returns></returns>
        private bool RunCommandProcessing(IEnumerable<ICommand> commands)
        {
            // Splits the list into runs of consecutive commands with equal RunType and runs those
            // batches in order; S, S, P, P, S gives [S, S], then [P, P] together, then [S].
            var processSucceeded = true;

            var processBatch = new List<ICommand>();
            foreach (var cmd in commands)
            {
                if (processBatch.Count == 0)
                {
                    processBatch.Add(cmd);
                }
                else if (cmd.RunType == processBatch[0].RunType)
                {
                    processBatch.Add(cmd);
                }
                else
                {
                    // A change of RunType closes the current batch, runs it, and starts a new
                    // batch with the command that differed.
                    var success = RunBatchCommand(processBatch);
                    // Later batches still run after a failure; the flag only records that some
                    // batch failed.
                    if (processSucceeded)
                    {
                        processSucceeded = success;
                    }
                    processBatch = new List<ICommand>();
                    processBatch.Add(cmd);
                }
            }

            // Runs the last open batch, which the loop never closes; an empty command list skips
            // this and returns true.
            if (processBatch.Count > 0)
            {
                var success = RunBatchCommand(processBatch);
                if (processSucceeded)
                {
                    processSucceeded = success;
                }
            }

            return processSucceeded;
        }

        /// <summary>
        /// Runs the compile commands and then the post commands of a master setting
        /// </summary>
        /// <param name="masterCompiler"></param>
        /// <returns></returns>
        private bool RunMasterCompile(IMasterCompileSetting masterCompiler)
        {
            // Post commands run even when the compile commands failed.
            var preSucceeded = RunCommandProcessing(masterCompiler.CompileCommand);
            var postSucceeded = RunCommandProcessing(masterCompiler.PostCommand);
            // The result is true only if both phases succeeded: compile false with post true gives
            // false, and compile true with post false gives false.
            if (preSucceeded)
            {
                return postSucceeded;
            }
            else
            {
                return preSucceeded;
            }
        }

        /// <summary>
        /// Runs a batch of master setting commands sequentially
        /// </summary>
        /// <param name="commands"></param>
        /// <returns></returns>
        private bool RunSequentialMasterCompile(IEnumerable<IMasterCompileSetting> commands)
        {
            // Runs every setting in order, continuing after failures, and returns false if any
            // setting failed.
            bool masterSuccess = true;

            foreach (var cmd in commands)
            {
                var success = RunMasterCompile(cmd);
                if (masterSuccess)
                {
                    masterSuccess = success;
                }
            }

            return masterSuccess;
        }

        /// <summary>
        /// Runs a batch of master setting commands in parallel
        /// </summary>
        /// <param name="commands"></param>
        /// <returns></returns>
        private bool RunParallelMasterCompile(IEnumerable<IMasterCompileSetting> commands)
        {
            bool masterSuccess = true;

            var tasks = new List<System.Threading.Tasks.Task<bool>>();
            foreach (var cmd in commands)
            {
                // Each setting runs on its own task; RunMasterCompile is waited on for all of them
                // before the combined result is returned.
                tasks.Add(System.Threading.Tasks.Task.Run(() => { return RunMasterCompile(cmd); }));
            }

            foreach (var task in tasks)
            {
                var success = task.Result;
                if (masterSuccess)
                {
                    masterSuccess = success;
                }
            }

            return masterSuccess;
        }

        /// <summary>
        /// Determines if master setting batch should run sequentially or in parallel
        /// </summary>
        /// <param name="commands"></param>
        /// <returns></returns>
        private bool RunBatchMasterCompile(IEnumerable<IMasterCompileSetting> commands)
        {
            // Exact type comparison, so any setting type other than SequentialCompileSetting,
            // ParallelCompileSetting included, runs in parallel.
            if (commands.First().GetType() == typeof(SequentialCompileSetting))
            {
                return RunSequentialMasterCompile(commands);
            }
            else
            {
                return RunParallelMasterCompile(commands);
            }
        }
        #endregion

        #region API functions

        /// <summary>
        /// Organizes and runs given master setting batches
        /// </summary>
        /// <param name="masterSetting"></param>
        /// <returns></returns>
        internal bool RunMasterProcessing(IEnumerable<IMasterCompileSetting> masterSetting)
        {
            // Batches consecutive settings of the same concrete type, like RunCommandProcessing
            // does with RunType: Seq A, Seq B, Par C, Par D runs A then B, then C and D together.
            // Every batch runs even after a failure.
            var processSucceeded = true;

            var processBatch = new List<IMasterCompileSetting>();
            foreach (var cmd in masterSetting)
            {
                if (processBatch.Count == 0)
                {
                    processBatch.Add(cmd);
                }
                else if (cmd.GetType() == processBatch[0].GetType())
                {
                    processBatch.Add(cmd);
                }
                else
                {
                    var success = RunBatchMasterCompile(processBatch);
                    if (processSucceeded)
                    {
                        processSucceeded = success;
                    }
                    processBatch = new List<IMasterCompileSetting>();
                    processBatch.Add(cmd);
                }
            }

            if (processBatch.Count > 0)
            {
                var success = RunBatchMasterCompile(processBatch);
                if (processSucceeded)
                {
                    processSucceeded = success;
                }
            }

            return processSucceeded;
        }
        #endregion
    }

    internal static class EmailController
    {
        #region API Methods

        /// <summary>
        /// Using provided setting, fill in the mail message with the info needed, add attachments listed, then send it over SMTP
        /// </summary>
        /// <param name="emailToSend"></param>
        /// <param name="commandAttachments"></param>
        /// <param name="buildNoErrors"></param>
        internal static void EmailSend(EmailSetting emailToSend, IEnumerable<string> commandAttachments, bool buildNoErrors)
        {
            // A failed build is emailed only if EmailOnError or EmailOnAny is set.
            if (!buildNoErrors && !emailToSend.EmailOnError && !emailToSend.EmailOnAny)
            {
                MasterCompileToolApp.Current.AppLogs.Message("Build has errored and email set to do not email on error... skipping.");
                return;
            }
            else if (buildNoErrors && emailToSend.EmailOnError)
            {
                MasterCompileToolApp.Current.AppLogs.Message("Build has no errors and email set to email on error... skipping.");
                return;
            }

            try
            {
                MasterCompileToolApp.Current.AppLogs.Message("Creating email");
                using System.Net.Mail.MailMessage message = new System.Net.Mail.MailMessage();
                using System.Net.Mail.SmtpClient smtpClient = new System.Net.Mail.SmtpClient();

                smtpClient.Host = "smtp.mailhost.example";

                // Subject and body go through SubstUtility.SubstString with true, unlike command
                // paths, which use false.
                message.Subject = SubstUtility.SubstString(emailToSend.Subject, true);
                foreach (string recipient in emailToSend.Recipients)
                {
                    MasterCompileToolApp.Current.AppLogs.Message(string.Format("Adding recipient {0}", recipient));
                    message.To.Add(recipient);
                }

                foreach (string cc in emailToSend.CCs)
                {
                    MasterCompileToolApp.Current.AppLogs.Message(string.Format("Adding cc {0}", cc));
                    message.CC.Add(cc);
                }

                foreach (string bcc in emailToSend.BCCs)
                {
                    MasterCompileToolApp.Current.AppLogs.Message(string.Format("Adding bcc {0}", bcc));
                    message.Bcc.Add(bcc);
                }

                MasterCompileToolApp.Current.AppLogs.Message(string.Format("Setting sender to {0}({1})", emailToSend.senderName, emailToSend.senderEmail));
                message.From = new System.Net.Mail.MailAddress(emailToSend.senderEmail, emailToSend.senderName);

                message.Body = SubstUtility.SubstString(emailToSend.Body, true);
                // The substituted body is sent as HTML.
                message.IsBodyHtml = true;


                // Attachments are the command output files and the copied log from ConsoleMain's
                // list; files that do not exist, such as outputs of commands that never ran, are
                // logged as warnings and skipped.
                if (emailToSend.AttachAttachments)
                {
                    foreach (var attachment in commandAttachments)
                    {
                        MasterCompileToolApp.Current.AppLogs.Message(string.Format("Adding attachment {0}", attachment));
                        if (File.Exists(attachment))
                        {
                            message.Attachments.Add(new System.Net.Mail.Attachment(attachment));
                        }
                        else
                        {
                            MasterCompileToolApp.Current.AppLogs.Warning(string.Format("Cannot find attachment {0}", attachment));
                        }
                    }
                }
                smtpClient.Send(message);
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so ConsoleMain goes on to the next email in
                // its list.
                MasterCompileToolApp.Current.AppLogs.Error(String.Format("Error during email creation: {0}", e.Message));
            }
        }
        #endregion // API Methods
    }

    /// <summary>
    /// Class that helps handle file deletion
    /// </summary>
    internal static class CleanupUtility
    {
        /// <summary>
        /// Deletes all existing files passed in
        /// </summary>
        /// <param name="filesToDelete"></param>
        internal static void DeleteFiles(IEnumerable<String> filesToDelete)
        {
            // Paths that do not exist are skipped, so a first run with no earlier outputs deletes
            // nothing.
            foreach (var file in filesToDelete)
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
        }

    }
}
