/*
 * Builds a catalog of player themes from the immediate subfolders of one root directory, loading
 * each folder and keeping plain-text rejection reasons for the folders it refuses. TryDiscover
 * fills a fresh catalog in ordinal name order. It rejects every folder whose manifest ID is shared
 * with another folder, and it optionally lets an extension registry veto each remaining theme. The
 * catalog owns the themes it accepts and disposes them in Dispose. TryGet searches only the
 * accepted themes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CALRERA.WindowFramework.Telemetry;

namespace CALRERA.WindowFramework.Theming
{
    public sealed class PlayerThemeCatalog : IDisposable
    {
        /// <summary>
        /// The check runs before each name is added, so a root with exactly 100 subfolders loads
        /// and the 101st throws.
        /// </summary>
        public const int MaximumFolders = 100;
        public const int MaximumLoadedThemes = 100;
        private readonly List<PlayerThemeFolder> _themes = new List<PlayerThemeFolder>();
        private readonly List<RejectedEntry> _rejected = new List<RejectedEntry>();
        public IReadOnlyList<RejectedEntry> Rejected => _rejected.AsReadOnly();
        public IReadOnlyList<PlayerThemeFolder> Themes => _themes.AsReadOnly();
        /// <summary>
        /// Null until TryDiscover assigns it on one of its successful return paths.
        /// </summary>
        public IReadOnlyList<string> Diagnostics { get; private set; }
        public bool IsDisposed { get; private set; }

        public sealed class RejectedEntry
        {
            public string FolderName { get; }
            public string Report { get; }
            internal RejectedEntry(string name, string report) { FolderName = name; Report = report; }
        }

        /// <summary>
        /// A null or missing root is not an error and yields an empty catalog with true. IO,
        /// access, argument and not-supported exceptions give false, a null catalog and a formatted
        /// error. Any other exception propagates.
        /// </summary>
        public static bool TryDiscover(string root, out PlayerThemeCatalog catalog, out string error, PlayerThemeExtensionRegistry extensions = null)
        {
            using (WindowFrameTelemetry.Measure("THEME_CATALOG_DISCOVER",
                TelemetryChannel.WindowGeometry, "PlayerThemeCatalog"))
            {
                catalog = null;
                error = null;
                PlayerThemeCatalog result = new PlayerThemeCatalog();
                List<string> diagnostics = new List<string>();
                try
                {
                    if (root == null)
                    {
                        result.Diagnostics = diagnostics.AsReadOnly();
                        catalog = result;
                        return true;
                    }

                    string fullRoot = Path.GetFullPath(root);
                    if (!Directory.Exists(fullRoot))
                    {
                        result.Diagnostics = diagnostics.AsReadOnly();
                        catalog = result;
                        return true;
                    }
                    PlayerThemeFolder.ValidateDirectory(fullRoot);
                    List<string> names = new List<string>();
                    foreach (string path in Directory.EnumerateDirectories(fullRoot))
                    {
                        // Throwing here makes the catch dispose the partial catalog, so a crowded
                        // root produces no catalog at all.
                        if (names.Count == MaximumFolders)
                        {
                            throw new IOException("Player theme folder count exceeds 100. Discovery refused without replacing current catalog.");
                        }
                        names.Add(Path.GetFileName(path));
                    }
                    // Ordinal sorting makes the acceptance and rejection order independent of the
                    // order the file system enumerates folders in.
                    names.Sort(StringComparer.Ordinal);
                    // ids maps each identity seen so far to its first folder. ambiguous records
                    // identities already found duplicated, so a third or later holder is rejected
                    // too. With folders a, b and c all declaring ID x: a is accepted; b rejects
                    // both a and b and moves x into ambiguous; c then takes the first branch.
                    Dictionary<string, PlayerThemeFolder> ids = new Dictionary<string, PlayerThemeFolder>(StringComparer.Ordinal);
                    HashSet<string> ambiguous = new HashSet<string>(StringComparer.Ordinal);
                    foreach (string name in names)
                    {
                        if (!PlayerThemeFolder.TryLoad(fullRoot, name, extensions, out PlayerThemeFolder theme, out string report))
                        {
                            string reason = PlayerThemeReport.PlainText(report);
                            result._rejected.Add(new RejectedEntry(PlayerThemeReport.PlainText(name), reason));
                            diagnostics.Add("Theme rejected: " + reason);
                            continue;
                        }
                        string id = theme.Manifest.Id;
                        if (ambiguous.Contains(id))
                        {
                            result._rejected.Add(new RejectedEntry(PlayerThemeReport.PlainText(name),
                                "Duplicate theme identity. Assign a unique player- ID in theme.json and refresh. This theme was not applied."));
                            theme.Dispose();
                            diagnostics.Add("Ambiguous player ID rejected.");
                        }
                        else if (ids.TryGetValue(id, out PlayerThemeFolder first))
                        {
                            result._rejected.Add(new RejectedEntry(PlayerThemeReport.PlainText(Path.GetFileName(first.DirectoryPath)),
                                "Duplicate theme identity. Assign a unique player- ID in theme.json and refresh. All matching themes were rejected."));
                            result._rejected.Add(new RejectedEntry(PlayerThemeReport.PlainText(name),
                                "Duplicate theme identity. Assign a unique player- ID in theme.json and refresh. All matching themes were rejected."));
                            // The earlier theme was already accepted, so it is pulled back out and
                            // disposed to keep any duplicated ID out of the catalog.
                            result._themes.Remove(first);
                            first.Dispose();
                            theme.Dispose();
                            ids.Remove(id);
                            ambiguous.Add(id);
                            diagnostics.Add("Duplicate player ID: all matching entries rejected.");
                        }
                        else
                        {
                            // The ID is recorded before extension validation, so a theme the
                            // registry rejects still counts when later folders are checked for
                            // duplicates.
                            ids.Add(id, theme);
                            if (extensions != null && !extensions.Validate(theme.Manifest, out string extReason))
                            {
                                result._rejected.Add(new RejectedEntry(PlayerThemeReport.PlainText(name), PlayerThemeReport.PlainText(extReason)));
                                diagnostics.Add("Registered extension rejected; theme unavailable.");
                                theme.Dispose();
                            }
                            else
                            {
                                result._themes.Add(theme);
                            }
                        }
                    }
                    result.Diagnostics = diagnostics.AsReadOnly();
                    catalog = result;
                    return true;
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException ||
                                                  exception is ArgumentException || exception is NotSupportedException)
                {
                    // Disposing the partial catalog releases every theme accepted before the
                    // failure.
                    result.Dispose();
                    error = PlayerThemeReport.Failure(exception);
                    return false;
                }
                finally
                {
                    // Runs on success and failure alike. A null catalog marks failure, including
                    // for exception types the catch does not handle. After a failure the theme
                    // count is 0, because Dispose cleared the list.
                    WindowFrameTelemetry.LogOperation("THEME_CATALOG_DISCOVERED",
                        TelemetryChannel.WindowGeometry, "PlayerThemeCatalog", catalog == null ? "Failed" :
                        result._rejected.Count > 0 ? "ReadyWithRejectedEntries" : "Ready", -1.0, result._themes.Count);
                }
            }
        }

        /// <summary>
        /// Linear scan with ordinal string equality over accepted themes only. It always returns
        /// false once the catalog is disposed.
        /// </summary>
        public bool TryGet(string id, out PlayerThemeFolder theme)
        {
            if (!IsDisposed)
            {
                foreach (PlayerThemeFolder candidate in _themes)
                {
                    if (candidate.Manifest.Id == id) { theme = candidate; return true; }
                }
            }
            theme = null;
            return false;
        }

        /// <summary>
        /// Repeated calls do nothing. Rejected entries are kept; only the owned themes are disposed
        /// and cleared.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }
            IsDisposed = true;
            foreach (PlayerThemeFolder theme in _themes)
            {
                theme.Dispose();
            }
            _themes.Clear();
        }
    }
}
