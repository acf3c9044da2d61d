/*
 * Wraps JavaScriptSerializer for JSON strings and files, and parses the timestamp strings kept in
 * the model classes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Dalsatra.Launcher.Core
{
    /// <summary>Thin helpers around the BCL JSON serializer.</summary>
    public static class Json
    {
        private static JavaScriptSerializer Make()
        {
            // A new serializer is made for each call; MaxJsonLength is raised so large documents
            // parse, and nesting deeper than 64 levels fails.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
        }

        public static T Parse<T>(string json)
        {
            return Make().Deserialize<T>(json);
        }

        public static string Write(object value)
        {
            return Make().Serialize(value);
        }

        public static T ReadFile<T>(string path) where T : class
        {
            if (!File.Exists(path)) return null;
            // Any read or parse failure returns null, just as a missing file does, so callers
            // cannot tell a corrupt file from an absent one.
            try { return Parse<T>(File.ReadAllText(path, Encoding.UTF8)); }
            catch (Exception) { return null; }
        }

        public static void WriteFileAtomic(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The text goes to a sibling .tmp file first, then replaces the target or is moved
            // into place, so a write cut short leaves the old file intact.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, Write(value), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null, true);
            else File.Move(tmp, path);
        }

        public static DateTime? Date(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            DateTime d;
            // RoundtripKind keeps a trailing Z as UTC before ToLocalTime converts it; text that
            // does not parse returns null.
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out d))
                return d.ToLocalTime();
            return null;
        }
    }
}
