using System;
using RSG.Configuration;
using System.Windows.Input;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace MasterCompileTool
{
    /// <summary>
    /// Encapsulates a command to execute at some future point. With different types of compilers, the outcome of this command can be a variety of things.
    /// Can be a success code output by the process, or an output file.
    /// </summary>
    internal interface ICommand
    {
        String CommandToRun { get; }

        String Arguments { get; }

        /// <summary>
        /// Name of output file.
        /// </summary>
        String OutputName { get; }
        
        /// <summary>
        /// Process exit codes that count as success for this command.
        /// </summary>
        IEnumerable<Int32> SuccessValues { get; }
        
        RunTypeEnum RunType { get; }

        
    }

    /// <summary>
    /// A command read from a Compile or Post element of the settings file.
    /// </summary>
    internal class Command : ICommand
    {
        public String CommandToRun { get; private set; }
        public String Arguments { get; private set; }
        public String OutputName { get; private set; }
        public IEnumerable<Int32> SuccessValues { get; private set; }
        public RunTypeEnum RunType { get; private set; }

        internal Command(XElement command)
        {
            CommandToRun = (String)command.Attribute("command");
            Arguments = (String)command.Attribute("arguments") ?? "";
            OutputName = (String)command.Attribute("output");
            SuccessValues = ((String)command.Attribute("successValues") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Int32.Parse).ToList();
            RunType = Enum.Parse<RunTypeEnum>((String)command.Attribute("runType") ?? "Sequential");
        }
    }

    /// <summary>
    /// Decides whether a command blocks the main thread or runs on its own thread alongside other
    /// simultaneous commands.
    /// </summary>
    internal enum RunTypeEnum
    {
        //Run this command on the main thread.
        Sequential,
        //Anything that is simultaneously will be run on a seperate thread.
        Simultaneous
    }
}
