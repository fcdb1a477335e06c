/*
 * Reads the device files of the stand-ins (HOST.md): STUB_PADS for Windows.Gaming.Input and
 * STUB_BLUETOOTH for the Windows Runtime Bluetooth namespaces. Each is read again on every call;
 * unset or missing means no devices.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Windows
{
    internal static class StubFile
    {
        /// <summary>The fields of each line whose first field is one of kinds, in file order.</summary>
        internal static string[][] Lines(string variable, params string[] kinds)
        {
            string file = Environment.GetEnvironmentVariable(variable);
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return new string[0][];
            return File.ReadAllLines(file)
                .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length > 0 && kinds.Contains(fields[0]))
                .ToArray();
        }

        internal static long Number(string text)
        {
            return text.StartsWith("0x") ? Convert.ToInt64(text.Substring(2), 16) : long.Parse(text);
        }

        /// <summary>Rewrites the third field of the line of kind and key, keeping its spacing.</summary>
        internal static void SetThird(string variable, string kind, string key, string value)
        {
            string file = Environment.GetEnvironmentVariable(variable);
            var pattern = new Regex(@"^(\s*" + kind + @"\s+" + key + @"\s+)\S+", RegexOptions.IgnoreCase);
            File.WriteAllLines(file, File.ReadAllLines(file).Select(line => pattern.Replace(line, "${1}" + value)));
        }
    }
}
