using System;
using System.Collections.Generic;
using System.IO;

namespace EldaRio.Controller
{
    /// <summary>
    /// Reads the [Section] headers and key=value lines of an ini file, such as AlnoTorPro.ini.
    /// </summary>
    public class IniParser
    {
        private Dictionary<String, String> _settings = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Throws if the file can not be read.
        /// </summary>
        public IniParser(String path)
        {
            String section = "";
            foreach (String text in File.ReadAllLines(path))
            {
                String line = text.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (equals > 0 && !line.StartsWith(";"))
                    _settings[section + "\\" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// Returns null if the section or key is not in the file.
        /// </summary>
        public String GetSetting(String section, String key)
        {
            String value;
            if (_settings.TryGetValue(section + "\\" + key, out value))
                return value;
            return null;
        }
    }
}
