/*
 * Loads an INI-style file into nested section → key → value dictionaries when constructed, lets
 * callers read and write values through two indexers, and writes the whole map back with
 * SaveToFile. Lookups never throw for unknown names: they return an empty string or an empty
 * dictionary instead. Saving rebuilds the file from memory alone, so comment lines and blank lines
 * seen at load time are not written back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace solneto
{
    public class IniFile
    {
        /// <summary>
        /// Both the outer and inner dictionaries compare ordinally and ignore case, so "Settings"
        /// and "settings" name the same section and keys behave the same way.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _sections;
        private readonly string _filePath;

        public IniFile(string filePath)
        {
            _filePath = filePath;
            _sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            LoadFromFile();
        }

        /// <summary>
        /// The getter returns string.Empty for an unknown section or key, so a missing key looks
        /// the same as an empty value; the setter creates the section on first use.
        /// </summary>
        public string this[string section, string key]
        {
            get
            {
                if (_sections.ContainsKey(section) && _sections[section].ContainsKey(key))
                {
                    return _sections[section][key];
                }
                return string.Empty;
            }
            set
            {
                if (!_sections.ContainsKey(section))
                {
                    _sections[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                _sections[section][key] = value;
            }
        }

        /// <summary>
        /// For a known section this returns the live inner dictionary, so edits through it change
        /// what SaveToFile writes; an unknown section gets a fresh empty dictionary that is not
        /// stored, so additions to it are lost.
        /// </summary>
        public Dictionary<string, string> this[string section]
        {
            get
            {
                if (_sections.ContainsKey(section))
                {
                    return _sections[section];
                }
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        public void SaveToFile()
        {
            var lines = new List<string>();

            // Each section is written as a header, then its key=value lines, then a blank line, in
            // the dictionary's enumeration order.
            foreach (var section in _sections)
            {
                lines.Add($"[{section.Key}]");

                foreach (var kvp in section.Value)
                {
                    lines.Add($"{kvp.Key}={kvp.Value}");
                }

                lines.Add(""); // Empty line for separation
            }

            File.WriteAllLines(_filePath, lines, Encoding.UTF8);
        }

        private void LoadFromFile()
        {
            // A missing file is not an error; the map simply starts empty and the file is created
            // on the first SaveToFile.
            if (!File.Exists(_filePath))
                return;

            string[] lines = File.ReadAllLines(_filePath, Encoding.UTF8);
            string currentSection = string.Empty;

            foreach (string line in lines)
            {
                string trimmedLine = line.Trim();

                // Skip empty lines and comments
                if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith(";") || trimmedLine.StartsWith("#"))
                    continue;

                // Check for section header
                if (trimmedLine.StartsWith("[") && trimmedLine.EndsWith("]"))
                {
                    // The brackets are stripped but the inner text is not trimmed, so "[ Net ]"
                    // yields " Net "; a repeated header reuses and merges into the existing
                    // section.
                    currentSection = trimmedLine.Substring(1, trimmedLine.Length - 2);
                    if (!_sections.ContainsKey(currentSection))
                    {
                        _sections[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                    continue;
                }

                // Parse key-value pairs
                if (trimmedLine.Contains("="))
                {
                    // Splits at the first '=' only, so "a=b=c" gives key "a" and value "b=c", each
                    // trimmed.
                    int equalIndex = trimmedLine.IndexOf('=');
                    string key = trimmedLine.Substring(0, equalIndex).Trim();
                    string value = trimmedLine.Substring(equalIndex + 1).Trim();

                    // Pairs that appear before any section header are dropped; a repeated key
                    // keeps the last value read.
                    if (!string.IsNullOrEmpty(currentSection))
                    {
                        _sections[currentSection][key] = value;
                    }
                }
            }
        }
    }
}
