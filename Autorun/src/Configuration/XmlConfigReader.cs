using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Autorun.Configuration
{
    /// <summary>
    /// Class read settings from the xml file(s).
    /// </summary>
    class XmlConfigReader
    {
        /// <summary>
        /// Loaded once in the constructor; stays null when loading fails with anything other than a
        /// missing file, so every reader below then logs an error and returns its empty result.
        /// </summary>
        private XmlDocument xmldoc;

        /// <summary>
        /// Stays empty unless the file loaded, so an empty path means no configuration was read.
        /// </summary>
        private string xmlFile = "";
        /// <summary>
        /// Constructor
        /// </summary>
        public XmlConfigReader()
        {
            Tool.Logging.Log.WriteInfo("XmlConfigReader initialization start.");

            try
            {
                // The settings file shares the executable's base name, so renaming the program
                // also changes which XML file is expected.
                string appName = Path.GetFileNameWithoutExtension(
                    Assembly.GetExecutingAssembly().Location);

                // Looked up beside the executable itself, not in the current working directory.
                string xmlName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                   string.Format("{0}.xml", appName));
                Tool.Logging.Log.WriteInfo("Config file name: '{0}'", xmlName);

                xmldoc = new XmlDocument();
                xmldoc.Load(xmlName);

                xmlFile = xmlName;
            }
            catch (Exception ex)
            {
                // Only a missing file is rethrown; malformed XML or access errors are logged and
                // the reader continues with no document.
                Tool.Logging.Log.WriteError(ex);
                //Rethrow exception to inform application that it cannot continue.
                if (ex.GetType() == typeof(FileNotFoundException))
                    throw ex;
            }
            Tool.Logging.Log.WriteInfo("XmlConfigReader initialization end");
        }

        /// <summary>
        /// Property for getting path to the xml configuration file.
        /// </summary>
        public string XmlFile
        {
            get { return xmlFile; }
        }

        /// <summary>
        /// Returns a bool value if configuration file contains "true" (all case is ignored)
        /// </summary>
        /// <param name="node">node of xml file</param>
        /// <param name="value">value of chose node</param>
        /// <returns>Requested value (true or false).</returns>
        public bool GetBoolData(string node, string value)
        {
            // Anything other than "true" in any letter case, including a missing attribute, reads
            // as false.
            return GetTextData(node, value).ToLower() == "true" ? true : false;
        }

        /// <summary>
        /// Returns a bool value if configuration file contains "true" (all case is ignored)
        /// </summary>
        /// <param name="node">node of xml file</param>
        /// <param name="value">value of chose node</param>
        /// <returns>Requested value (true or false).</returns>
        public bool GetBoolData(ref XmlNode node, string value)
        {
            return GetTextData(ref node, value).ToLower() == "true" ? true : false;
        }

        /// <summary>
        /// Returns value of requested tag (Overload method 1).
        /// </summary>
        /// <param name="node">Full path to the child node (delimit by /)</param>
        /// <param name="value">Requested value of value attribute</param>
        /// <returns>Requested value.</returns>
        public string GetTextData(string node, string value)
        {
            Tool.Logging.Log.WriteInfo("XmlConfigReader.GetTextData (1) start.");

            string rtrn = "";
            try
            {
                Tool.Logging.Log.WriteInfo("node='{0}' value='{1}'", node, value);
                // A missing node or attribute throws here and is turned into an empty string, so
                // callers cannot tell a missing value from an empty one.
                rtrn = xmldoc.DocumentElement.SelectSingleNode(node).Attributes[value].Value;
            }
            catch (Exception ex)
            {
                Tool.Logging.Log.WriteError(ex.Message);
                rtrn = "";
            }
            Tool.Logging.Log.WriteInfo("XmlConfigReader.GetTextData end: '{0}'.", rtrn);
            return rtrn;
        }

        /// <summary>
        /// Returns a vlue of requested tag (Overload method 2).
        /// </summary>
        /// <param name="node">A reference to a node.</param>
        /// <param name="value">Requested value of value attribute</param>
        /// <returns>Requested value.</returns>
        public string GetTextData(ref XmlNode node, string value)
        {
            Autorun.Tool.Logging.Log.WriteInfo("XmlConfigReader.GetTextData (2) start.");
            string rtrn = "";
            try
            {
                Autorun.Tool.Logging.Log.WriteInfo("node='{0}' value='{1}'", node.Name, value);
                // Same empty-string fallback as the path overload when the attribute is absent.
                rtrn = node.Attributes[value].Value;
            }
            catch (Exception ex)
            {
                Autorun.Tool.Logging.Log.WriteError(ex.Message);
                rtrn = "";
            }
            Autorun.Tool.Logging.Log.WriteInfo("XmlConfigReader.GetTextData end: '{0}'.", rtrn);
            return rtrn;
        }

        /// <summary>
        /// Method gets value of the chosen component with use of pair 
        /// (conditionValue, conditionData) as condition.
        /// </summary>
        /// <param name="parentNode">A node that contains required components.</param>
        /// <param name="value">The attribute value that must be read.</param>
        /// <param name="conditionValue">The value that is read in condition.</param>
        /// <param name="conditionData">A condition that we check.</param>
        /// <returns>Requested value.</returns>
        public string GetTextDataCondition(string parentNode, string value, string conditionValue, string conditionData)
        {
            Autorun.Tool.Logging.Log.WriteInfo("XmlConfigReader.GetTextDataCondition start.");
            try
            {
                XmlNode node = xmldoc.DocumentElement;
                // Only the first child whose condition attribute matches is used; later matches
                // are ignored.
                foreach (XmlNode cNode in node.SelectSingleNode(parentNode).ChildNodes)
                {
                    // Comparison is case-sensitive; a comment or a child lacking the condition
                    // attribute is passed over.
                    if (cNode.Attributes?[conditionValue]?.Value == conditionData)
                    {
                        Autorun.Tool.Logging.Log.WriteInfo("XmlConfigReader.GetTextDataCondition return='{0}'.", cNode.Attributes[value].Value);
                        return cNode.Attributes[value].Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Tool.Logging.Log.WriteError(ex.Message);
            }
            Autorun.Tool.Logging.Log.WriteInfo("XmlConfigReader.GetTextDataCondition end.");
            return "";
        }

        /// <summary>
        /// Method reads a pair of attribute values from every child node.
        /// </summary>
        /// <param name="parentNode">String representation of parent node.</param>
        /// <param name="value1">Value of required value.</param>
        /// <param name="value2">Value of required value</param>
        /// <returns>A list of value pairs.</returns>
        public List<string[]> GetSubNodesData(string parentNode, string value1, string value2)
        {
            Autorun.Tool.Logging.Log.WriteInfo("XmlConfigReader.GetSubNodesData start.");
            List<string[]> list = new List<string[]>();

            try
            {
                Autorun.Tool.Logging.Log.WriteInfo("The required attribures are '{0}' and '{1}'", value1, value2);
                XmlNode node = xmldoc.DocumentElement;
                // A comment or a child missing either attribute is passed over.
                foreach (XmlNode cNode in node.SelectSingleNode(parentNode).ChildNodes)
                {
                    if (cNode.Attributes?[value1] == null || cNode.Attributes[value2] == null)
                        continue;
                    String[] data = new string[2];
                    data[0] = cNode.Attributes[value1].Value;
                    data[1] = cNode.Attributes[value2].Value;
                    list.Add(data);
                    Autorun.Tool.Logging.Log.WriteInfo("XmlConfigReader.GetSubNodesData added '{0}', '{1}'.", data[0], data[1]);
                }
            }
            catch (Exception ex)
            {
                Tool.Logging.Log.WriteError(ex.Message);
            }
            Autorun.Tool.Logging.Log.WriteInfo("XmlConfigReader.GetSubNodesData end.");
            return list;
        }

        /// <summary>
        /// Method checks values in attributes
        /// </summary>
        /// <param name="parentNode">String representation of parent node.</param>
        /// <param name="value1">Value of attribute.</param>
        /// <param name="data1">Checked data</param>
        /// <param name="value2">Value of attribute</param>
        /// <param name="data2">Checked data</param>
        /// <returns>True if value exist.</returns>
        public bool CheckSubNotesData(string parentNode, string value1, string data1, string value2, string data2)
        {
            Autorun.Tool.Logging.Log.WriteInfo("XmlConfigReader.CheckSubNotesData start.");
            bool rtrn = false;
            try
            {
                Autorun.Tool.Logging.Log.WriteInfo("We check this:");
                Autorun.Tool.Logging.Log.WriteInfo("  Is '{0}'=='{1}'", value1, data1);
                Autorun.Tool.Logging.Log.WriteInfo("  Is '{0}'=='{1}'", value2, data2);
                XmlNode node = xmldoc.DocumentElement;
                // Keeps scanning after a match; the result is true if any child matches both
                // attributes, ignoring case.
                foreach (XmlNode cNode in node.SelectSingleNode(parentNode).ChildNodes)
                {
                    // A comment or a child without either attribute does not match.
                    if ((cNode.Attributes?[value1]?.Value.ToLower() == data1.ToLower()) && (cNode.Attributes?[value2]?.Value.ToLower() == data2.ToLower()))
                    {
                        rtrn = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Tool.Logging.Log.WriteError(ex.Message);
                rtrn = false;
            }
            Autorun.Tool.Logging.Log.WriteInfo("XmlConfigReader.CheckSubNotesData end. Result='{0}'", rtrn);
            return rtrn;
        }

        /// <summary>
        /// Method reads settings of components from configuration file.
        /// </summary>
        public Components FillComponents()
        {
            Autorun.Tool.Logging.Log.WriteInfo("XmlConfigReader.FillComponents start.");
            Components list = new Components();
            List<Component> prereqList = new List<Component>();
            List<Component> mainList = new List<Component>();
            List<Component> hotfixList = new List<Component>();
            try
            {
                // An absolute XPath, so the root element must be named Configuration for any
                // component to load.
                XmlNode rootXmlNode = xmldoc.DocumentElement.SelectSingleNode("/Configuration/Components");
                // Child order in the file is kept within each of the three groups.
                for (int j = 0; j != rootXmlNode.ChildNodes.Count; j++)
                {
                    XmlNode childNode = rootXmlNode.ChildNodes[j];

                    //All results will be added to the new Component
                    Component loadedComponent = new Component();

                    //Start to read Component
                    switch (GetTextData(ref childNode, "Type").ToLower())
                    {
                        case "prerequisite":
                            loadedComponent.Type = Component.Types.Prereq;
                            break;
                        case "main":
                            loadedComponent.Type = Component.Types.Main;
                            break;
                        case "hotfix":
                            loadedComponent.Type = Component.Types.Hotfix;
                            break;
                        default:
                            // Children with an unknown or missing Type, comments included, are
                            // skipped before any other attribute is read.
                            continue;
                    }

                    loadedComponent.Source = GetTextData(ref childNode, "Source");

                    switch (GetTextData(ref childNode, "WaitForExit").ToLower())
                    {
                        case "no":
                            loadedComponent.WaitForExit = Component.WaitForExitModes.No;
                            break;
                        case "yescheckexitcode":
                            loadedComponent.WaitForExit = Component.WaitForExitModes.YesCheckExitCode;
                            break;
                        case "yesignoreexitcode":
                        // A missing or unrecognised WaitForExit value means wait but ignore the
                        // exit code.
                        default:
                            loadedComponent.WaitForExit = Component.WaitForExitModes.YesIgnoreExitCode;
                            break;
                    }

                    loadedComponent.ForceRunAsAdmin = GetBoolData(ref childNode, "ForceRunAsAdmin");
                    loadedComponent.ShowProgressWindow = GetBoolData(ref childNode, "ShowProgressWindow");
                    loadedComponent.CustomKitExtension = GetBoolData(ref childNode, "CKExtension");

                    loadedComponent.DisplayName = GetTextData(ref childNode, "DisplayName");
                    loadedComponent.Description = GetTextData(ref childNode, "Description");

                    loadedComponent.CommandLine = GetTextData(ref childNode, "CommandLine");
                    loadedComponent.CommandLineSilent = GetTextData(ref childNode, "CommandLineSilent");

                    loadedComponent.MinSystemSupport = GetTextData(ref childNode, "MinSystemSupport");
                    switch (GetTextData(ref childNode, "SystemArchitecture").ToLower())
                    {
                        case "x86": loadedComponent.SystemArchitecture = Component.Architecture.X86; break;
                        case "x64": loadedComponent.SystemArchitecture = Component.Architecture.X64; break;
                        case "arm64": loadedComponent.SystemArchitecture = Component.Architecture.ARM64; break;
                        default: loadedComponent.SystemArchitecture = Component.Architecture.UNDEFINED; break;
                    }

                    // Each registry check is one attribute split into positions: key, value name,
                    // comparison logic, expected value.
                    Tool.XmlDataLine dt = new Tool.XmlDataLine(GetTextData(ref childNode, "ExistsRegx86"));
                    loadedComponent.ExistsRegKeyx86 = dt.GetInfo(0);
                    loadedComponent.ExistsRegNamex86 = dt.GetInfo(1);
                    loadedComponent.ExistsRegCompareLogicx86 = dt.GetInfo(2);
                    loadedComponent.ExistsRegValuex86 = dt.GetInfo(3);

                    dt = new Tool.XmlDataLine(GetTextData(ref childNode, "ExistsRegx64"));
                    loadedComponent.ExistsRegKeyx64 = dt.GetInfo(0);
                    loadedComponent.ExistsRegNamex64 = dt.GetInfo(1);
                    loadedComponent.ExistsRegCompareLogicx64 = dt.GetInfo(2);
                    loadedComponent.ExistsRegValuex64 = dt.GetInfo(3);

                    // Positions here are registry path, value name and application to launch.
                    dt = new Tool.XmlDataLine(GetTextData(ref childNode, "LaunchAtTheEndReg"));
                    loadedComponent.LaunchAtTheEndRegPath = dt.GetInfo(0);
                    loadedComponent.LaunchAtTheEndRegValue = dt.GetInfo(1);
                    loadedComponent.LaunchAtTheEndRegApp = dt.GetInfo(2);

                    //Add Component to a corresponding list
                    switch (loadedComponent.Type)
                    {
                        case Component.Types.Prereq:
                            prereqList.Add(loadedComponent);
                            Autorun.Tool.Logging.Log.WriteInfo("Prerequisite was found. '{0}'", loadedComponent.ToLog());
                            break;
                        case Component.Types.Main:
                            mainList.Add(loadedComponent);
                            Autorun.Tool.Logging.Log.WriteInfo("Main component was found. '{0}'", loadedComponent.ToLog());
                            break;
                        case Component.Types.Hotfix:
                            hotfixList.Add(loadedComponent);
                            Autorun.Tool.Logging.Log.WriteInfo("Hotfix was found. '{0}'", loadedComponent.ToLog());
                            break;
                        // Not reachable, since unknown types were already skipped above.
                        default:
                            Autorun.Tool.Logging.Log.WriteInfo("Unknown component was found. It was skipped.");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // An error while reading still returns the components gathered so far.
                Tool.Logging.Log.WriteError(ex.Message);
            }

            //Pass all lists to the result structure.
            list.AddRange(prereqList);//add all prerequisites.
            // Order matters: prerequisites come first, then main components, then hotfixes,
            // whatever order the file uses.
            list.AddRange(mainList);//add all components.
            list.AddRange(hotfixList);//add all hotfixes.
            Autorun.Tool.Logging.Log.WriteInfo("XmlConfigReader.FillComponents end.");
            return list;
        }
    }
}
