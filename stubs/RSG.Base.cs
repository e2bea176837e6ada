// Stand-in for the RSG tools framework that MasterCompileTool is built on: the console application
// base, the command options with the current studio and branch (read from RSG.Tools.xml beside the
// executable), and the application log (console and a log file outside the executable's folder).
// Only the members the program calls.
using System;
using System.IO;
using System.Xml.Linq;
using RSG.Base.Configuration;
using RSG.Base.Logging;
using RSG.Base.Logging.Universal;
using RSG.Configuration;

namespace RSG.Configuration
{
    public interface IBranch
    {
        String Name { get; }
        String Assets { get; }
        String Build { get; }
        String Code { get; }
        String Metadata { get; }
        String RageCode { get; }
        String Script { get; }
    }

    internal class Branch : IBranch
    {
        public String Name { get; private set; }
        public String Assets { get; private set; }
        public String Build { get; private set; }
        public String Code { get; private set; }
        public String Metadata { get; private set; }
        public String RageCode { get; private set; }
        public String Script { get; private set; }

        internal Branch(XElement branch)
        {
            Name = (String)branch.Attribute("name");
            Assets = Folder(branch, "assets");
            Build = Folder(branch, "build");
            Code = Folder(branch, "code");
            Metadata = Folder(branch, "metadata");
            RageCode = Folder(branch, "rage");
            Script = Folder(branch, "script");
        }

        private static String Folder(XElement branch, String name)
        {
            return Path.GetFullPath((String)branch.Attribute(name));
        }
    }
}

namespace RSG.Base.Configuration
{
    public class Studio
    {
        public String Name { get; internal set; }
    }

    public class Config
    {
        public Studio CurrentStudio { get; internal set; }
    }
}

namespace RSG.Base.Logging.Universal
{
    public interface IUniversalLog
    {
        void Message(String message);
        void Warning(String message);
        void Error(String message);
    }

    internal class UniversalLog : IUniversalLog
    {
        private readonly StreamWriter _file;

        internal UniversalLog(String filename)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filename));
            _file = new StreamWriter(new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.ReadWrite));
        }

        public void Message(String message) { Write("Message", message); }
        public void Warning(String message) { Write("Warning", message); }
        public void Error(String message) { Write("Error", message); }

        internal void Flush()
        {
            lock (_file) { _file.Flush(); }
        }

        private void Write(String level, String message)
        {
            String line = String.Format("[{0:HH:mm:ss}] {1}: {2}", DateTime.Now, level, message);
            lock (_file)
            {
                Console.WriteLine(line);
                _file.WriteLine(line);
            }
        }
    }
}

namespace RSG.Base.Logging
{
    public static class LogFactory
    {
        private static UniversalLog _applicationLog;

        public static String ApplicationLogFilename { get; } = Path.Combine(Path.GetTempPath(),
            String.Format("rsg_logs_{0}", Environment.ProcessId), "MasterCompileTool.log");

        internal static IUniversalLog ApplicationLog
        {
            get { return _applicationLog ??= new UniversalLog(ApplicationLogFilename); }
        }

        public static void FlushApplicationLog()
        {
            _applicationLog?.Flush();
        }
    }
}

namespace RSG.Base.Command
{
    public class CommandOptions
    {
        public Config Config { get; private set; }
        public IBranch Branch { get; private set; }

        internal CommandOptions(String toolsFile)
        {
            XElement tools = XDocument.Load(toolsFile).Root;
            Config = new Config() { CurrentStudio = new Studio() { Name = (String)tools.Attribute("studio") } };
            Branch = new Branch(tools.Element("Branch"));
        }
    }

    public abstract class RsConsoleApplication
    {
        protected IUniversalLog Log { get; private set; }
        protected CommandOptions CommandOptions { get; private set; }

        protected abstract int ConsoleMain();

        public int Run()
        {
            Log = LogFactory.ApplicationLog;
            CommandOptions = new CommandOptions(Path.Combine(AppContext.BaseDirectory, "RSG.Tools.xml"));
            int exitCode = ConsoleMain();
            LogFactory.FlushApplicationLog();
            return exitCode;
        }
    }
}
