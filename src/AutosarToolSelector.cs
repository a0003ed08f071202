using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Win32;


namespace AutosarToolSelector
{
    class Program
    {
        /// <summary>
        /// This function tries to start called filename 
        /// </summary>
        /// <param name="args">filename which should be opened</param>
        static void Main(string[] args)
        {
            string filename = string.Empty;
            if (args.Length > 0)
            {
                filename = args[0];
            }
            else
            {
                return;
            }
            ToolSelector toolSelector = new ToolSelector();
            toolSelector.OpenAutosarExplorer(filename);
        }
    }

    public enum AutosarVersion
    {
        ASR3,
        ASR4,
        Unknown
    }

    class ToolSelector
    {
        /// <summary>
        /// Evaluates schemalocation in arxml and gets schema version from string
        /// </summary>
        /// <param name="filename">arxml file which should be evaluated</param>
        /// <returns>Version number of AUTOSAR schema</returns>
        private AutosarVersion GetFileVersion(string filename)
        {
            if (!File.Exists(filename))
            {
                return AutosarVersion.Unknown;
            }
            XPathDocument doc;
            try
            {
                doc = new XPathDocument(filename);
            }
            catch (XmlException)
            {
                // A file that is not well-formed XML has no readable version.
                return AutosarVersion.Unknown;
            }
            var navigator = doc.CreateNavigator();
            XmlNamespaceManager namespaceManager = CreateNamespaceResolver(navigator);
            // The attribute is found by local name, so schemaLocation is read under any prefix or
            // namespace. Only the first such attribute in document order is used. No "ar" prefix
            // appears in the query, so the resolver built here is not needed for it.
            XPathNavigator node = navigator.SelectSingleNode("//@*[local-name()='schemaLocation']", namespaceManager);
            if (node == null)
            {
                return AutosarVersion.Unknown;
            }
            string schemaLocation = node.Value;
            return ReadAutosarVersion(schemaLocation);
        }

        private XmlNamespaceManager CreateNamespaceResolver(XPathNavigator docNavigator)
        {
            XPathNavigator namespaceNavigator = docNavigator.Clone();
            // Moves from the document root to the root element so that NamespaceURI gives the
            // default namespace of the file. If there is no element, the navigator stays on the
            // root and the URI is empty.
            namespaceNavigator.MoveToChild(XPathNodeType.Element);

            XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(namespaceNavigator.NameTable);
            xmlNamespaceManager.AddNamespace("ar", namespaceNavigator.NamespaceURI);
            return xmlNamespaceManager;
        }

        /// <summary>
        /// Parses string for Autosarversion and returns Versionenum
        /// </summary>
        /// <param name="schemaLocation">schemaLocaton of arxml which should be evaluated</param>
        /// <returns>Versionenum "AutosarVersion"</returns>
        private AutosarVersion ReadAutosarVersion(string schemaLocation)
        {
             // The pattern needs a single digit, then one or more '-' or '_', a digit, more
             // separators, and a digit, so "4-2-2" and "4__0_3" match as well as "4_0_3". Only the
             // first match in the string counts, so an earlier digit triple in the path decides
             // the version.
             string pattern = @"\d[-_]+\d[-_]+\d";
            // matches "4_0_3" or "4_2_2"
            Match match = Regex.Match(schemaLocation, pattern, RegexOptions.IgnoreCase);
            // The pattern cannot match fewer than five characters, so the length test never
            // rejects a successful match. A leading digit other than 3 or 4 gives Unknown.
            if ((match.Success) && (match.Value.Length >= 5))
            {
                if (match.Value.StartsWith("4"))
                {
                    return AutosarVersion.ASR4;
                }
                else if (match.Value.StartsWith("3"))
                {
                    return AutosarVersion.ASR3;
                }
            }
            return AutosarVersion.Unknown;
        }

        /// <summary>
        /// Tries to find AUTOSAREditor in Registry an open file in AUTOSAREditor with arg as filename
        /// </summary>
        /// <returns>Indication if successful</returns>
        public bool OpenAutosarExplorer(String filename)
        {
            // The suffix test ignores case, as Windows does for extensions, so ".ARXML" files are
            // opened too.
            if (filename.EndsWith(".arxml", StringComparison.OrdinalIgnoreCase))
            {
                //check for version
                AutosarVersion version = GetFileVersion(filename);
                string editorPath;
                //get AutosarExplorer path from registry, prefer 64bit if autosar 4
                if (GetAutosarExplorerPath(out editorPath, version))
                {
                    //start AutosarExplorer
                    if (ProcessOpenEditor(editorPath, filename)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries to find AUTOSAREditor in Registry
        /// </summary>
        /// <param name="path">path passed by reference</param>
        /// <returns>Indication if successful</returns>
        private bool GetAutosarExplorerPath(out string path, AutosarVersion asrVersion)
        {
            string editorPath = null;

            // Unknown and ASR3 files, and any file on a 32-bit OS, skip the 64-bit lookup and go
            // straight to the 32-bit entry.
            if (asrVersion == AutosarVersion.ASR4 && Environment.Is64BitOperatingSystem)
            {
                //prefer 64bit exe if this is a 64bit OS and autosar 4 is loaded
                ReadValidRegistryAutosarExplorerPath(RegistryView.Registry64, "Exec64\\", ref editorPath);
            }

            // The 32-bit entry is read only when the 64-bit lookup left no existing exe.
            if (String.IsNullOrEmpty(editorPath))
            {
                ReadValidRegistryAutosarExplorerPath(RegistryView.Registry32, "Exec32\\", ref editorPath);
            }

            if (String.IsNullOrEmpty(editorPath))
            {
                // Resolved through the search path when the process starts, so this method always
                // returns true.
                editorPath = "notepad";
            }
            path = editorPath;
            return true;
        }
        
        private void ReadValidRegistryAutosarExplorerPath(RegistryView registryView, string osPath ,ref string editorPath)
        {
            string exeName = "AutosarExplorer.exe";
            string keyPath = "SOFTWARE\\Vector\\AutosarExplorer";
            string valueName = "Path";

            RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);

            RegistryKey autosarKey = baseKey.OpenSubKey(keyPath);
            baseKey.Close();
            if (autosarKey != null)
            {
                object strObj = autosarKey.GetValue(valueName);
                autosarKey.Close();
                if (strObj != null)
                {
                    string tempPath = strObj.ToString();
                    // The registry value is joined to the subfolder and exe name with no separator
                    // added, so the stored path must already end in a backslash.
                    tempPath += osPath;
                    tempPath += exeName;
                    if (File.Exists(tempPath))
                    {
                        // editorPath is overwritten only when the built file exists, so a missing
                        // key, value or exe leaves the caller's value unchanged.
                        editorPath = tempPath;
                    }
                }
            }
        }

        /// <summary>
        /// Opens file for editing in provided editor
        /// </summary>
        /// <param name="editorPath">path to editor or commad for notepad</param>
        /// <param name="args">file name which should be openend</param>
        /// <returns>Indication if successful</returns>
        private bool ProcessOpenEditor(string editorPath, string args)
        {
            Process proc = new Process();

            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = editorPath;
            // Quoting keeps a file name with spaces as one argument. A name that itself contains a
            // quote is not escaped.
            info.Arguments = string.Format("\"{0}\"", args);
            proc.StartInfo = info;

            using (proc)
            {
                return proc.Start();
            }
        }
    }
}
