/*
 * Checks and derives names for player theme folders, and turns validation reports and exceptions
 * into short text for display. Validate enforces the folder-name rules, IsAvailable adds a
 * case-insensitive clash check against the set ReadNames builds from a repository folder, and
 * Suggest retries through IsAvailable with numbered suffixes. PlainText masks path-like words and
 * caps length, ForDisplay breaks a report into paragraphs at sentence ends outside quotes, and
 * Failure maps exception types to fixed messages, passing some messages through PlainText.
 */
namespace CALRERA.WindowFramework.Theming
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;

    public static class PlayerThemeNaming
    {
        /// <summary>
        /// Rules are checked in turn and the first failure sets the message and returns false.
        /// </summary>
        public static bool Validate(string name, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(name) || name.Length > 80) { error = "Name requires 1–80 characters."; return false; }
            // Comparing with Trim rejects any leading or trailing whitespace, not only spaces.
            if (name != name.Trim() || name.EndsWith(".", StringComparison.Ordinal)) { error = "Name cannot begin/end with spaces or end with a dot."; return false; }
            if (!name.IsNormalized(NormalizationForm.FormC)) { error = "Name must use Unicode NFC normalization."; return false; }
            if (name == "." || name == "..") { error = "Name must be a single folder name."; return false; }
            const string disallowed = "<>:\"/\\|?*";
            foreach (char c in name)
                if (char.IsControl(c) || disallowed.IndexOf(c) >= 0 || Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0)
                { error = "Name contains a character not supported in portable folder names."; return false; }
            // The stem is the text before the first dot with trailing spaces removed, so "con
            // .txt" gives "con " then "CON" and is rejected.
            string stem = name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
            // COM and LPT names match only at exactly four characters with the last one in the
            // listed set, so "COM1" is rejected but "COM10" passes.
            if (stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$" ||
                (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && "123456789¹²³".IndexOf(stem[3]) >= 0))
            { error = "Name is reserved by Windows."; return false; }
            return true;
        }
        public static HashSet<string> ReadNames(string root)
        {
            // Ordinal ignore-case comparison makes IsAvailable treat "Dark" and "dark" as the same
            // existing entry.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // For a missing root the set is empty; SafeAssetPath is called first and its result is
            // discarded, so only an exception from it changes the outcome.
            if (!Directory.Exists(root)) { PlayerThemeFolder.SafeAssetPath(Path.GetFullPath(root), "probe"); return names; }
            PlayerThemeFolder.ValidateDirectory(root);
            int count = 0;
            foreach (string path in Directory.EnumerateFileSystemEntries(root))
                if (++count > 1024) throw new IOException("Theme repository has too many entries for safe name validation.");
                else names.Add(Path.GetFileName(path).Normalize(NormalizationForm.FormC));
            return names;
        }
        public static bool IsAvailable(string name, System.Collections.Generic.ISet<string> names, out string error)
        {
            if (!Validate(name, out error)) return false;
            // A null set skips the clash check.
            if (names?.Contains(name) == true) { error = "A folder or file with this name already exists. Choose another name."; return false; }
            return true;
        }
        public static string Suggest(string name, System.Collections.Generic.ISet<string> names)
        {
            if (!Validate(name, out _)) return null;
            for (int index = 1; index <= 1024; index++)
            {
                string suffix = " (" + index.ToString(CultureInfo.InvariantCulture) + ")";
                // The name is cut so name plus suffix fits in 80 characters; with suffix " (1)" an
                // 80-character name keeps 76 characters, then trailing spaces and dots are
                // trimmed.
                string candidate = name.Substring(0, Math.Min(name.Length, 80 - suffix.Length)).TrimEnd(' ', '.') + suffix;
                if (IsAvailable(candidate, names, out _)) return candidate;
            }
            // Null is returned when all 1024 suffixes are taken or rejected.
            return null;
        }
    }

    public static class PlayerThemeReport
    {
        public const int MaximumItemLength = 512;
        public static string PlainText(string text)
        {
            if (string.IsNullOrEmpty(text)) return "Theme validation failed. Correct theme.json and refresh.";
            StringBuilder output = new StringBuilder();
            int limit = Math.Min(text.Length, 4096);
            StringBuilder token = new StringBuilder();
            // The loop runs one step past the scanned text, and that step's synthetic space
            // flushes the last word.
            for (int index = 0; index <= limit; index++)
            {
                char character = index == limit ? ' ' : text[index];
                if (char.IsWhiteSpace(character) || char.IsControl(character))
                {
                    if (token.Length > 0)
                    {
                        string word = token.ToString();
                        // Words with a slash, a backslash or a drive prefix such as "C:x" are
                        // replaced with a placeholder.
                        bool sensitive = word.IndexOf('/') >= 0 || word.IndexOf('\\') >= 0 || Regex.IsMatch(word, @"\A[A-Za-z]:.+");
                        output.Append(sensitive ? "[path omitted]" : word).Append(' ');
                        token.Clear();
                    }
                }
                else if (char.GetUnicodeCategory(character) != UnicodeCategory.Format)
                    token.Append(character);
                // Output can pass the cap by one word, so the result is cut to exactly 512 below.
                if (output.Length >= MaximumItemLength) break;
            }
            string result = output.ToString().Trim();
            return result.Length <= MaximumItemLength ? result : result.Substring(0, MaximumItemLength);
        }
        public static string ForDisplay(string report)
        {
            if (string.IsNullOrEmpty(report)) return "Theme validation failed.";
            int limit = Math.Min(report.Length, 50 * 1024);
            StringBuilder output = new StringBuilder(); bool quoted = false, escaped = false;
            for (int index = 0; index < limit && output.Length < 50 * 1024; index++)
            {
                char character = report[index];
                // Unescaped double quotes toggle the quoted state, so separators inside quoted
                // text are left alone.
                if (character == '"' && !escaped) quoted = !quoted;
                // A '.' or ';' followed by whitespace outside quotes ends a sentence; "a; b"
                // becomes "a.", a blank line, then "b".
                bool separator = !quoted && (character == '.' || character == ';') && index + 1 < limit && char.IsWhiteSpace(report[index + 1]);
                output.Append(separator && character == ';' ? '.' : character);
                if (separator)
                {
                    output.Append("\n\n");
                    while (index + 1 < limit && char.IsWhiteSpace(report[index + 1])) index++;
                }
                // A backslash escapes only the next character, so after a double backslash escaped
                // is false again.
                escaped = character == '\\' && !escaped;
            }
            string result = output.ToString().Trim(); return result.Length <= 50 * 1024 ? result : result.Substring(0, 50 * 1024);
        }
        public static string Failure(Exception exception)
        {
            if (exception is UnauthorizedAccessException) return "Theme access denied. Check folder permissions and refresh; the theme was not applied.";
            // These checks come before the IOException branch because both types derive from
            // IOException.
            if (exception is FileNotFoundException || exception is DirectoryNotFoundException) return "Theme folder or theme.json is missing. Restore the file and refresh; the theme was not applied.";
            // DecoderFallbackException derives from ArgumentException, so this check must precede
            // the general branch.
            if (exception is System.Text.DecoderFallbackException) return "theme.json must contain valid UTF-8 text. Save it as UTF-8 and refresh.";
            if (exception is IOException || exception is FormatException || exception is ArgumentException || exception is OverflowException || exception is NotSupportedException)
            {
                string message = exception.Message;
                // Messages with a path separator, an apostrophe or a drive prefix get a fixed
                // message instead of their own text.
                if (message.IndexOf('\\') >= 0 || message.IndexOf('/') >= 0 || message.IndexOf('\'') >= 0 || Regex.IsMatch(message, @"(^|\s)[A-Za-z]:"))
                    return "Theme file access or path validation failed. Use ordinary local files inside the theme folder, check permissions, and refresh; theme was not applied.";
                return PlainText(message);
            }
            return "Theme operation failed in compiled application code. Contact the application developer; no player source was changed.";
        }
    }
}
