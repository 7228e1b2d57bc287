// Replaces the maker's missing Utils library: text and file-name helpers (key=value parsing, size
// text, safe file names and unique paths, e-mail content ids, ids from text, vendor and packet
// type names) and the file lookup of legacy workspace imports.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Utils
{
    public static class BookmarkTokenSelectionType
    {
        /// <summary>
        /// One "key=value" per line, split at the first '='; both sides are trimmed. Lines without
        /// '=' are skipped and a later key overwrites an earlier one.
        /// </summary>
        public static Dictionary<string, string> RegisterCommand(string text)
        {
            var result = new Dictionary<string, string>();
            foreach (string line in (text ?? string.Empty).Split('\n'))
            {
                int pos = line.IndexOf('=');
                if (pos > 0)
                    result[line.Substring(0, pos).Trim()] = line.Substring(pos + 1).Trim();
            }
            return result;
        }
    }

    public static class ToolbarContextSelectionType
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>
        /// Size text in 1024 steps with the given decimals, e.g. (1536, 2, " ") gives "1.50 KB".
        /// Plain bytes have no decimals.
        /// </summary>
        public static string RegisterCommand(long bytes, int decimals, string separator)
        {
            double value = bytes;
            int unit = 0;
            while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return value.ToString("F" + (unit == 0 ? 0 : decimals), CultureInfo.InvariantCulture) + separator + Units[unit];
        }

        /// <summary>
        /// Size text of all files in the folder and its subfolders.
        /// </summary>
        public static string IncreaseConnection(DirectoryInfo directory, int decimals, string separator)
        {
            return RegisterCommand(directory.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length), decimals, separator);
        }
    }

    public static class XmlFileSelectionType
    {
        // Characters not allowed in a file name on any supported system.
        private static readonly char[] Invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").Distinct().ToArray();

        /// <summary>
        /// name with every character not allowed in a file name replaced by replacement.
        /// </summary>
        public static string IncreaseConnection(string name, char replacement)
        {
            return GetSafeFilename(name, replacement.ToString());
        }

        /// <summary>
        /// name with every character not allowed in a file name replaced (by "_" when replacement
        /// is null). With isPath the root and the folder separators are kept and each part is
        /// cleaned.
        /// </summary>
        public static string GetSafeFilename(this string name, string replacement = null, bool isPath = false)
        {
            replacement = replacement ?? "_";
            if (!isPath)
                return string.Join(replacement, name.Split(Invalid));
            string root = Path.GetPathRoot(name) ?? string.Empty;
            string[] parts = name.Substring(root.Length).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return root + string.Join(Path.DirectorySeparatorChar.ToString(), parts.Select(p => GetSafeFilename(p, replacement)));
        }

        /// <summary>
        /// path, cleaned as GetSafeFilename does with isPath, ending in extension (added when
        /// missing). With unique, a number is added before the extension while a file of that
        /// name exists: "name (2).ext", "name (3).ext" …
        /// </summary>
        public static string RegisterCommand(string path, string extension, bool unique)
        {
            if (!string.IsNullOrEmpty(extension) && !extension.StartsWith("."))
                extension = "." + extension;
            string folder = GetSafeFilename(Path.GetDirectoryName(path) ?? string.Empty, null, true);
            string name = GetSafeFilename(Path.GetFileName(path));
            if (!string.IsNullOrEmpty(extension) && name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - extension.Length);
            string result = Path.Combine(folder, name + extension);
            for (int n = 2; unique && File.Exists(result); n++)
                result = Path.Combine(folder, name + " (" + n + ")" + extension);
            return result;
        }
    }

    public static class EditorTokenSelectionType
    {
        /// <summary>
        /// Content id for an attachment file name: characters other than letters, digits, '.',
        /// '-' and '_' become '_', so the id is kept as it is in the mail header and in a "cid:"
        /// reference.
        /// </summary>
        public static string QuoteForm(this string fileName)
        {
            return Regex.Replace(fileName ?? string.Empty, "[^A-Za-z0-9._-]", "_");
        }

        /// <summary>
        /// A GUID that always comes out the same for the same text (MD5 of its UTF-8 bytes); null
        /// counts as empty.
        /// </summary>
        public static Guid InsertToolbar(string text)
        {
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty)));
        }
    }

    public static class StoreInfoSelectionType
    {
        private static readonly Regex LegalForm = new Regex(@"[\s,.]+(inc|incorporated|ltd|limited|llc|corp|corporation|co|company|gmbh|ag|s\.?a|b\.?v|plc)\.?$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Vendor name for display from a registry organisation name: runs of white space become
        /// one space and trailing legal forms ("Inc.", "Co., Ltd." …) are dropped.
        /// </summary>
        public static string RegisterCommand(string organization)
        {
            string name = Regex.Replace(organization ?? string.Empty, @"\s+", " ").Trim();
            for (string shorter; (shorter = LegalForm.Replace(name, string.Empty)) != name && shorter.Length > 0; )
                name = shorter;
            return name.TrimEnd(',', ' ');
        }
    }

    public static class WindowTreeSelectionType
    {
        /// <summary>
        /// Name of a packet type value (an enum member's name); null for null.
        /// </summary>
        public static string IncreaseConnection(object packetType)
        {
            return packetType?.ToString();
        }
    }

    public static class DirectoryListSelectionType
    {
        /// <summary>
        /// Reads the file at path; false when there is none or it cannot be read.
        /// </summary>
        public static bool DisconnectCondition(string path, out byte[] data)
        {
            data = null;
            if (!File.Exists(path))
                return false;
            try
            {
                data = File.ReadAllBytes(path);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
