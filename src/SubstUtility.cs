/*
 * Builds a table of macro tokens and replaces them in strings, using static state shared by the
 * whole process. SetUpBranch must run before SubstString, because SubstString iterates
 * SubstMapping, which stays null until setup. The version value is resolved once, during setup.
 * SetVersion tries these sources in order: a game_version.txt anywhere under the working
 * directory, then the working directory's own name, then common/data/version.txt under the branch
 * build folder, and finally a fixed default. ExtractVersionFromFile reads a version line that
 * follows a [version_number] marker.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;

namespace MasterCompileTool
{
    internal static class SubstUtility
    {
        /// <summary>
        /// All keys are lowercase so that they match the lowercased input produced by SubstString
        /// by default.
        /// </summary>
        private static Dictionary<String, String> SubstMapping;

        internal static RSG.Configuration.IBranch Branch { get; private set; }

        internal static String executableDirectory { get; private set; }

        /// <summary>
        /// Stores the branch and builds the macro mapping from its paths.
        /// </summary>
        /// <param name="_branch"></param>
        internal static void SetUpBranch(RSG.Configuration.IBranch _branch)
        {
            Branch = _branch;
            // This is the folder holding the running assembly, not the current working directory
            // captured on the next line.
            executableDirectory = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName;
            String CurrentWorkingDirectory = Directory.GetCurrentDirectory();

            // Calling SetUpBranch again replaces the whole table and repeats the version search,
            // including the recursive file scan.
            SubstMapping = new Dictionary<String, String>()
            {
                {"$(assets)", Branch.Assets },
                {"$(branch)", Branch.Name},
                {"$(build)", Branch.Build },
                {"$(cwd)", CurrentWorkingDirectory},
                {"$(metadata)", Branch.Metadata },
                {"$(rage)", Branch.RageCode },
                {"$(script)", Branch.Script },
                {"$(src)", Branch.Code },
                {"$(studio)", MasterCompileToolApp.Current.Studio },
                {"$(version)", SetVersion(CurrentWorkingDirectory) }
            };
        }

        /// <summary>
        /// Takes any Macros in a string and replaces them with the respective mapped value
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        internal static String SubstString(String input, Boolean caseSensitive = false)
        {
            // By default the entire input is lowercased, not only the macros. For example,
            // "$(SRC)\Game" becomes "$(src)\game", and then Branch.Code followed by "\game". With
            // caseSensitive set, "$(SRC)" is left untouched.
            String OutString = (caseSensitive ? input : input.ToLower());

            foreach (String match in SubstMapping.Keys)
            {
                // Values are inserted after lowercasing, so they keep their own casing.
                OutString = OutString.Replace(match, SubstMapping[match]);
            }
            return OutString;
        }

        /// <summary>
        /// Determines version number that is passed to substitution functions.
        /// </summary>
        /// <returns></returns>
        private static String SetVersion(String cwd)
        {
            String returnVersion = "";
            String currentDirectoryName = new DirectoryInfo(cwd).Name;
            Regex Version = new Regex(@"[0-9]+\.[0-9]+", RegexOptions.IgnoreCase);
            String potentialVersionFilename = "game_version.txt";

            MasterCompileToolApp.Current.AppLogs.Message(String.Format("Checking for {0} in subdirectories of {1}", potentialVersionFilename, cwd));
            // Searches every subdirectory and takes the first hit in enumeration order.
            String pathToGameVersion = Directory.GetFiles(cwd, potentialVersionFilename, SearchOption.AllDirectories).FirstOrDefault();

            if (pathToGameVersion == null)
            {
                MasterCompileToolApp.Current.AppLogs.Message(String.Format("No {0} found in {1} or its subdirectories.", potentialVersionFilename, cwd));
            }
            else
            {
                MasterCompileToolApp.Current.AppLogs.Message(String.Format("{0} located {1}", potentialVersionFilename, pathToGameVersion));
                returnVersion = ExtractVersionFromFile(pathToGameVersion);
            }

            // An empty string means the previous source gave nothing, so the next source is tried.
            if (returnVersion == "")
            {
                MasterCompileToolApp.Current.AppLogs.Message("Version not set. Attempting to set from parent directory.");
                // The pattern can match anywhere in the name, and the whole lowercased name
                // becomes the version. For example, "Dev_1.2" gives "dev_1.2".
                if (Version.Match(currentDirectoryName).Success)
                {
                    MasterCompileToolApp.Current.AppLogs.Message(String.Format("Version being set from directory {0}.", currentDirectoryName));
                    returnVersion = currentDirectoryName.ToLower();
                }
                else
                {
                    MasterCompileToolApp.Current.AppLogs.Message(String.Format("Could not determine version from parent folder {0}", currentDirectoryName));
                }
            }

            /*If we haven't succesfully gotten a version based on the cwd title, let's fallback on the version.txt in the build folder, which should always contain
             the lastest version*/
            if (returnVersion == "")
            {
                MasterCompileToolApp.Current.AppLogs.Message("Version not set. Attempting to set from version.txt from harddrive.");
                // Unlike the first lookup, this is a fixed path under the build folder, not a
                // recursive search.
                String potentialVersionLocation = String.Format("{0}/common/data/version.txt", Branch.Build);

                if (File.Exists(potentialVersionLocation))
                {
                    MasterCompileToolApp.Current.AppLogs.Message(String.Format("Found version.txt located {0}", potentialVersionLocation));
                    returnVersion = ExtractVersionFromFile(potentialVersionLocation);
                }
                else
                {
                    MasterCompileToolApp.Current.AppLogs.Error("Could not find version txt file.");
                }
            }

            // Reached when no version.txt was found or none of the files held a usable version line.
            if (returnVersion == "")
            {
                MasterCompileToolApp.Current.AppLogs.Message("Version not set. Setting to a default string VERSIONNOTFOUND");
                returnVersion = "VERSIONNOTFOUND";
            }
            return returnVersion;
        }

        /// <summary>
        /// Extracts game version by going over a file and finding a specific string, then indexing a match. Returns the matched version.
        /// </summary>
        /// <param name="FileToParse"></param>
        /// <returns></returns>
        private static String ExtractVersionFromFile(String FileToParse)
        {
            // Accepts either a dotted pair such as "1.25" or digits followed by a hyphen such as
            // "123-".
            Regex Version = new Regex(@"([0-9]+\.[0-9]+|[0-9]+-)", RegexOptions.IgnoreCase);
            MasterCompileToolApp.Current.AppLogs.Message(String.Format("Getting contents of file {0}", FileToParse));
            String[] VersionTxtFile = File.ReadAllLines(FileToParse);
            String IntendedMatch = "";
            // -1 means the marker has not been seen yet, and 0 means the code is now scanning for
            // the version line after it. Only the first marker line counts.
            int matchState = -1;

            foreach (String line in VersionTxtFile)
            {
                if (matchState == -1 && line.ToLower().Contains("[version_number]"))
                {
                    MasterCompileToolApp.Current.AppLogs.Message("Located version number flag line");
                    matchState = 0;
                }
                else if (matchState == 0)
                {
                    // After the marker, lines that fail the pattern or start with "#" are skipped,
                    // and the search continues until a line qualifies.
                    if (Version.Match(line).Success && !line.Trim().StartsWith("#"))
                    {
                        MasterCompileToolApp.Current.AppLogs.Message(String.Format("Located potential version number line. Setting version to {0}", line));
                        // Keeps the text before the first hyphen. "123-dev" gives "123", while
                        // "1.25" is kept whole, including any leading whitespace.
                        IntendedMatch = line.Split('-').First();
                        matchState = 1;
                        break;
                    }
                }
            }

            // The result is empty if the marker or a qualifying line is absent, and SetVersion
            // treats that as not found.
            return IntendedMatch;
        }
    }
}
