/*
 * Loads the settings file into a ToolSetting: each RunType child of the root contributes its
 * Sequential and Parallel children as compile settings, in file order, and its Email children as
 * EmailSetting objects, both filed under the run type's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace MasterCompileTool
{
    /// <summary>
    /// Reads the master settings xml file. Each RunType element gives its compile settings, in file
    /// order, and its emails, both keyed by the run type's name.
    /// </summary>
    internal static class MasterCompileParser
    {
        internal static ToolSetting LoadSetting(String path)
        {
            var masterCompile = new Dictionary<string, List<IMasterCompileSetting>>();
            var emails = new Dictionary<string, List<EmailSetting>>();
            foreach (var runType in XDocument.Load(path).Root.Elements("RunType"))
            {
                String name = (String)runType.Attribute("name");
                // Other child elements, Email included, are skipped here; a later RunType with the
                // same name replaces the earlier one's lists instead of adding to them.
                masterCompile[name] = runType.Elements().Where(e => e.Name == "Sequential" || e.Name == "Parallel").Select(LoadCompileSetting).ToList();
                emails[name] = runType.Elements("Email").Select(e => new EmailSetting(e)).ToList();
            }
            return new ToolSetting(masterCompile, emails);
        }

        private static IMasterCompileSetting LoadCompileSetting(XElement setting)
        {
            var compile = setting.Elements("Compile").Select(c => new Command(c)).ToList();
            var post = setting.Elements("Post").Select(c => new Command(c)).ToList();
            String name = (String)setting.Attribute("name");
            // Only Sequential and Parallel elements reach this method, so any element not named
            // Sequential is built as a parallel setting.
            if (setting.Name == "Sequential")
            {
                return new SequentialCompileSetting(compile, post, name);
            }
            return new ParallelCompileSetting(compile, post, name);
        }
    }
}
