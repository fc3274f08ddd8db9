using System;
using System.Collections.Generic;
using System.IO;

namespace Final
{
    /// <summary>
    /// Saved licence answers by name, kept in one file: a line per entry, name, session key and
    /// encrypted values separated by tabs.
    /// </summary>
    internal class KeyStore
    {
        readonly string fileName;

        internal KeyStore(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>Stores the entry under name, replacing an older one.</summary>
        internal void Add(string name, string sessionKey, string encryptedArgs)
        {
            lock (this)
            {
                Dictionary<string, string[]> entries = Read();
                entries[name] = new string[] { name, sessionKey, encryptedArgs };
                List<string> lines = new List<string>();
                foreach (string[] entry in entries.Values)
                    lines.Add(string.Join("\t", entry));
                File.WriteAllLines(fileName, lines.ToArray());
            }
        }

        internal bool Get(string name, out string encryptedKeys, out string args)
        {
            string[] entry;
            lock (this)
            {
                if (!Read().TryGetValue(name, out entry))
                {
                    encryptedKeys = null;
                    args = null;
                    return false;
                }
            }
            encryptedKeys = entry[1];
            args = entry[2];
            return true;
        }

        Dictionary<string, string[]> Read()
        {
            Dictionary<string, string[]> entries = new Dictionary<string, string[]>();
            if (File.Exists(fileName))
            {
                foreach (string line in File.ReadAllLines(fileName))
                {
                    string[] entry = line.Split('\t');
                    if (entry.Length == 3)
                        entries[entry[0]] = entry;
                }
            }
            return entries;
        }
    }
}
