/*
 * Reads an INI file into a dictionary keyed by section and key, lets callers query and edit it in
 * memory, and writes it back as a whole. The constructor loads the file. SetValue, DeleteKey and
 * DeleteAllsection mark ChangesPending and then call CheckAutoSaveRequired, which saves only once
 * auto-save has been enabled. SaveIni regenerates the file from the dictionary, so comments, blank
 * lines and the original spacing are not kept, and ReloadIni throws away unsaved edits by reading
 * the file again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace IniFileParser
{
    public class IniParser
    {

        private readonly Dictionary<SectionKeyPair, string> keyPairs;

        /// <summary>
        /// As a struct with only string fields it gets value equality, so two pairs with the same
        /// section and key text hit the same entry; matching is case-sensitive.
        /// </summary>
        private struct SectionKeyPair
        {
            public readonly string Section;
            public readonly string SectionKey;

            public SectionKeyPair(string section, string sectionKey)
            {
                Section = section;
                SectionKey = sectionKey;
            }
        }


        public bool IniAutoSaveEnabled { get; private set; }
        public string IniFilePath { get; }
        public bool ChangesPending { get; private set; }

        public IniParser(string iniFilePath)
        {
            if (!File.Exists(iniFilePath))
            {
                throw new FileNotFoundException("iniFilePath");
            }

            keyPairs = new Dictionary<SectionKeyPair, string>();
            this.IniFilePath = iniFilePath;
            // Loading can throw IniFileEmptyException, IniEnumerationFailedException, or an
            // ArgumentException from Dictionary.Add when a key repeats within one section.
            this.EnumerateSectionKeyPairs();
        }

       

        public string GetValue(string section, string sectionKey)
        {
            SectionKeyPair pair = new SectionKeyPair(section, sectionKey);
            string value;
            if (keyPairs.TryGetValue(pair, out value))
            {
                return value;
            }
            // null marks a missing key, as distinct from a stored empty value.
            return null;
        }

        public void SetValue(string section, string sectionKey, string keyValue)
        {
            SectionKeyPair pair = new SectionKeyPair(section, sectionKey);

            if (keyPairs.ContainsKey(pair))
            {
                // Values are trimmed, and a null keyValue throws before anything changes.
                keyPairs[pair] = keyValue.Trim();
            }
            else
            {
                keyPairs.Add(pair, keyValue.Trim());
            }

            // This flag is set even when the new value equals the old one.
            ChangesPending = true;

            this.CheckAutoSaveRequired();
        }

 
        public Dictionary<string, string> GetSectionKeysAndValues(string section)
        {
            Dictionary<string, string> dictionary = new System.Collections.Generic.Dictionary<string, string>();

            foreach (SectionKeyPair pair in keyPairs.Keys)
            {
                if (pair.Section.Equals(section))
                {
                    string key = GetValue(section, pair.SectionKey);
                    dictionary.Add(pair.SectionKey, key);
                }
            }

            return dictionary;
        }


        public bool DeleteKey(string section, string sectionKey)
        {
            bool deleted = false;
            SectionKeyPair pair = new SectionKeyPair(section, sectionKey);

            if (keyPairs.ContainsKey(pair))
            {
                keyPairs.Remove(pair);
                // Only an actual removal marks a pending change.
                ChangesPending = true;
                deleted = true;
            }

            CheckAutoSaveRequired();

            return deleted;
        }

        public bool DeleteAllsection(string section)
        {
            bool deleted = false;

            // ToArray takes a snapshot because removing from a dictionary while enumerating its
            // Keys throws InvalidOperationException.
            foreach (SectionKeyPair pair in keyPairs.Keys.ToArray())
            {
                if (pair.Section == section)
                {
                    keyPairs.Remove(pair);
                    ChangesPending = true;
                    deleted = true;
                }
            }

            CheckAutoSaveRequired();

            return deleted;
        }

        public void SaveIni()
        {

            // Sections are written in the order their first key comes up in the dictionary's key
            // enumeration. Keys outside any section have section "" and come out under a "[]"
            // header, which loading reads back as section "" again.
            List<string> sectionList = new List<string>();
            foreach (SectionKeyPair pair in keyPairs.Keys)
            {
                if (!sectionList.Contains(pair.Section))
                    sectionList.Add(pair.Section);
            }

            StringBuilder output = new StringBuilder();
            foreach (string section in sectionList)
            {
                output.AppendLine("[" + section + "]");
                foreach (SectionKeyPair pair in keyPairs.Keys)
                {
                    if (pair.Section.Equals(section))
                        output.AppendLine(pair.SectionKey + "=" + keyPairs[pair]);
                }
            }

            // UTF8Encoding(false) writes no byte order mark.
            File.WriteAllText(IniFilePath, output.ToString(), new UTF8Encoding(false));
            ChangesPending = false;
        }

        public void ReloadIni()
        {
            ChangesPending = false;
            EnumerateSectionKeyPairs();
        }

        public void EnableIniAutoSave()
        {
            // Pending edits made while auto-save was off are saved at once.
            IniAutoSaveEnabled = true;
            CheckAutoSaveRequired();
        }

        public void DisableIniAutoSave()
        {
            IniAutoSaveEnabled = false;
        }

        private void EnumerateSectionKeyPairs()
        {
            keyPairs.Clear();

            string[] iniFileLines = File.ReadAllLines(IniFilePath, Encoding.UTF8);
            if (iniFileLines.Length == 0) throw new IniFileEmptyException("\'" + IniFilePath + "\' file is empty");

            string section = string.Empty;
            foreach (string line in iniFileLines)
            {
                string contentLine = line;
                // A ';' or '#' anywhere starts a comment, even inside a value: "Path=a#b" keeps
                // only "Path=a".
                int commentStartPosition = contentLine.IndexOfAny(new char[] { ';', '#' });
                if (commentStartPosition >= 0)
                {
                    contentLine = contentLine.Split(contentLine[commentStartPosition])[0];
                }

                contentLine = contentLine.Trim();

                if (contentLine != string.Empty)
                {
                    if ((contentLine.StartsWith("[")) && (contentLine.EndsWith("]")))  // Line is [Section]
                    {
                        // Every bracket is removed, so "[a[b]]" names section "ab".
                        section = contentLine.Replace("[", "").Replace("]", "");
                    }
                    else // Line is key/value pair
                    {
                        string[] keyPair = contentLine.Split(new char[] { '=' }, 2); // Split on first '=' char
                        // Only the first '=' splits: "K=a=b" gives key "K" and value "a=b"; a line
                        // with no '=' throws.
                        if (keyPair.Length != 2)
                        {
                            throw new IniEnumerationFailedException("Ini key/value pair enumeration failed");
                        }

                        SectionKeyPair key = new SectionKeyPair(section, keyPair[0].Trim());
                        // Add throws on a repeated key within the same section instead of
                        // overwriting it.
                        keyPairs.Add(key, keyPair[1].Trim());
                    }

                }
            }
        }

        /// <summary>
        /// Called after every edit and by EnableIniAutoSave; it does nothing until both flags are
        /// set.
        /// </summary>
        private void CheckAutoSaveRequired()
        {
            if (IniAutoSaveEnabled && ChangesPending)
            {
                SaveIni();
            }
        }
    }

    public class IniEnumerationFailedException : Exception
    {
        public IniEnumerationFailedException(string message) : base(message)
        {
        }
    }

    public class IniFileEmptyException : Exception
    {
        public IniFileEmptyException(string message) : base(message)
        {
        }
    }
}
