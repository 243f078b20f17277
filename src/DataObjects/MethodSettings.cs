/*
 * Reads INI-style settings files into memory once per file name and answers lookups from that
 * cache. GetSection loads a file on first use and returns the lines of one section.
 * GetPageDefinitions turns a page section into new definitions through ParseDefinition.
 * FindDefinition builds, on its first call, one name index over every page section of the shipped
 * file. Both caches last as long as the process and are guarded by a lock on m_Files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Brimerel.TriPlusII.Utilities;

namespace Brimerel.TriPlusII.DataObjects
{
    /// <summary>
    /// The settings file shipped in the Data folder (TriPlusII.ini). A "Page_ID" section defines
    /// the values of a page, one line each: Name=Caption;Default;Minimum;Maximum;Unit;Choice|Choice.
    /// An "Offline_Command_..." section maps the parameters of an offline command to values.
    /// </summary>
    public static class MethodSettings
    {
        public const string PageSectionPrefix = "Page_";
        /// <summary>
        /// Name index over all page sections of the shipped file, built lazily by FindDefinition;
        /// it stays null until that first call.
        /// </summary>
        private static Dictionary<string, TriPlusIIParameterDefinition> m_AllDefinitions;
        /// <summary>
        /// Parsed files keyed by the file name as given, then by section name; a file is read at
        /// most once, even when it was missing.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, List<KeyValuePair<string, string>>>> m_Files = new Dictionary<string, Dictionary<string, List<KeyValuePair<string, string>>>>();

        public static string DefaultFileName
        {
            get { return Path.Combine(Path.Combine(GenericUtilities.StartupPath, "Data"), "TriPlusII.ini"); }
        }

        /// <summary>
        /// The lines of a section in file order, or none when the file or section is missing.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetSection(string section, string fileName)
        {
            fileName = fileName ?? DefaultFileName;
            Dictionary<string, List<KeyValuePair<string, string>>> sections;
            // Reading inside the lock keeps two threads from parsing the same file at the same
            // time.
            lock (m_Files)
            {
                if (!m_Files.TryGetValue(fileName, out sections))
                {
                    sections = Read(fileName);
                    m_Files[fileName] = sections;
                }
            }
            List<KeyValuePair<string, string>> lines;
            // An unknown section yields a new empty list, so callers can iterate without a null
            // check.
            return sections.TryGetValue(section, out lines) ? lines : new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// New definitions of the values of a page.
        /// </summary>
        public static List<TriPlusIIParameterDefinition> GetPageDefinitions(string pageID)
        {
            List<TriPlusIIParameterDefinition> definitions = new List<TriPlusIIParameterDefinition>();
            foreach (KeyValuePair<string, string> line in GetSection(PageSectionPrefix + pageID, null))
            {
                definitions.Add(ParseDefinition(line.Key, line.Value));
            }
            return definitions;
        }

        /// <summary>
        /// A definition from its fields: Caption;Default;Minimum;Maximum;Unit;Choice|Choice.
        /// </summary>
        public static TriPlusIIParameterDefinition ParseDefinition(string name, string text)
        {
            // The appended separators give at least six fields, so a short line such as "Speed;5"
            // leaves fields[2] through fields[5] as empty strings and no choices.
            string[] fields = (text + ";;;;;").Split(';');
            TriPlusIIParameterDefinition definition = new TriPlusIIParameterDefinition();
            definition.Name = name;
            definition.Caption = fields[0];
            definition.DefaultValue = fields[1];
            // Value starts at the default until a method's own value is put in.
            definition.Value = fields[1];
            definition.Minimum = ParseBound(fields[2]);
            definition.Maximum = ParseBound(fields[3]);
            definition.Unit = fields[4];
            // "A|B" gives two choices; an empty field gives none, and a page then shows a text box
            // instead of a drop-down list.
            definition.Choices = fields[5].Length > 0 ? fields[5].Split('|') : new string[0];
            return definition;
        }

        /// <summary>
        /// The definition of a value on any page of the shipped settings, or null.
        /// </summary>
        public static TriPlusIIParameterDefinition FindDefinition(string name)
        {
            lock (m_Files)
            {
                if (m_AllDefinitions == null)
                {
                    m_AllDefinitions = new Dictionary<string, TriPlusIIParameterDefinition>();
                    // An empty section name only forces the shipped file into m_Files, so the next
                    // line finds its key; the same thread may re-enter the lock it already holds.
                    GetSection("", null);
                    foreach (string section in m_Files[DefaultFileName].Keys)
                    {
                        if (section.StartsWith(PageSectionPrefix, StringComparison.Ordinal))
                        {
                            foreach (TriPlusIIParameterDefinition definition in GetPageDefinitions(section.Substring(PageSectionPrefix.Length)))
                            {
                                // When a name appears on several pages, the definition met last
                                // replaces the earlier one.
                                m_AllDefinitions[definition.Name] = definition;
                            }
                        }
                    }
                }
                TriPlusIIParameterDefinition found;
                // Unknown names give null.
                return m_AllDefinitions.TryGetValue(name, out found) ? found : null;
            }
        }

        private static double ParseBound(string text)
        {
            double value;
            // Invariant culture reads "0.5" the same way on every locale; an empty or non-numeric
            // field becomes NaN.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : double.NaN;
        }

        private static Dictionary<string, List<KeyValuePair<string, string>>> Read(string fileName)
        {
            Dictionary<string, List<KeyValuePair<string, string>>> sections = new Dictionary<string, List<KeyValuePair<string, string>>>();
            if (!File.Exists(fileName))
            {
                // GetSection still caches this empty result, so a file added later is not seen
                // while this process runs.
                LogUtility.LogMessage("MethodSettings - missing settings file " + fileName);
                return sections;
            }
            List<KeyValuePair<string, string>> current = null;
            foreach (string rawLine in File.ReadAllLines(fileName))
            {
                string line = rawLine.Trim();
                // Lines starting with ';' are comments.
                if (line.Length == 0 || line.StartsWith(";"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = new List<KeyValuePair<string, string>>();
                    // A repeated section header replaces the lines of the earlier section with
                    // that name.
                    sections[line.Substring(1, line.Length - 2)] = current;
                }
                else if (current != null && line.IndexOf('=') > 0)
                {
                    // Lines before the first header, or with no '=' or with '=' first, are
                    // skipped; the value keeps any later '=' signs, and repeated keys all stay, in
                    // file order.
                    int split = line.IndexOf('=');
                    current.Add(new KeyValuePair<string, string>(line.Substring(0, split).Trim(), line.Substring(split + 1).Trim()));
                }
            }
            return sections;
        }
    }
}
