/*
 * Owns the player-selectable theme state for a set of UI Toolkit scopes. It discovers a catalog of
 * theme folders under a root directory, resolves and applies the active theme, persists the choice
 * and notifies listeners. Built-in themes are applied through an index callback. Folder themes
 * also bind their manifest values to every scope the provider returns, each binding and extension
 * asset held as a disposable lease. Refresh and Select share one rollback pattern: apply, persist,
 * and on failure reapply the previous id. A shared _busy flag keeps these operations and copy work
 * from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CALRERA.WindowFramework.Telemetry;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Theming
{
    /// <summary>
    /// Disposing cancels a running asynchronous copy, releases every lease and disposes the current
    /// catalog; afterwards the public operations fail or return early.
    /// </summary>
    public sealed class PlayerThemeRuntime : IDisposable
    {
        /// <summary>
        /// Shipped themes. Indexes into this list are what _applyBuiltIn receives, and the entry
        /// flagged isDefault is the baseline beneath every folder theme.
        /// </summary>
        private readonly IReadOnlyList<WindowFrameTheme> _builtIns;
        /// <summary>
        /// Called again on each apply, control refresh and copy, so scopes added or removed later
        /// are picked up; null entries are skipped.
        /// </summary>
        private readonly Func<IEnumerable<VisualElement>> _scopes;
        /// <summary>
        /// Receives an index into _builtIns. It also runs for folder themes, with the default
        /// built-in's index, before the folder values are bound on top.
        /// </summary>
        private readonly Action<int> _applyBuiltIn;
        /// <summary>
        /// Receives the id just applied; if it throws, Refresh and Select restore the previous
        /// theme.
        /// </summary>
        private readonly Action<string> _persist;
        /// <summary>
        /// May be null, in which case no extension definitions, manifest validation or asset leases
        /// are used.
        /// </summary>
        private readonly PlayerThemeExtensionRegistry _extensions;
        /// <summary>
        /// Disposables for the current folder theme: per scope, a binding followed by its extension
        /// asset lease when extensions exist. Release disposes them last-first.
        /// </summary>
        private readonly List<IDisposable> _leases = new List<IDisposable>();
        /// <summary>
        /// Scopes that hold a binding now. It filters duplicates yielded by the provider and lets
        /// RefreshControls detect that the scope set changed.
        /// </summary>
        private readonly HashSet<VisualElement> _boundScopes = new HashSet<VisualElement>();
        /// <summary>
        /// Re-entrancy guard, so a binding refresh that triggers RefreshControls again returns
        /// immediately.
        /// </summary>
        private bool _refreshingControls;
        /// <summary>
        /// Replaced only after a new selection has been applied and persisted.
        /// </summary>
        private PlayerThemeCatalog _catalog;
        /// <summary>
        /// Raised after a successful Refresh or Select, which includes selecting a freshly created
        /// copy; Notify runs each handler separately.
        /// </summary>
        public event Action Changed;
        /// <summary>
        /// _busy spans Refresh, Select, the rendering stage of an async copy and the export; each
        /// public operation refuses to start while it is set.
        /// </summary>
        private bool _disposed, _busy;
        /// <summary>
        /// Linked source of the running async copy, kept so Dispose can cancel it; cleared when
        /// that copy finishes.
        /// </summary>
        private CancellationTokenSource _copyCancellation;
        /// <summary>
        /// Player-facing message from the latest operation, including any note from selection
        /// resolution or a failed listener.
        /// </summary>
        public string Status { get; private set; }
        /// <summary>
        /// Null until a Refresh or Select succeeds; it holds either a built-in StableId or a folder
        /// manifest id.
        /// </summary>
        public string ActiveId { get; private set; }
        public PlayerThemeCatalog Catalog => _catalog;
        /// <summary>
        /// Throws for any missing required argument. If no registry is passed but any built-in's
        /// prepared snapshot carries developer definitions, a registry is created so those
        /// definitions can be configured.
        /// </summary>
        public PlayerThemeRuntime(IReadOnlyList<WindowFrameTheme> builtIns, Func<IEnumerable<VisualElement>> scopes,
            Action<int> applyBuiltIn, Action<string> persist, PlayerThemeExtensionRegistry extensions = null)
        {
            _builtIns = builtIns ?? throw new ArgumentNullException(nameof(builtIns));
            _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
            _applyBuiltIn = applyBuiltIn ?? throw new ArgumentNullException(nameof(applyBuiltIn));
            _persist = persist ?? throw new ArgumentNullException(nameof(persist));
            _extensions = extensions;
            // The first built-in with developer definitions decides. The return only skips
            // remaining iterations, since nothing follows the loop.
            foreach (var builtIn in builtIns) if (builtIn is { PreparedSnapshot: { DeveloperDefinitions: { Count: > 0 } } })
            {
                if (_extensions != null) break;
                _extensions = new PlayerThemeExtensionRegistry(); return;
            }
        }
        /// <summary>
        /// Rediscovers the catalog under root and applies a selection in staged form. The new
        /// catalog stays local until applying and persisting both succeed, and only then replaces
        /// _catalog. An existing ActiveId takes precedence over savedId, and legacyIndex goes to
        /// selection resolution unchanged. Returns false with a message in error.
        /// </summary>
        public bool Refresh(string root, string savedId, int legacyIndex, out string error)
        {
            if (_disposed || _busy)
            {
                error = "Runtime theme owner is disposed or a selection operation is already in progress.";
                return false;
            }
            _busy = true;
            var refreshTimer = Time.realtimeSinceStartupAsDouble;
            WindowFrameTelemetry.LogStartup("STARTUP_CATALOG_REFRESH_BEGIN", nameof(PlayerThemeRuntime));
            try
            {
                var discoveryTimer = Time.realtimeSinceStartupAsDouble;
                WindowFrameTelemetry.LogStartup("STARTUP_THEME_DISCOVERY_BEGIN", nameof(PlayerThemeRuntime));
                PlayerThemeExtensionRegistry fresh;
                // Import builds a fresh extension view for this discovery. Its exceptions become a
                // failure message before any state has changed.
                try { fresh = ImportExtensions(root); }
                catch (Exception exception)
                {
                    error = PlayerThemeReport.Failure(exception);
                    return false;
                }
                // The fresh view is handed to discovery; it is null when extensions are unused or
                // root has no subfolders.
                var success = PlayerThemeCatalog.TryDiscover(root, out var next, out error, fresh);
                WindowFrameTelemetry.LogStartup("STARTUP_THEME_DISCOVERY_END", nameof(PlayerThemeRuntime),
                    discoveryTimer, success ? "Ready" : "Failed");
                if (!success) return false;
                discoveryTimer = Time.realtimeSinceStartupAsDouble;
                // Whatever plainError holds on success is later turned into Status.
                success = PlayerThemeSelection.TryResolve(_builtIns, next, ActiveId ?? savedId,
                    legacyIndex, out var selected, out var plainError);
                WindowFrameTelemetry.LogStartup("STARTUP_THEME_SELECTION_RESOLVED", nameof(PlayerThemeRuntime),
                    discoveryTimer, success ? "Resolved" : "Failed");
                if (!success)
                {
                    // Nothing was applied from this catalog yet, so it is simply discarded.
                    next.Dispose(); error = plainError; return false;
                }
                var previous = _catalog; var previousId = ActiveId;
                // Applying against the new catalog lets folder ids resolve inside it. Because a
                // successful Apply releases the current leases, the rollback reapplies the
                // previous id together with the previous catalog.
                if (!Apply(selected, next, out error))
                {
                    // Early failures in Apply leave old leases in place but may already have
                    // reconfigured extension definitions, so the previous id is applied again in
                    // full.
                    if (previousId != null) Apply(previousId, previous, out _);
                    next.Dispose(); return false;
                }
                discoveryTimer = Time.realtimeSinceStartupAsDouble;
                WindowFrameTelemetry.LogStartup("STARTUP_THEME_PERSIST_BEGIN", nameof(PlayerThemeRuntime));
                try { _persist(selected); }
                catch
                {
                    // The new theme is already live here: restore the previous one, or on a first
                    // selection just drop the new leases.
                    if (previousId != null) Apply(previousId, previous, out _); else Release();
                    next.Dispose();
                    error = "Theme selection could not be saved. Check application storage permissions and try again.";
                    return false;
                }
                finally { WindowFrameTelemetry.LogStartup("STARTUP_THEME_PERSIST_END", nameof(PlayerThemeRuntime), discoveryTimer); }
                // Commit point; catalog, id and Status change only after both apply and persist
                // succeeded.
                _catalog = next; ActiveId = selected; Status = PlayerThemeReport.PlainText(plainError);
                error = null;
                discoveryTimer = Time.realtimeSinceStartupAsDouble;
                WindowFrameTelemetry.LogStartup("STARTUP_THEME_NOTIFY_BEGIN", nameof(PlayerThemeRuntime));
                Notify();
                WindowFrameTelemetry.LogStartup("STARTUP_THEME_NOTIFY_END", nameof(PlayerThemeRuntime), discoveryTimer);
                discoveryTimer = Time.realtimeSinceStartupAsDouble;
                // The old catalog stays alive until after commit and notification, so every
                // rollback above could still reapply from it.
                previous?.Dispose();
                WindowFrameTelemetry.LogStartup("STARTUP_PREVIOUS_CATALOG_RELEASED", nameof(PlayerThemeRuntime), discoveryTimer);
                return true;
            }
            finally
            {
                _busy = false;
                WindowFrameTelemetry.LogStartup("STARTUP_CATALOG_REFRESH_END", nameof(PlayerThemeRuntime), refreshTimer);
            }
        }
        /// <summary>
        /// Switches to a built-in StableId or a folder id from the current catalog without
        /// rediscovery. Selecting the already active id succeeds without reapplying or persisting.
        /// Failures roll back the same way as in Refresh; the catalog itself never changes here.
        /// </summary>
        public bool Select(string id, out string error)
        {
            if (_disposed || _busy) { error = "Runtime theme owner is disposed or a selection operation is already in progress."; return false; }
            // An id present both as a built-in StableId and in the catalog passes this check, and
            // Apply then uses the catalog folder, because it looks the folder up first.
            var isBuiltIn = false; foreach (var b in _builtIns) if (b != null && b.StableId == id) isBuiltIn = true;
            if (!isBuiltIn && (_catalog == null || !_catalog.TryGet(id, out _))) { error = "Requested theme is unavailable."; return false; }
            if (id == ActiveId) { error = null; return true; }
            _busy = true;
            try
            {
                var previous = ActiveId;
                if (!Apply(id, _catalog, out error))
                {
                    // Early Apply failures leave leases untouched but may have reconfigured
                    // extension definitions, so the previous id is applied again in full.
                    if (previous != null) Apply(previous, _catalog, out _);
                    return false;
                }
                try { _persist(id); }
                catch
                {
                    if (previous != null) Apply(previous, _catalog, out _); else Release();
                    error = "Theme selection could not be saved. Check application storage permissions and try again.";
                    return false;
                }
                ActiveId = id; Status = "Theme selected."; error = null; Notify(); return true;
            }
            finally { _busy = false; }
        }
        /// <summary>
        /// Runs each handler on its own so a throwing listener neither stops the others nor fails
        /// the operation. It only replaces Status with a notice.
        /// </summary>
        private void Notify()
        {
            if (Changed == null) return;
            foreach (var callback in Changed.GetInvocationList())
            {
                try { ((Action)callback)(); }
                catch { Status = "Theme applied, but a settings listener failed. Contact the application developer."; }
            }
        }
        /// <summary>
        /// Builds the values extensions are configured with: the baseline's prepared values, with
        /// the player folder's colors, numbers and images laid over them token by token. An
        /// unpreparable baseline is an error only when it carries developer definitions. With a
        /// null player, whatever TryGetValues produced is returned unchanged.
        /// </summary>
        private PlayerThemeValues FrameworkValues(WindowFrameTheme baseline, PlayerThemeFolder player)
        {
            PlayerThemeValues framework = null;
            if (baseline is { PreparedSnapshot: not null } && !baseline.PreparedSnapshot.TryGetValues(
                baseline.themeStyleSheet, out framework, out var baselineError)
                && baseline.PreparedSnapshot.DeveloperDefinitions.Count > 0)
                throw new InvalidOperationException(baselineError);
            if (framework == null || player == null) return framework;
            // Each entry has one kind, so at most one setter applies; tokens the folder does not
            // define keep the baseline value.
            foreach (var entry in PlayerThemeTokenCatalog.Entries)
            {
                if (entry.Kind == PlayerThemeTokenCatalog.ValueKind.Color &&
                    player.Manifest.Values.TryGetColor(entry.Token, out var color)) framework.SetColor(entry.Token, color);
                else if (entry.Kind == PlayerThemeTokenCatalog.ValueKind.Number &&
                    player.Manifest.Values.TryGetNumber(entry.Token, out var number)) framework.SetNumber(entry.Token, number);
                else if (entry.Kind == PlayerThemeTokenCatalog.ValueKind.Image &&
                    player.Manifest.Values.TryGetTexture(entry.Token, out var texture)) framework.SetTexture(entry.Token, texture);
            }
            return framework;
        }
        /// <summary>
        /// Returns null, meaning no extension view for discovery, when there is no registry or root
        /// is missing or has no subdirectories. Otherwise the view comes from the first isDefault
        /// built-in's snapshot and its values without player overrides; with no default built-in
        /// both arguments are null.
        /// </summary>
        private PlayerThemeExtensionRegistry ImportExtensions(string root = null)
        {
            if (_extensions == null || string.IsNullOrEmpty(root) || !System.IO.Directory.Exists(root)
                || System.IO.Directory.GetDirectories(root).Length == 0) return null;
            WindowFrameTheme baseline = null;
            foreach (var theme in _builtIns) if (theme != null && theme.isDefault) { baseline = theme; break; }
            return _extensions.CreatePreparedView(baseline?.PreparedSnapshot, FrameworkValues(baseline, null));
        }
        /// <summary>
        /// Makes id the live theme. A catalog folder is layered over the default built-in;
        /// otherwise id must be a built-in StableId. Extension configuration, manifest validation
        /// and font resolution run before any lease is touched. Then all leases are released, the
        /// built-in is applied and, for a folder, each scope is bound.
        /// </summary>
        private bool Apply(string id, PlayerThemeCatalog catalog, out string error)
        {
            // catalog may be null before the first discovery; folder then stays null and only
            // built-ins can match.
            error = null; PlayerThemeFolder folder = null; catalog?.TryGet(id, out folder);
            var index = -1;
            // Example: with a folder found, the first built-in marked isDefault is chosen whatever
            // its id; for id "dark" with no folder, the first built-in whose StableId is "dark" is
            // chosen.
            for (var i = 0; i < _builtIns.Count; i++) if (_builtIns[i] != null && (folder != null ? _builtIns[i].isDefault : _builtIns[i].StableId == id)) { index = i; break; }
            if (index < 0) { error = "Configured baseline theme is unavailable."; return false; }
            try
            {
                // A built-in selection clears the extension definitions with nulls, so definitions
                // from an earlier folder theme are not left configured.
                if (folder != null) _extensions?.ConfigurePreparedDefinitions(_builtIns[index].PreparedSnapshot, FrameworkValues(_builtIns[index], folder));
                else _extensions?.ConfigurePreparedDefinitions(null, null);
            }
            catch (Exception exception) { error = PlayerThemeReport.Failure(exception); return false; }
            if (folder != null && _extensions != null && !_extensions.Validate(folder.Manifest, out error)) return false;
            if (folder is { Manifest: { FontId: { } fontId } })
            {
                PreparedThemeSnapshot source = null;
                // The "panel-default" id skips the search and sets a null font.
                if (fontId != "panel-default")
                    foreach (var builtIn in _builtIns) if (builtIn is { PreparedSnapshot: { } prepared } && prepared.FontId == fontId)
                    {
                        // Several built-ins may share a font id only when they reference the same
                        // font asset.
                        if (source != null && source.Font != prepared.Font) { error = "Configured shipped font identity is ambiguous."; return false; }
                        source = prepared;
                    }
                if (fontId == "panel-default") folder.Manifest.Values.SetFont(fontId, null);
                else if (source is { Font: not null }) folder.Manifest.Values.SetFont(fontId, source.Font);
                else
                {
                    // An unknown font id is recorded on the manifest instead of failing, and the
                    // baseline's own font id and font are used when it has one.
                    folder.Manifest.RecordIssue("text.fontId", "Font identifier is not supplied by this application's configured themes.");
                    var fallback = _builtIns[index].PreparedSnapshot;
                    if (fallback is { FontId: { } fallbackId }) folder.Manifest.Values.SetFont(fallbackId, fallback.Font);
                }
            }
            var applyTimer = Time.realtimeSinceStartupAsDouble;
            WindowFrameTelemetry.LogStartup("STARTUP_THEME_APPLY_BEGIN", nameof(PlayerThemeRuntime));
            try
            {
                // A Release failure arrives as an AggregateException and is handled by the catch
                // below.
                var timer = Time.realtimeSinceStartupAsDouble; Release();
                WindowFrameTelemetry.LogStartup("STARTUP_THEME_LEASES_RELEASED", nameof(PlayerThemeRuntime), timer);
                timer = Time.realtimeSinceStartupAsDouble; WindowFrameTelemetry.LogStartup("STARTUP_BUILTIN_THEME_APPLY_BEGIN", nameof(PlayerThemeRuntime));
                _applyBuiltIn(index); WindowFrameTelemetry.LogStartup("STARTUP_BUILTIN_THEME_APPLY_END", nameof(PlayerThemeRuntime), timer);
                if (folder != null) foreach (var scope in _scopes())
                {
                    // Release just emptied _boundScopes, so Add here only filters duplicates
                    // within this pass.
                    if (scope == null || !_boundScopes.Add(scope)) continue;
                    timer = Time.realtimeSinceStartupAsDouble; WindowFrameTelemetry.LogStartup("STARTUP_SCOPE_BIND_BEGIN", scope.GetType().Name);
                    _leases.Add(new PlayerThemeScopeBinding(scope, folder.Manifest.Values));
                    WindowFrameTelemetry.LogStartup("STARTUP_SCOPE_BIND_END", scope.GetType().Name, timer);
                    if (_extensions != null)
                    {
                        timer = Time.realtimeSinceStartupAsDouble; WindowFrameTelemetry.LogStartup("STARTUP_EXTENSIONS_APPLY_BEGIN", scope.GetType().Name);
                        var applied = _extensions.TryApplyWithAssets(scope, folder, out var lease, out error);
                        WindowFrameTelemetry.LogStartup("STARTUP_EXTENSIONS_APPLY_END", scope.GetType().Name, timer, applied ? "Ready" : "Failed");
                        // One failing scope releases every lease bound so far, leaving no folder
                        // bindings, although the built-in remains applied.
                        if (!applied) { Release(); return false; }
                        _leases.Add(lease);
                    }
                }
                return true;
            }
            catch (Exception exception) { error = PlayerThemeReport.Failure(exception); try { Release(); } catch { error += " Cleanup failed; all leases were attempted. Contact the application developer."; } return false; }
            finally { WindowFrameTelemetry.LogStartup("STARTUP_THEME_APPLY_END", nameof(PlayerThemeRuntime), applyTimer); }
        }
        /// <summary>
        /// Re-syncs bindings with the current scopes while a folder theme is active; with a
        /// built-in active it does nothing. It rebuilds from scratch when extensions exist, when
        /// the scope set differs from the bound set, or when any binding was disposed; otherwise it
        /// only refreshes existing bindings. Failures are reported through Status.
        /// </summary>
        public void RefreshControls()
        {
            if (_disposed || _refreshingControls || _busy || _catalog == null) return;
            if (!_catalog.TryGet(ActiveId, out var folder)) return;
            _refreshingControls = true;
            try
            {
                // A null yielded by the provider lands in this set but never in _boundScopes, so
                // it forces a rebuild.
                var scopes = new HashSet<VisualElement>(_scopes());
                var rebuild = _extensions != null || !_boundScopes.SetEquals(scopes);
                foreach (var lease in _leases) if (lease is PlayerThemeScopeBinding { IsDisposed: true })
                { rebuild = true; break; }
                if (rebuild)
                {
                    Release();
                    foreach (var scope in scopes) if (scope != null)
                    {
                        _leases.Add(new PlayerThemeScopeBinding(scope, folder.Manifest.Values)); _boundScopes.Add(scope);
                        if (_extensions != null)
                        {
                            // An asset failure releases everything bound in this pass and reports
                            // through Status.
                            if (!_extensions.TryApplyWithAssets(scope, folder, out var frameworkAssets, out var assetError))
                            { Release(); Status = assetError; return; }
                            _leases.Add(frameworkAssets);
                        }
                    }
                }
                if (!rebuild) foreach (var lease in _leases) if (lease is PlayerThemeScopeBinding binding) binding.Refresh();
            }
            catch (Exception exception)
            {
                Status = PlayerThemeReport.Failure(exception);
                try { Release(); } catch { Status += " Scope cleanup failed; contact the application developer."; }
            }
            finally { _refreshingControls = false; }
        }
        /// <summary>
        /// Synchronous copy with no rendered textures, so a baseline with vector image tokens or a
        /// vector icon fails and names the async variant.
        /// </summary>
        public bool TryCreateEditableCopy(string root, string name, VisualElement scope, out string folderName, out string error)
            => TryCreateEditableCopyCore(root, name, scope, null, out folderName, out error);
        /// <summary>
        /// Rasterizes the vector images the export needs, then runs the synchronous copy with those
        /// textures. Cancellation can come from the caller, from Dispose or from the scope
        /// detaching and is rethrown; other failures come back in the tuple. Textures rendered here
        /// are destroyed once the call ends.
        /// </summary>
        public async Task<(bool success, string folderName, string error)> CreateEditableCopyAsync(
            string root, string name, VisualElement scope, CancellationToken cancellation = default)
        {
            cancellation.ThrowIfCancellationRequested();
            // Captured before any await so a theme change during rendering can be detected
            // afterwards.
            var sourceId = ActiveId;
            if (_disposed || _busy || string.IsNullOrEmpty(sourceId) || scope == null || scope.panel == null)
                return (false, null, "Copy session or attached scope is unavailable.");
            var panel = scope.panel; var owned = new List<Texture2D>();
            var renderedImages = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
            Texture2D preview = null;
            using (var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                // Overwrites any earlier copy's source; the finally clears the field only while it
                // still points at this one.
                _copyCancellation = operation;
                EventCallback<DetachFromPanelEvent> detach = evt =>
                {
                    if (evt.target == scope) operation.Cancel();
                };
                scope.RegisterCallback(detach);
                try
                {
                    PlayerThemeFolder sourceFolder = null;
                    _catalog?.TryGet(sourceId, out sourceFolder);
                    WindowFrameTheme baseline = null;
                    // Same baseline rule as Apply, except a second match is rejected instead of
                    // taking the first.
                    foreach (var candidate in _builtIns) if (candidate != null && (sourceFolder != null
                        ? candidate.isDefault : candidate.StableId == sourceId))
                    {
                        if (baseline != null) return (false, null, "Ambiguous configured copy baseline. No files were written.");
                        baseline = candidate;
                    }
                    if (baseline == null || baseline.PreparedSnapshot == null)
                        return (false, null, "Copy baseline has no prepared values. Check the configured Theme Manager preparation report. No files were written.");
                    if (!baseline.PreparedSnapshot.TryGetValues(baseline.themeStyleSheet, out var values, out var sourceError))
                        return (false, null, sourceError);
                    // Held only across the awaits, so Refresh, Select and RefreshControls cannot
                    // swap the theme mid-render; it is cleared before the core call, which checks
                    // and sets it itself.
                    _busy = true;
                    try
                    {
                        var cache = new Dictionary<VectorImage, Texture2D>();
                        // Only image tokens the active folder does not override and whose baseline
                        // value is a vector are rendered, each with size argument 256.
                        foreach (var entry in PlayerThemeTokenCatalog.Entries)
                            if (entry.Kind == PlayerThemeTokenCatalog.ValueKind.Image
                                && (sourceFolder == null || !sourceFolder.Manifest.Values.TryGetTexture(entry.Token, out _))
                                && values.TryGetVector(entry.Token, out var vector))
                            {
                                operation.Token.ThrowIfCancellationRequested();
                                // The cache renders each distinct VectorImage once; tokens sharing
                                // a vector get the same texture, listed once in owned.
                                if (!cache.TryGetValue(vector, out var texture))
                                { texture = await PlayerThemeVectorRasterizer.RenderAsync(vector, 256, operation.Token); owned.Add(texture); cache.Add(vector, texture); }
                                renderedImages.Add(entry.Token, texture);
                            }
                        // For a built-in source, the vector icon reuses a texture already rendered
                        // for a token, since TryGetValue fills preview on a hit.
                        if (sourceFolder == null && baseline.vectorIcon != null && !cache.TryGetValue(baseline.vectorIcon, out preview))
                        { preview = await PlayerThemeVectorRasterizer.RenderAsync(baseline.vectorIcon, 256, operation.Token); owned.Add(preview); }
                    }
                    finally { _busy = false; }
                    operation.Token.ThrowIfCancellationRequested();
                    // Rechecked after the awaits: disposal, a different active theme or a move to
                    // another panel abandons the copy before any file is written.
                    if (_disposed || sourceId != ActiveId || scope.panel != panel)
                        return (false, null, "Copy source changed or detached during rendering. No files were written.");
                    var result = TryCreateEditableCopyCore(root, name, scope, preview, out var created, out var copyError, renderedImages);
                    return (result, created, copyError);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception exception)
                { return (false, null, $"Copy rendering failed ({exception.GetType().Name}). " + PlayerThemeReport.Failure(exception)); }
                finally
                {
                    if (_copyCancellation == operation) _copyCancellation = null;
                    scope.UnregisterCallback(detach);
                    // The core export is synchronous, so it has finished with these textures
                    // before they are destroyed.
                    foreach (var texture in owned) if (texture != null) UnityEngine.Object.Destroy(texture);
                }
            }
        }
        /// <summary>
        /// Merges the baseline's prepared values with the active folder's font and values plus any
        /// rendered images, exports them as a new theme folder under root, then rediscovers and
        /// selects it. Each failure before the export returns without writing; after export, a
        /// failed refresh or selection keeps the saved copy and says so.
        /// </summary>
        private bool TryCreateEditableCopyCore(string root, string name, VisualElement scope,
            Texture2D renderedPreview, out string folderName, out string error,
            IReadOnlyDictionary<string, Texture2D> renderedImages = null)
        {
            folderName = null; error = null;
            WindowFrameTelemetry.LogPlayerTheme("COPY_REQUEST", null, scope, true);
            if (_disposed || _busy || string.IsNullOrEmpty(ActiveId))
            { WindowFrameTelemetry.LogPlayerTheme("COPY_SESSION_NOT_READY", null, scope); error = "Theme session is not ready or another operation is in progress."; return false; }
            // Whitespace-only names fail as well as empty or over-long ones.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 100)
            { WindowFrameTelemetry.LogPlayerTheme("COPY_NAME_INVALID"); error = "Copy name requires 1–100 characters."; return false; }
            PlayerThemeFolder sourceFolder = null; _catalog?.TryGet(ActiveId, out sourceFolder);
            if (scope == null || scope.panel == null)
            {
                error = "Copy requires an attached theme scope. No files were written.";
                return false;
            }
            WindowFrameTheme baseline = null;
            // More than one matching built-in is rejected as ambiguous rather than taking the
            // first.
            foreach (var candidate in _builtIns) if (candidate != null && (sourceFolder != null
                ? candidate.isDefault : candidate.StableId == ActiveId))
            {
                if (baseline != null) { error = "Ambiguous configured copy baseline. No files were written."; return false; }
                baseline = candidate;
            }
            PlayerThemeValues values = null;
            if (baseline == null)
            {
                WindowFrameTelemetry.LogPlayerTheme("COPY_BASELINE_UNAVAILABLE", null, scope);
                error = "Copy unavailable: the selected built-in theme or configured player-theme default is missing. Check the application's theme configuration. No files were written.";
                return false;
            }
            if (baseline.PreparedSnapshot == null)
            {
                WindowFrameTelemetry.LogPlayerTheme("COPY_PREPARATION_MISSING", null, scope);
                error = sourceFolder != null
                    ? "Copy unavailable: the configured default theme has no prepared values. Prepare that default in Theme Manager and check its preparation report before building or entering Play Mode. No files were written."
                    : "Copy unavailable: the selected built-in theme has no prepared values. Prepare that theme in Theme Manager and check its preparation report before building or entering Play Mode. No files were written.";
                return false;
            }
            if (!baseline.PreparedSnapshot.TryGetValues(baseline.themeStyleSheet, out values, out error))
            {
                WindowFrameTelemetry.LogPlayerTheme("COPY_PREPARATION_INVALID", null, scope);
                error = PlayerThemeReport.PlainText((sourceFolder != null
                    ? "Copy unavailable: the configured default theme's prepared values are invalid. "
                    : "Copy unavailable: the selected built-in theme's prepared values are invalid. ") + error +
                    " Check the preparation report in Theme Manager. No files were written.");
                return false;
            }
            // The copy needs a prepared font id to export.
            if (values.FontId == null)
            {
                error = "Copy unavailable: font preparation is missing. Refresh the configured theme preparation before entering Play Mode or building. No files were written.";
                return false;
            }
            // Layering order: the active folder's font, then rendered textures, then the folder's
            // own colors, numbers and textures.
            if (sourceFolder is { Manifest: { Values: { FontId: { } activeFontId } } })
                values.SetFont(activeFontId, sourceFolder.Manifest.Values.Font);
            if (renderedImages != null) foreach (var image in renderedImages) values.SetTexture(image.Key, image.Value);
            if (sourceFolder != null)
                foreach (var entry in PlayerThemeTokenCatalog.Entries) switch (entry.Kind)
                {
                    case PlayerThemeTokenCatalog.ValueKind.Color when sourceFolder.Manifest.Values.TryGetColor(entry.Token, out var color):
                        values.SetColor(entry.Token, color); break;
                    case PlayerThemeTokenCatalog.ValueKind.Number when sourceFolder.Manifest.Values.TryGetNumber(entry.Token, out var number):
                        values.SetNumber(entry.Token, number); break;
                    case PlayerThemeTokenCatalog.ValueKind.Image when sourceFolder.Manifest.Values.TryGetTexture(entry.Token, out var texture):
                        values.SetTexture(entry.Token, texture); break;
                }
            // Any image still holding a vector here was neither rendered nor overridden, which
            // only the async path can handle.
            foreach (var entry in PlayerThemeTokenCatalog.Entries)
                if (entry.Kind == PlayerThemeTokenCatalog.ValueKind.Image && values.TryGetVector(entry.Token, out _))
                { error = $"Compiled vector image {entry.Key} requires {nameof(CreateEditableCopyAsync)}. No files were written."; return false; }
            WindowFrameTelemetry.LogPlayerTheme("PREPARED_SNAPSHOT_COMPLETE", null, scope, true, PlayerThemeTokenCatalog.Entries.Count);
            // Preview priority: rendered image, then the active folder's preview, then the
            // baseline's icon.
            var preview = renderedPreview != null ? renderedPreview
                : sourceFolder != null ? sourceFolder.Preview : baseline.icon;
            if (sourceFolder == null && baseline.vectorIcon != null && renderedPreview == null)
            {
                error = $"Vector preview requires {nameof(CreateEditableCopyAsync)}. No files were written."; return false;
            }
            // For a built-in source Apply left the extension definitions cleared, so they are
            // configured from the baseline values before export.
            if (sourceFolder == null && _extensions != null)
            {
                try { _extensions.ConfigurePreparedDefinitions(baseline.PreparedSnapshot, values); }
                catch (Exception exception) { error = PlayerThemeReport.Failure(exception); return false; }
            }
            var exportScope = scope;
            // With extensions, the export scope becomes the innermost configured scope on the same
            // panel that is scope itself or contains it. Example: A contains B and B contains
            // scope gives B in either order; a candidate that neither contains nor is contained by
            // the current pick fails as ambiguous.
            if (_extensions != null)
            {
                exportScope = null;
                foreach (var candidate in _scopes())
                {
                    if (candidate == null || candidate.panel != scope.panel) continue;
                    if (candidate != scope && !candidate.Contains(scope)) continue;
                    if (exportScope == null || exportScope.Contains(candidate)) exportScope = candidate;
                    else if (!candidate.Contains(exportScope))
                    {
                        error = "Copy has ambiguous application theme scopes. No files were written.";
                        return false;
                    }
                }
                if (exportScope == null)
                {
                    error = "Copy source is outside the configured application theme scopes. No files were written.";
                    return false;
                }
            }
            _busy = true;
            // Storage exceptions from creating the directory or exporting are turned into a
            // message instead of propagating.
            try { root = PlayerThemeFolder.EnsureDirectory(root); if (!PlayerThemeExporter.TryCreate(root, name, values, exportScope, _extensions, sourceFolder?.Manifest, preview, out folderName, out error)) { WindowFrameTelemetry.LogPlayerTheme("COPY_EXPORT_FAILED"); return false; } }
            catch (Exception exception) { WindowFrameTelemetry.LogPlayerTheme("COPY_STORAGE_FAILED"); error = PlayerThemeReport.Failure(exception); return false; }
            finally { _busy = false; }
            string createdId = null;
            // Refresh keeps the current theme, and the new folder is found by comparing full
            // directory paths ordinally.
            if (Refresh(root, ActiveId, -1, out error))
                foreach (var theme in _catalog.Themes)
                    if (string.Equals(theme.DirectoryPath, System.IO.Path.GetFullPath(System.IO.Path.Combine(root, folderName)), StringComparison.Ordinal))
                    { createdId = theme.Manifest.Id; break; }
            // Selecting the new folder makes it active and persists it; any failure keeps the
            // saved copy and asks for a manual reselect.
            if (createdId == null || !Select(createdId, out error)) { WindowFrameTelemetry.LogPlayerTheme("COPY_SAVED_SELECTION_FAILED"); error = PlayerThemeReport.PlainText("Copy was saved but could not be selected. Refresh and select it again. " + error); return false; }
            WindowFrameTelemetry.LogPlayerTheme("COPY_SELECTED", null, null, true);
            Status = "Editable copy created and selected. Open Theme Folder to edit theme.json, then refresh.";
            if (!string.IsNullOrEmpty(baseline.PreparedSnapshot.CopyLimitations))
                Status += "\n" + baseline.PreparedSnapshot.CopyLimitations;
            return true;
        }
        /// <summary>
        /// Disposes leases newest first, so each extension lease goes before its scope binding, and
        /// continues past failures. Both collections are cleared even when some disposals threw;
        /// those exceptions are then rethrown together as one AggregateException.
        /// </summary>
        private void Release()
        {
            var errors = new List<Exception>();
            for (var i = _leases.Count - 1; i >= 0; i--)
            {
                try { _leases[i].Dispose(); }
                catch (Exception exception) { errors.Add(exception); }
            }
            _leases.Clear();
            _boundScopes.Clear();
            if (errors.Count > 0) throw new AggregateException(errors);
        }
        /// <summary>
        /// Repeated calls do nothing. The catalog is disposed even if releasing leases throws, and
        /// that exception still propagates.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _copyCancellation?.Cancel();
            try { Release(); }
            finally { _catalog?.Dispose(); _catalog = null; }
        }
    }
}
