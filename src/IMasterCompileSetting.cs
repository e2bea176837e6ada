using System;
using System.Collections.Generic;

namespace MasterCompileTool
{
    /// <summary>
    /// Interface which encapsulates properties and methods necessary to setup the UI for each specific config file setting.
    /// </summary>
    interface IMasterCompileSetting
    {
        /// <summary>
        /// Collection of ICommands that will get run on compiling.
        /// </summary>
        IEnumerable<ICommand> CompileCommand { get; }

        /// <summary>
        /// Commands that can be run after task is completed.
        /// </summary>
        IEnumerable<ICommand> PostCommand { get; }

        /// <summary>
        /// The name of the object as specified in the config file.
        /// </summary>
        String Name { get; }
    }
}
