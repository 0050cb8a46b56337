#define WFW_TELEMETRY_ENABLED
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CALRERA.WindowFramework.Manipulators;
using CALRERA.WindowFramework.Telemetry;
using CALRERA.WindowFramework.Theming;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace CALRERA.WindowFramework
{
    [Serializable]
    [RequireComponent(typeof(UIDocument))]
    [HelpURL("https://www.vendor.example/window-framework-for-ui-toolkit")]
    public class WindowFrameController : MonoBehaviour
    {
        /// <summary>
        /// One cursor binding per theme scope element. The set is kept in step with
        /// GetPlayerThemeScopes.
        /// </summary>
        private readonly Dictionary<VisualElement, SplitViewCursorBinding> _splitViewCursors =
            new Dictionary<VisualElement, SplitViewCursorBinding>();

        private string _savedThemeId;
        /// <summary>
        /// -1 means no legacy index was loaded.
        /// </summary>
        private int _legacyThemeIndex = -1;
        private PlayerThemeRuntime _playerThemeRuntime;
        private PlayerThemeExtensionRegistry _configuredThemeExtensions;
        private bool _started;

        /// <summary>
        /// Configures typed theme extensions before Start initializes the theme session.
        /// The host supplies an already constructed registry and does not receive an engine.
        /// </summary>
        public void ConfigurePlayerThemeExtensions(PlayerThemeExtensionRegistry extensions)
        {
            if (extensions == null) throw new ArgumentNullException(nameof(extensions));
            // Start sets _started before initializing themes, so from Start onward the registry is
            // fixed for the lifetime of this controller.
            if (_started || _playerThemeRuntime != null)
                throw new InvalidOperationException("Configure extensions before controller Start and theme initialization.");
            // Passing the same registry again is a no-op. Only a different registry is rejected,
            // so repeated configuration from the same host is allowed.
            if (_configuredThemeExtensions != null && !ReferenceEquals(_configuredThemeExtensions, extensions))
                throw new InvalidOperationException("A different theme extension registry is already configured.");
            _configuredThemeExtensions = extensions;
        }
        public PlayerThemeRuntime PlayerThemeRuntime => _playerThemeRuntime;

        public bool InitializePlayerThemes(
            string folder,
            Func<IEnumerable<VisualElement>> scopes,
            out string error,
            PlayerThemeExtensionRegistry extensions = null)
        {
            if (themeData == null || RootElement == null)
            {
                error = "Theme data/controller root is not ready.";
                return false;
            }

            // A replacement registry is refused only once a session exists. Before that, the
            // passed registry wins and becomes the configured one below.
            if (extensions != null && !ReferenceEquals(extensions, _configuredThemeExtensions) &&
                _playerThemeRuntime != null)
            {
                error = "Theme session already initialized; extension registry cannot be replaced. Configure it before Start.";
                return false;
            }

            // An existing session is refreshed with the current display index. The legacy index
            // from the file is used only for the first resolution, further down.
            if (_playerThemeRuntime != null) return _playerThemeRuntime.Refresh(folder, _savedThemeId, ActiveThemeIndex, out error);
            if (extensions == null) extensions = _configuredThemeExtensions;
            _configuredThemeExtensions = extensions;

            // Captured before the runtime exists because the selection callback below overwrites
            // _savedThemeId, so the telemetry must compare the resolved id against what was loaded
            // and not against a value Refresh may already have replaced.
            var restoreOrigin = _savedThemeId;
            var runtime = new PlayerThemeRuntime(
                themeData.Themes,
                scopes,
                index => themeData.ApplyBuiltInTheme(index),
                id =>
                {
                    // Every theme selection made through the runtime is persisted immediately by
                    // rewriting the whole data file.
                    _savedThemeId = id;
                    SaveWindowFrameworkData();
                },
                extensions);
            // On first resolution the legacy saved index is the fallback when no saved id
            // resolves. It is -1 when the file had no data.
            if (!runtime.Refresh(folder, _savedThemeId, _legacyThemeIndex, out error))
            {
                WindowFrameTelemetry.LogPersistence("PLAYER_THEME_SELECTION_RESTORE_FAILED", restoreOrigin,
                    "RefreshFailed", WindowFrameSettingsData?.Count ?? 0, root: RootElement);
                // On failure the runtime is disposed and never stored, so _playerThemeRuntime
                // stays null and a later call can attempt initialization again.
                runtime.Dispose();
                return false;
            }
            _playerThemeRuntime = runtime;
            themeData.SetPlayerThemes(runtime);
            WindowFrameTelemetry.LogPersistence("PLAYER_THEME_SELECTION_RESTORED", runtime.ActiveId,
                string.IsNullOrEmpty(restoreOrigin) ? "ResolvedWithoutSavedId"
                    : string.Equals(restoreOrigin, runtime.ActiveId, StringComparison.Ordinal) ? "SavedIdMatched"
                        : "ResolvedDifferentId", WindowFrameSettingsData?.Count ?? 0, root: RootElement);
            return true;
        }

        void Start()
        {
            WindowFrameTelemetry.LogStartup("STARTUP_CONTROLLER_START", name);
            // Set before theme initialization so that ConfigurePlayerThemeExtensions rejects calls
            // made from inside it.
            _started = true;
            InitializeConfiguredThemes();
        }

        /// <summary>
        /// Builds the player-theme registry and applies the resolved active theme before other managers run.
        /// Runs once per controller instance, on first Start. A theme is session-scoped by design: a second
        /// initialization that could actually replace the active theme is a programming error, not a runtime state.
        /// </summary>
        void InitializeConfiguredThemes()
        {
            // Silent no-op when prerequisites are missing or a session already exists, so a
            // repeated Start or a manual InitializePlayerThemes call never builds a second
            // runtime.
            if (themeData == null || RootElement == null || _playerThemeRuntime != null) return;

            var themeStart = Time.realtimeSinceStartupAsDouble;
            WindowFrameTelemetry.LogStartup("STARTUP_THEME_SESSION_BEGIN", name);
            // A null folder is passed when player themes are disabled.
            var folder = themeData.PlayerThemesEnabled
                ? Path.Combine(Application.persistentDataPath, themeData.PlayerThemesFolderName)
                : null;
            string error;
            bool initialized = InitializePlayerThemes(folder, GetPlayerThemeScopes, out error, _configuredThemeExtensions);
            WindowFrameTelemetry.LogStartup("STARTUP_THEME_SESSION_END", name, themeStart, initialized ? "Ready" : "Failed");
            if (!initialized) Debug.LogError(error);
        }

        IEnumerable<VisualElement> GetPlayerThemeScopes()
        {
            if (RootElement == null) yield break;
            if (themeData == null) yield break;
            if (themeData.ThemeApplyMethod == ThemeApplyMethods.ParentPanel)
            {
                // A detached root has no panel, so the root itself becomes the scope until it is
                // attached.
                yield return RootElement.panel != null ? RootElement.panel.visualTree : RootElement;
            }
            else if (themeData.ThemeApplyMethod == ThemeApplyMethods.AllPanels)
            {
                var documents = FindObjectsByType<UIDocument>(FindObjectsInactive.Exclude);
                var seen = new HashSet<VisualElement>();
                foreach (var doc in documents)
                {
                    if (doc.rootVisualElement == null) continue;
                    var tree = doc.rootVisualElement.panel != null
                        ? doc.rootVisualElement.panel.visualTree
                        : doc.rootVisualElement;
                    // Several documents can share one panel and so the same visual tree. The set
                    // ensures each tree is yielded only once.
                    if (!seen.Add(tree)) continue;
                    yield return tree;
                }
            }
            else
            {
                // Top-level frames only (nested/child frames are reached through their parent
                // frame's own scope — selecting every frame would apply each theme register twice,
                // which is the same value but wasted work and a needless change notification).
                foreach (var frame in ActiveWindowFrames)
                {
                    var nested = false;
                    for (VisualElement p = frame.parent; p != null; p = p.parent)
                        if (p is WindowFrame) { nested = true; break; }
                    if (!nested) yield return frame;
                }
                if (WindowFrameTooltip != null) yield return WindowFrameTooltip;
                // ToList takes a snapshot so callers can change the tree while iterating the
                // yielded scopes.
                foreach (var menu in RootElement.Query(className: "context-menu").ToList()) yield return menu;
            }
        }

        void RefreshSplitViewCursors()
        {
            // The binding keys are kept equal to the current scope set: a binding is dropped when
            // its scope leaves the set or it was disposed elsewhere, and new scopes get a fresh
            // binding.
            var scopes = new HashSet<VisualElement>(GetPlayerThemeScopes());
            var stale = new List<VisualElement>();
            // Stale keys are collected first because a Dictionary cannot be modified while it is
            // being enumerated.
            foreach (var existing in _splitViewCursors)
            {
                if (!scopes.Contains(existing.Key) || existing.Value.IsDisposed) stale.Add(existing.Key);
            }
            foreach (var scope in stale)
            {
                _splitViewCursors[scope].Dispose();
                _splitViewCursors.Remove(scope);
            }
            foreach (var scope in scopes)
            {
                if (scope != null && !_splitViewCursors.ContainsKey(scope))
                    _splitViewCursors.Add(scope, new SplitViewCursorBinding(scope));
            }
        }

        // Singleton instance for easy access
        public static WindowFrameController Instance { get; private set; }
        [NonSerialized]
        public VisualElement RootElement;

        // Modal windows are owned by the existing primary document. The controller does not create
        // another document, panel or backdrop host; tooltips remain above and independent.
        WindowFrameModalHost _modalHost;
        public WindowFrame ActiveModalWindow => _modalHost?.Top;
        public void ShowModal(WindowFrame window, VisualElement initialFocus = null, bool dismissOnBackdrop = false)
        {
            // Throws rather than queueing: a modal needs an attached panel to take focus and block
            // input.
            if (!isActiveAndEnabled || RootElement == null || RootElement.panel == null)
                throw new InvalidOperationException("Modal presentation requires an active controller with an attached windowing document.");
            // The host is created on demand and again after OnDisable disposed it, so modal state
            // does not survive a disable/enable cycle.
            if (_modalHost == null || _modalHost.IsDisposed)
                _modalHost = new WindowFrameModalHost(this, RootElement);
            _modalHost.Show(window, initialFocus, dismissOnBackdrop);
            // A card can become the new top modal without switching windows.
            _playerThemeRuntime?.RefreshControls();
        }
        /// <summary>
        /// Presents a framework-owned card as one keyboard-focusable modal. Card content,
        /// ordering, close policy and per-card focus/backdrop response are separated: Escape or
        /// the title button closes and releases the owned modal window; backdrop only focuses.
        /// </summary>
        public void ShowModal(CardElement card, VisualElement initialFocus = null)
        {
            if (!isActiveAndEnabled || RootElement == null || RootElement.panel == null)
                throw new InvalidOperationException("Modal presentation requires an active controller with an attached windowing document.");
            if (card == null) throw new ArgumentNullException(nameof(card));

            // If the top modal is already a card window, the card is stacked into it instead of
            // opening a second modal window.
            if (_modalHost?.Top is WindowModal existing) existing.AddCard(card, initialFocus);
            else
            {
                var window = new WindowModal();
                window.AddCard(card, initialFocus);
                ShowModal(window, dismissOnBackdrop: false);
            }
            _playerThemeRuntime?.RefreshControls();
        }
        public bool RemoveModalCard(CardElement card)
        {
            var window = _modalHost?.Top as WindowModal;
            // False when no modal is open or the top modal is not a card window.
            return window != null && window.RemoveCard(card);
        }
        public CardElement ActiveModalCard => (_modalHost?.Top as WindowModal)?.ActiveCard;
        public void CloseActiveModal() { _modalHost?.CloseActive(); }
        public void CloseAllModals() { _modalHost?.CloseAll(); }
        public bool CancelPendingModal(WindowFrame window)
            => _modalHost != null && _modalHost.CancelPending(window);
        /// <summary>
        /// With no host, no modal is active and every target is allowed.
        /// </summary>
        internal bool AllowsModalInteraction(VisualElement target)
            => _modalHost == null || _modalHost.Allows(target);
        // Modal ownership alone blocks framework window input. Only the security overlay's own
        // synthetic event may pass, and only while that specific overlay is active.
        internal bool RegisterModalOverlay(VisualElement overlay, VisualElement target)
            => _modalHost == null || _modalHost.RegisterOverlay(overlay, target);
        /// <summary>
        /// No-op when no modal host exists.
        /// </summary>
        internal void ReleaseHiddenModal(WindowFrame window) { _modalHost?.OnWindowHidden(window); }


        public static VisualElement UIRoot => Instance?.RootElement; // Access the root element of the window framework UI

        // Event to notify theme changes
        // Passes the new theme stylesheet and the list of current stylesheets to observers.
        // This allows observers to react to theme changes without needing to know the specifics of the theme data or how the current stylesheet is determined.
        public static event Action<List<StyleSheet>, List<StyleSheet>> OnThemeChanged;

        // Property to get all active window frames in the UI
        public List<WindowFrame> ActiveWindowFrames => RootElement == null ? new List<WindowFrame>() : RootElement.Query<WindowFrame>().ToList();  // Convert query to a list after getting results

        // The authored single managing document. All framework UI (WindowFrames, tooltip,
        // context menus, settings/debug windows, player-theme registry) lives inside this
        // document's one UIToolkit tree; no additional documents, panels or scene cameras are
        // created by the framework for this element.
        [SerializeField, Tooltip("Single managed windowing layer. Configure its document/panel sorting above application UI. Retrieved from this GameObject if unassigned.")]
        private UIDocument uiDocument;
        [SerializeField, Tooltip("Retained references only; not additional window hosts. The linked primary UIDocument is the single windowing layer.")]
        private List<UIDocument> uiDocuments = new List<UIDocument>();
        InputAction _clickAction;

        [SerializeField, Tooltip("The theme data to use for the window framework.\nThis will be used to set the current theme and stylesheets for the windows.")]
        public WindowFrameThemeData themeData;
        /// <summary>
        /// Without theme data the list holds only the default stylesheet, which may itself be null.
        /// </summary>
        public List<StyleSheet> CurrentThemeStylesheets => themeData == null ? new List<StyleSheet> { DefaultStylesheet } : BuildSheetList();
        public StyleSheet CurrentStylesheet => themeData == null ? defaultStyleSheet : themeData.CurrentStylesheet;
        public int ActiveThemeIndex => themeData == null ? 0 : themeData.ActiveThemeIndex;
        public string SavedThemeId => _savedThemeId;
        [SerializeField]
        private StyleSheet defaultStyleSheet;
        [Tooltip("Default Stylesheet to use if Themes are not enabled or no theme is set.\nThis will return the set default if Themes are enabled")]
        public StyleSheet DefaultStylesheet { get => defaultStyleSheet; set => defaultStyleSheet = value; }
        [SerializeField]
        private StyleSheet globalStyleSheet;
        [Tooltip("Global <b>TSS</b> or <b>USS</b> Stylesheet to apply for all themes.\nUsing a <b>TSS (Unity Theme)</b> allows for multiple stylesheets to be applied at once.\n\nUsing a <b>USS (StyleSheet)</b> allows for only the single stylesheet to be applied.\n\nThis will be added to all windows even when only unsing the default")]
        public StyleSheet GlobalStylesheet { get => globalStyleSheet; set => globalStyleSheet = value; }
        private List<StyleSheet> _appliedStylesheets = new List<StyleSheet>();
        [SerializeField]
        private GlobalsLoadOrder globalsLoadOrder;
        [Tooltip("The load Order of the <b>Global StyleSheet</b>.\nThis will be used to determine the Order in which the global stylesheet is loaded.\n\n<b>First</b> - Loads the globals stylesheet (if defined) then the theme stylesheet\n\n<b>Last</b> - Loads the theme stylesheets then the global stylesheet (if defined)")]
        public GlobalsLoadOrder GlobalsLoadOrder { get => globalsLoadOrder; set => globalsLoadOrder = value; }
        [NonSerialized]
        public Dictionary<string, WindowFrameData> WindowFrameSettingsData = new Dictionary<string, WindowFrameData>();
        [SerializeField, Tooltip("Developer-owned window-memory policy. Theme settings, saved player data and preference resets cannot change this setting.")]
        private bool memoryEnabled = true;
        [SerializeField, Tooltip("Filename for storing window framework data in the persistent data folder")]
        private string dataFileName = "WindowFrameData.json";
        /// <summary>
        /// Static, so the tooltip reference is shared by every controller instance.
        /// </summary>
        private static WindowFrameTooltip _windowFrameTooltip;
        public static WindowFrameTooltip WindowFrameTooltip
        {
            get
            {
                return _windowFrameTooltip;
            }

            set
            {
                _windowFrameTooltip = value;
            }
        }
        [SerializeField]
        private bool _debugTelemetryEnabled;
        IDisposable _interactionTelemetry;
        double _startupPreviousUpdate;
        int _startupUpdateSamples;
        bool _themeControlsRefreshPending;

        // Calculated properties for runtime settings (not serialized)
        public bool TooltipsActive
        {
            get
            {
                // Stored as the text of bool.ToString, "True" or "False", and read back with
                // bool.Parse.
                bool defValue = themeData != null ? themeData.defaultTooltipsEnabled : true;

                var tooltipsActive = bool.Parse(PlayerPrefs.GetString("WFW_TOOLTIPS_ENABLED", defValue.ToString()));

                if (tooltipsActive)
                {
                    WindowFrameTooltip tooltip = null;
                    if (WindowFrameTooltip == null)
                    {
                        if (Instance)
                        {
                            // Rediscovers an existing tooltip in the tree after the static
                            // reference was cleared.
                            tooltip = RootElement.Q<WindowFrameTooltip>();
                        }
                    }

                    if (tooltip != null)
                    {
                        WindowFrameTooltip = tooltip;
                    }
                }
                return tooltipsActive;
            }
            set
            {
                PlayerPrefs.SetString("WFW_TOOLTIPS_ENABLED", value.ToString());
                if (!value)
                {
                    // Turning tooltips off drops the static reference. The tooltip element stays
                    // in the tree until Update finds it again on re-enable.
                    WindowFrameTooltip = null;
                }
            }
        }
        // The following properties are not serialized, but we use the theme data to determine defaults if available   
        public float TooltipShowDelay
        {
            get
            {
                float defValue = themeData != null ? themeData.defaultTooltipShowDelay : 2.0f;
                return PlayerPrefs.GetFloat("WFW_TOOLTIP_SHOWDELAY", defValue);
            }
            set { PlayerPrefs.SetFloat("WFW_TOOLTIP_SHOWDELAY", value); }
        }
        public float TooltipFadeDelay
        {
            get
            {
                float defValue = themeData != null ? themeData.defaultTooltipFadeDelay : 0.75f;
                return PlayerPrefs.GetFloat("WFW_TOOLTIP_FADEDELAY", defValue);
            }
            set { PlayerPrefs.SetFloat("WFW_TOOLTIP_FADEDELAY", value); }
        }
        public TooltipFadeType TooltipFadeType
        {
            get
            {
                int defValue = themeData != null ? (int)themeData.defaultTooltipFadeType : (int)TooltipFadeType.FadeInAndOut;
                return (TooltipFadeType)PlayerPrefs.GetInt("WFW_TOOLTIP_FADETYPE", defValue);
            }
            set { PlayerPrefs.SetInt("WFW_TOOLTIP_FADETYPE", (int)value); }
        }
        public float TooltipFadeTime
        {
            get
            {
                float defValue = themeData != null ? themeData.defaultTooltipFadeTime : 0.5f;
                return PlayerPrefs.GetFloat("WFW_TOOLTIP_FADETIME", defValue);
            }
            set { PlayerPrefs.SetFloat("WFW_TOOLTIP_FADETIME", value); }
        }
        public float ContextMenuFadeDelay
        {
            get
            {
                float defValue = themeData != null ? themeData.defaultContextMenuFadeDelay : 0.75f;
                return PlayerPrefs.GetFloat("WFW_CONTEXTMENU_FADEDELAY", defValue);
            }
            // Stored in the 0–5 s range. For example, 7 is saved as 5 and -1 as 0.
            set { value = Mathf.Clamp(value, 0f, 5f);
                PlayerPrefs.SetFloat("WFW_CONTEXTMENU_FADEDELAY", value);
            }
        }
        public float ContextMenuFadeTime
        {
            get
            {
                float defValue = themeData != null ? themeData.defaultContextMenuFadeTime : 0.5f;
                return PlayerPrefs.GetFloat("WFW_CONTEXTMENU_FADETIME", defValue);
            }
            // Stored in the 0–3 s range. For example, 4.2 is saved as 3.
            set { value = Mathf.Clamp(value, 0f, 3f);
                PlayerPrefs.SetFloat("WFW_CONTEXTMENU_FADETIME", value);
            }
        }
        /// <summary>
        /// Gates recording, lookup and restore of window memory. It is not reset by ResetSettings
        /// or ClearPreferences.
        /// </summary>
        public bool MemoryEnabled
        {
            get { return memoryEnabled; }
            set { memoryEnabled = value; }
        }

        public bool DebugTelemetryEnabled
        {
            get => _debugTelemetryEnabled;
            set
            {
                _debugTelemetryEnabled = value;
                // Telemetry enablement is a static flag, so this toggles it for the whole process.
                WindowFrameTelemetry.Enabled = value;
            }
        }

        void Awake()
        {
            // Singleton check; if another instance exists, destroy this one
            if (Instance)
            {
                if (Application.isPlaying)
                {
                    Destroy(gameObject);
                    return;
                }

                DestroyImmediate(gameObject);
                return;
            }

            Instance = this;
            // The controller outlives scene loads, which is why a scene unload closes the tooltip.
            if (Application.isPlaying) DontDestroyOnLoad(gameObject);

            WindowFrameTelemetry.Enabled = _debugTelemetryEnabled;
            var awakeStart = Time.realtimeSinceStartupAsDouble;
            WindowFrameTelemetry.LogStartup("STARTUP_CONTROLLER_AWAKE_BEGIN", name);
            var persistenceStart = Time.realtimeSinceStartupAsDouble;
            // Load settings from file at startup
            LoadWindowFrameworkData();
            WindowFrameTelemetry.LogStartup("STARTUP_PERSISTENCE_COMPLETE", name, persistenceStart);

            // Assign the UIDocument and root VisualElement
            if (uiDocument == null)
            {
                TryGetComponent(out uiDocument);
            }

            // Assumes a UIDocument exists, which RequireComponent normally guarantees.
            RootElement = uiDocument.rootVisualElement;

            // The root fills the document so absolutely positioned windows can use the whole
            // screen.
            RootElement.style.flexGrow = 1; // Ensure root element grows to fill the UIDocument

            WindowFrameTelemetry.LogStartup("STARTUP_ROOT_READY", name, awakeStart);

            // Initialize and apply the tooltip instance
            var tooltipStart = Time.realtimeSinceStartupAsDouble;
            // The tooltip belongs to the root so it shares the document's panel and draw order.
            WindowFrameTooltip = new WindowFrameTooltip();
            RootElement.Add(WindowFrameTooltip);

            ApplyTooltips();
            WindowFrameTelemetry.LogStartup("STARTUP_TOOLTIPS_COMPLETE", name, tooltipStart);
            WindowFrameTelemetry.LogStartup("STARTUP_CONTROLLER_AWAKE_END", name, awakeStart);

        }

        private void OnEnable()
        {
            // The previous observer is disposed first so re-enabling never stacks two interaction
            // observers.
            _interactionTelemetry?.Dispose();
            _interactionTelemetry = RootElement == null ? null : WindowFrameTelemetry.ObserveInteractions(RootElement);

            // Subscribe to theme data change events
            if (themeData)
            {
                themeData.OnThemeChanged += HandleThemeChanged;
            }
            else
            {
                // If no theme data is assigned, use the default stylesheet
                Debug.LogWarning("No theme data available. Using default stylesheet. If this is not the desired behavior, ensure theme data is assigned in the inspector OR (if using Addressables) ensure that it has been configured in the Theme Manager window.");
                if (!defaultStyleSheet)
                {
                    Debug.LogError("Default StyleSheet is not set in the WindowFrameController. Please assign a default stylesheet or theme in the inspector.\nIf using Addressables, then make sure it has been configured correctly");
                }
            }

            // Subscribe to window frame added/removed events to manage active targets
            WindowFrame.OnWindowFrameAdded += HandleWindowFrameAdded;
            WindowFrame.OnWindowFrameRemoved += HandleWindowFrameRemoved;

            SceneManager.sceneUnloaded += HandleSceneUnloaded;

            // Register to handle input for focus and clicks
            if (RootElement != null)
            {
                // TrickleDown, so the active-window focus decision is made on the container
                // before the pointer event reaches any control (slider, button, drag handle).
                RootElement.RegisterCallback<PointerDownEvent>(HandleRootPointerDown, TrickleDown.TrickleDown);
                RootElement.RegisterCallback<AttachToPanelEvent>(HandleThemeControlAttached, TrickleDown.TrickleDown);
                RootElement.RegisterCallback<DetachFromPanelEvent>(HandleThemeControlDetached, TrickleDown.TrickleDown);
            }


            // Initial application of theme stylesheets
            if (CurrentStylesheet != null) HandleThemeChanged(ActiveThemeIndex, CurrentStylesheet);
        }
        void Update()
        {
            if (!Application.isPlaying) return;
            // Only the first ten updates are logged. The first sample passes -1 because there is
            // no previous update time yet.
            if (_startupUpdateSamples < 10 && WindowFrameTelemetry.Enabled)
            {
                WindowFrameTelemetry.LogStartup("STARTUP_FRAME_UPDATE", name, _startupPreviousUpdate > 0 ? _startupPreviousUpdate : -1);
                _startupPreviousUpdate = Time.realtimeSinceStartupAsDouble;
                _startupUpdateSamples++;
            }
            // The getter reads PlayerPrefs every frame, so a preference change takes effect
            // without a restart.
            if (TooltipsActive)
            {
                // The tooltip is rediscovered or recreated here after TooltipsActive was switched
                // off and on, which clears the static reference.
                if (WindowFrameTooltip == null)
                {
                    WindowFrameTooltip = RootElement.Q<WindowFrameTooltip>();
                    if (WindowFrameTooltip == null)
                    {
                        WindowFrameTooltip = new WindowFrameTooltip();
                        RootElement.Add(WindowFrameTooltip);
                    }
                }
                if (WindowFrameTooltip.resolvedStyle.visibility != Visibility.Hidden)
                {
                    // A tooltip whose target has left the panel is closed instead of being left
                    // floating. Otherwise it is raised above windows added since it opened.
                    if (WindowFrameTooltip.CurrentTarget != null && WindowFrameTooltip.CurrentTarget.panel == null)
                        WindowFrameTooltip.CloseNow();
                    else WindowFrameTooltip.BringToFront();
                }
            }

            // Recovers the root if it was lost, for example when the document rebuilt its tree.
            if (RootElement == null)
            {
                TryGetComponent(out uiDocument);
                if (uiDocument)
                {
                    RootElement = uiDocument.rootVisualElement;
                }
            }

            // The top modal is kept in front each frame. An open tooltip stays above it only while
            // its target is inside what the modal allows. Otherwise it is closed.
            _modalHost?.KeepTopInFront();
            if (_modalHost?.Top != null && _windowFrameTooltip != null && _windowFrameTooltip.IsOpen)
            {
                if (!_modalHost.Allows(_windowFrameTooltip.CurrentTarget)) _windowFrameTooltip.CloseNow();
                else _windowFrameTooltip.BringToFront();
            }
        }

        void OnDisable()
        {
            _interactionTelemetry?.Dispose();
            _interactionTelemetry = null;

            // Disposing the host here releases modal input blocking while the controller is
            // disabled.
            _modalHost?.Dispose();
            _modalHost = null;
            foreach (var binding in _splitViewCursors.Values) binding.Dispose();
            _splitViewCursors.Clear();

            // Unsubscribe from theme data change event
            if (themeData)
            {
                themeData.OnThemeChanged -= HandleThemeChanged;
            }

            // Unsubscribe from window frame events
            WindowFrame.OnWindowFrameAdded -= HandleWindowFrameAdded;
            WindowFrame.OnWindowFrameRemoved -= HandleWindowFrameRemoved;

            SceneManager.sceneUnloaded -= HandleSceneUnloaded;

            if (RootElement != null)
            {
                RootElement.UnregisterCallback<PointerDownEvent>(HandleRootPointerDown, TrickleDown.TrickleDown);
                RootElement.UnregisterCallback<AttachToPanelEvent>(HandleThemeControlAttached, TrickleDown.TrickleDown);
                RootElement.UnregisterCallback<DetachFromPanelEvent>(HandleThemeControlDetached, TrickleDown.TrickleDown);
            }
        }

        void HandleSceneUnloaded(Scene scene)
        {
            WindowFrameTooltip?.CloseNow();
        }

        void HandleThemeControlAttached(AttachToPanelEvent evt)
        {
            // UIElements reports the Active selection while templates are still being
            // assembled. Defer once after attachment so every control receives one final,
            // player-visible state. Pointer commits never wait for thumb animation.
            ScheduleThemeControlsRefresh();
        }

        void HandleThemeControlDetached(DetachFromPanelEvent evt)
        {
            ScheduleThemeControlsRefresh();
        }

        internal void ScheduleThemeControlsRefresh()
        {
            // The pending flag coalesces every attach and detach in a frame into one refresh.
            // Without a theme session there is nothing to refresh.
            if (_themeControlsRefreshPending || RootElement == null || _playerThemeRuntime == null) return;
            _themeControlsRefreshPending = true;
            var scheduledAt = Time.realtimeSinceStartupAsDouble;
            WindowFrameTelemetry.LogStartup("STARTUP_CONTROL_REFRESH_SCHEDULED", name);
            // Startup sometimes needs a single UIToolkit/frame boundary before style maps,
            // thumbs and field binding are complete. Coalesce all attach-initiated refreshes into
            // one such boundary and never read definition.selected directly; the player runtime's
            // definition index and behavioral closure remain authoritative.
            RootElement.schedule.Execute(() =>
            {
                // Cleared before the liveness check so that a later attach can schedule again even
                // if this run bails out.
                _themeControlsRefreshPending = false;
                // Unity's overloaded equality makes this true for a destroyed component whose
                // managed object still exists.
                if (this == null || !isActiveAndEnabled) return;
                WindowFrameTelemetry.LogStartup("STARTUP_CONTROL_REFRESH_DISPATCHED", name, scheduledAt);
                var started = Time.realtimeSinceStartupAsDouble;
                try
                {
                    RefreshSplitViewCursors();
                    _playerThemeRuntime?.RefreshControls();
                }
                finally { WindowFrameTelemetry.LogStartup("STARTUP_CONTROL_REFRESH_END", name, started); }
            });
        }

        void HandleRootPointerDown(PointerDownEvent evt)
        {
            // Root bubble listeners are not a reliable dismissal backstop for the tooltip.
            // Evaluate the current hit target at capture.
            if (WindowFrameTooltip != null && WindowFrameTooltip.IsOpen)
            {
                var tooltipTarget = WindowFrameTooltip.CurrentTarget;
                var hitTarget = evt.target as VisualElement;
                // The tooltip closes only when the press lands outside its target and the target's
                // descendants. A press on the target itself keeps it open.
                if (tooltipTarget != null && hitTarget != null &&
                    !ReferenceEquals(hitTarget, tooltipTarget) && !tooltipTarget.Contains(hitTarget))
                {
                    WindowFrameTooltip.CloseNow();
                }
            }
        }


        void OnDestroy()
        {
            // A duplicate that Awake destroyed loaded no data and owns no theme session, so it
            // leaves the save file and the shared theme data to the live controller.
            if (Instance != this) return;
            // clean up player themes
            if (themeData != null && themeData.playerThemesEnabled) themeData.CleanPlayerThemes();

            // Unsubscribe from theme data change event
            if (themeData)
            {
                themeData.OnThemeChanged -= HandleThemeChanged;
            }

            // Unsubscribe from window frame events
            WindowFrame.OnWindowFrameAdded -= HandleWindowFrameAdded;
            WindowFrame.OnWindowFrameRemoved -= HandleWindowFrameRemoved;

            // The link is cleared only if theme data still points at this controller's runtime, so
            // another owner's runtime is left attached.
            if (themeData != null && ReferenceEquals(themeData.PlayerThemes, _playerThemeRuntime))
                themeData.SetPlayerThemes(null);
            _playerThemeRuntime?.Dispose();
            _playerThemeRuntime = null;

            foreach (var binding in _splitViewCursors.Values) binding.Dispose();
            _splitViewCursors.Clear();

            // Final save so layout and theme changes since the last write persist on destroy.
            SaveWindowFrameworkData();

            // Clear the singleton reference if this instance is being destroyed
            if (Instance == this)
            {
                Instance = null;
            }
        }
        public static void ApplyTooltips(VisualElement root)
        {
            if (!Instance) return;

            bool defValue = Instance.themeData != null ? Instance.themeData.defaultTooltipsEnabled : true;


            bool tooltipsActive = bool.Parse(PlayerPrefs.GetString("WFW_TOOLTIPS_ENABLED", defValue.ToString()));


            // Disabled tooltips only stop new manipulators. Manipulators already added are not
            // removed.
            if (!tooltipsActive)
                return;

            root.Query<VisualElement>()
                .Where(element => !string.IsNullOrEmpty(element.tooltip))
                .ForEach(element =>
                {
                    // userData is used as the marker so each element gets at most one manipulator.
                    // An element whose userData held anything else has it replaced by the marker.
                    if (element.userData?.ToString() != "hasTooltipManipulator")
                    {
                        element.AddManipulator(new TooltipManipulator());
                        element.userData = "hasTooltipManipulator";
                    }
                });
        }

        public static void ApplyTooltips()
        {
            if (!Instance) return;

            if (Instance.themeData)
            {
                var method = Instance.themeData.ThemeApplyMethod;
                // AllPanels covers every active document in the scene. The other modes only cover
                // this controller's root.
                if (method == ThemeApplyMethods.AllPanels)
                {
                    foreach (var uiDoc in Object.FindObjectsByType<UIDocument>(FindObjectsInactive.Exclude))
                    {
                        ApplyTooltips(uiDoc.rootVisualElement);
                    }
                }
                else
                {
                    ApplyTooltips(Instance.RootElement);
                }

            }
            else
            {
                ApplyTooltips(Instance.RootElement);
            }
            // Requires RootElement to be set.
            Instance.RootElement.MarkDirtyRepaint();
        }

        // Method to open the settings window
        public void OpenSettingsWindow()
        {
            using var _ = WindowFrameTelemetry.Measure(
                "SETTINGS_WINDOW_OPEN", TelemetryChannel.WindowGeometry, nameof(WindowFrameController));
            RootElement.Add(new WindowFrameSettingsView());
        }

        /// <summary>
        /// Loads the window framework data from a JSON file in the persistent data path.
        /// If the file doesn't exist, it initializes default values.
        /// </summary>
        private void LoadWindowFrameworkData()
        {
            using var _ = WindowFrameTelemetry.Measure(
                "PERSISTENCE_LOAD", TelemetryChannel.WindowGeometry, nameof(WindowFrameController));
            string filePath = Application.persistentDataPath + "/" + dataFileName;
            if (File.Exists(filePath))
            {
                try
                {
                    string jsonData = File.ReadAllText(filePath);
                    // Deserialize the JSON data into a WindowFrameworkData object
                    var data = JsonUtility.FromJson<WindowFrameworkData>(jsonData);
                    bool migrated = false;
                    // The raw text is checked for the key so that a file written before the field
                    // existed counts as legacy, whatever the deserialized field holds.
                    bool hasSchema = jsonData.Contains("\"schemaVersion\"");
                    if (data != null && (!hasSchema || data.schemaVersion < 2))
                    {
                        migrated = true;
                        // Migration does not keep snapping and docking values from a legacy file.
                        // They are reset to the theme defaults, or to the hard-coded defaults when
                        // no theme data is assigned.
                        data.schemaVersion = 2;
                        data.WindowSnappingEnabled = themeData != null ? themeData.defaultSnappingEnabled : true;
                        data.WindowSnapDistance = themeData != null ? themeData.defaultSnapDistance : 5f;
                        data.WindowSnapToScreen = themeData != null ? themeData.defaultSnapToScreen : true;
                        data.WindowSnapToWindows = themeData != null ? themeData.defaultSnapToWindows : true;
                        data.WindowDockingEnabled = themeData != null ? themeData.defaultDockingEnabled : true;
                        data.WindowTabDockingEnabled = themeData != null ? themeData.defaultTabDockingEnabled : true;
                        if (data.WindowFrameDataList != null)
                        {
                            foreach (var migratedEntry in data.WindowFrameDataList)
                                if (migratedEntry?.Value != null)
                                {
                                    if (migratedEntry.Value.dockedTabKeys == null)
                                        migratedEntry.Value.dockedTabKeys = new List<string>();
                                    // Legacy docking relationships are dropped, so every migrated
                                    // window is restored standalone with its first tab active.
                                    migratedEntry.Value.parentHostWindowKey = null;
                                    migratedEntry.Value.activeTabIndex = 0;
                                }
                        }
                    }

                    // Populate the WindowFrameSettingsData dictionary from the deserialized entries
                    if (data != null && data.WindowFrameDataList != null)
                    {
                        WindowFrameSettingsData = data.ToDictionary();
                        foreach (var savedFrame in WindowFrameSettingsData)
                            if (savedFrame.Value != null && savedFrame.Value.dockedTabKeys == null)
                                savedFrame.Value.dockedTabKeys = new List<string>();
                    }
                    else
                    {
                        // If no data is found, initialize it as a new dictionary
                        WindowFrameSettingsData = new Dictionary<string, WindowFrameData>();
                    }

                        // Apply saved preferences
                    if (data != null)
                    {
                        // On load the file is authoritative for the snapping and docking keys and
                        // overwrites whatever PlayerPrefs held for them.
                        PlayerPrefs.SetInt("WFW_WINDOW_SNAPPING_ENABLED", data.WindowSnappingEnabled ? 1 : 0);
                        PlayerPrefs.SetFloat("WFW_WINDOW_SNAP_DISTANCE", data.WindowSnapDistance);
                        PlayerPrefs.SetInt("WFW_WINDOW_SNAP_TO_SCREEN", data.WindowSnapToScreen ? 1 : 0);
                        PlayerPrefs.SetInt("WFW_WINDOW_SNAP_TO_WINDOWS", data.WindowSnapToWindows ? 1 : 0);
                        PlayerPrefs.SetInt("WFW_WINDOW_DOCKING_ENABLED", data.WindowDockingEnabled ? 1 : 0);
                        PlayerPrefs.SetInt("WFW_WINDOW_TAB_DOCKING_ENABLED", data.WindowTabDockingEnabled ? 1 : 0);
                    }

                    // Store the saved active theme id. Do not blindly apply a raw saved index
                    // before player themes are populated: this can restore an arbitrary built-in
                    // and erase an external/runtime theme selection. Theme indices are display
                    // state; identifiers are the durable player selection.
                    _savedThemeId = data?.ActiveThemeId;
                    _legacyThemeIndex = data?.ActiveThemeIndex ?? -1;
                    if (themeData) themeData.ActiveThemeIndex = _legacyThemeIndex;
                    WindowFrameTelemetry.LogPersistence("PERSISTENCE_LOADED", _savedThemeId,
                        data == null ? "NullData" : migrated ? "LoadedLegacyMigration" : "Loaded", WindowFrameSettingsData?.Count ?? 0, root: RootElement);
                    // The migrated file is written back at once, so migration runs only on the
                    // first load of a legacy file.
                    if (migrated) SaveWindowFrameworkData();
                }
                catch (Exception e)
                {
                    WindowFrameTelemetry.LogPersistence("PERSISTENCE_LOAD_FAILED", null, e.GetType().Name, WindowFrameSettingsData?.Count ?? 0, root: RootElement);
                    Debug.LogError("Failed to load window frame data from file, using defaults: " + e.Message);
                    SetDefaultValues();
                }
            }
            else
            {
                WindowFrameTelemetry.LogPersistence("PERSISTENCE_LOAD_MISSING", null, "UsingExistingDefaults", 0, root: RootElement);
                // With no data file, every preference, including tooltip and context-menu values,
                // is reset to defaults even if PlayerPrefs already held player values.
                SetDefaultValues();
            }
        }
        /// <summary>
        /// Saves the window framework data to a JSON file in the persistent data path.
        /// </summary>
        private void SaveWindowFrameworkData()
        {
            using var _ = WindowFrameTelemetry.Measure(
                "PERSISTENCE_SAVE", TelemetryChannel.WindowGeometry, nameof(WindowFrameController));
            var theme = themeData;
            bool defSnap = theme != null ? theme.defaultSnappingEnabled : true;
            float defDist = theme != null ? theme.defaultSnapDistance : 5f;
            bool defScreen = theme != null ? theme.defaultSnapToScreen : true;
            bool defWindows = theme != null ? theme.defaultSnapToWindows : true;
            bool defDocking = theme != null ? theme.defaultDockingEnabled : true;
            bool defTabDocking = theme != null ? theme.defaultTabDockingEnabled : true;

            var data = new WindowFrameworkData
            {
                schemaVersion = 2,
                ActiveThemeId = _savedThemeId
            };
            // Snapping and docking preferences go into the file from PlayerPrefs. Tooltip and
            // context-menu preferences are never written to the file and live only in PlayerPrefs.
            data.ActiveThemeIndex = themeData ? themeData.ActiveThemeIndex : 0;
            data.WindowSnappingEnabled = PlayerPrefs.GetInt("WFW_WINDOW_SNAPPING_ENABLED", defSnap ? 1 : 0) == 1;
            data.WindowSnapDistance = PlayerPrefs.GetFloat("WFW_WINDOW_SNAP_DISTANCE", defDist);
            data.WindowSnapToScreen = PlayerPrefs.GetInt("WFW_WINDOW_SNAP_TO_SCREEN", defScreen ? 1 : 0) == 1;
            data.WindowSnapToWindows = PlayerPrefs.GetInt("WFW_WINDOW_SNAP_TO_WINDOWS", defWindows ? 1 : 0) == 1;
            data.WindowDockingEnabled = PlayerPrefs.GetInt("WFW_WINDOW_DOCKING_ENABLED", defDocking ? 1 : 0) == 1;
            data.WindowTabDockingEnabled = PlayerPrefs.GetInt("WFW_WINDOW_TAB_DOCKING_ENABLED", defTabDocking ? 1 : 0) == 1;
            data.FromDictionary(WindowFrameSettingsData);

            // Serialize the data to JSON
            string json = JsonUtility.ToJson(data, true);

            // Write to file with the correct extension
            string filePath = Application.persistentDataPath + "/" + dataFileName;
            try
            {
                File.WriteAllText(filePath, json);
                WindowFrameTelemetry.LogPersistence("PERSISTENCE_SAVED", _savedThemeId, "Written", WindowFrameSettingsData?.Count ?? 0, root: RootElement);
            }
            catch (Exception e)
            {
                WindowFrameTelemetry.LogPersistence("PERSISTENCE_SAVE_FAILED", _savedThemeId, e.GetType().Name, WindowFrameSettingsData?.Count ?? 0, root: RootElement);
                Debug.LogError("Failed to save window frame data to file: " + e.Message);
            }
        }
        public void ResetSettings()
        {
            using var _ = WindowFrameTelemetry.Measure("SETTINGS_RESET", TelemetryChannel.WindowGeometry, nameof(WindowFrameController));
            // Theme first, then preferences. The saved window records are left untouched here.
            if (themeData) themeData.SetToDefaultTheme();
            SetDefaultValues();
        }
        public void ClearPreferences(bool forceAll = false)
        {
            // Windows close before the records are replaced, so anything recorded while they close
            // is discarded along with the rest.
            foreach (var window in ActiveWindowFrames)
                window?.CloseWindow(forceAll); // close all windows before clearing preferences
            
            // A new dictionary replaces the reference. Code holding the previous dictionary keeps
            // the old records.
            WindowFrameSettingsData = new Dictionary<string, WindowFrameData>();
            ResetSettings();
        }


        private void SetDefaultValues()
        {
            bool defSnap = themeData != null ? themeData.defaultSnappingEnabled : true;
            float defDist = themeData != null ? themeData.defaultSnapDistance : 5f;
            bool defScreen = themeData != null ? themeData.defaultSnapToScreen : true;
            bool defWindows = themeData != null ? themeData.defaultSnapToWindows : true;
            bool defDocky = themeData != null ? themeData.defaultDockingEnabled : true;
            bool defTabDocking = themeData != null ? themeData.defaultTabDockingEnabled : true;

            bool defTooltips = themeData != null ? themeData.defaultTooltipsEnabled : true;
            float defShow = themeData != null ? themeData.defaultTooltipShowDelay : 2.0f;
            float defDelay = themeData != null ? themeData.defaultTooltipFadeDelay : 0.75f;
            float defTime = themeData != null ? themeData.defaultTooltipFadeTime : 0.5f;
            float defCMDelay = themeData != null ? themeData.defaultContextMenuFadeDelay : 0.75f;
            float defCMTime = themeData != null ? themeData.defaultContextMenuFadeTime : 0.5f;
            TooltipFadeType defType = themeData != null ? themeData.defaultTooltipFadeType : TooltipFadeType.FadeInAndOut;

            PlayerPrefs.SetFloat("WFW_TOOLTIP_SHOWDELAY", defShow);
            PlayerPrefs.SetFloat("WFW_TOOLTIP_FADEDELAY", defDelay);
            PlayerPrefs.SetInt("WFW_TOOLTIP_FADETYPE", (int)defType);
            PlayerPrefs.SetFloat("WFW_TOOLTIP_FADETIME", defTime);
            PlayerPrefs.SetString("WFW_TOOLTIPS_ENABLED", defTooltips.ToString());
            PlayerPrefs.SetFloat("WFW_CONTEXTMENU_FADETIME", defCMTime);
            PlayerPrefs.SetFloat("WFW_CONTEXTMENU_FADEDELAY", defCMDelay);

            PlayerPrefs.SetInt("WFW_WINDOW_SNAPPING_ENABLED", defSnap ? 1 : 0);
            PlayerPrefs.SetFloat("WFW_WINDOW_SNAP_DISTANCE", defDist);
            PlayerPrefs.SetInt("WFW_WINDOW_SNAP_TO_SCREEN", defScreen ? 1 : 0);
            PlayerPrefs.SetInt("WFW_WINDOW_SNAP_TO_WINDOWS", defWindows ? 1 : 0);
            PlayerPrefs.SetInt("WFW_WINDOW_DOCKING_ENABLED", defDocky ? 1 : 0);
            PlayerPrefs.SetInt("WFW_WINDOW_TAB_DOCKING_ENABLED", defTabDocking ? 1 : 0);
        }

        public void ReopenWindows(float delay = 0.1f)
        {
            // Start a coroutine to reopen windows after a delay
            StartCoroutine(ReopenWindowsDelayed(delay));
        }

        private IEnumerator ReopenWindowsDelayed(float delay = 0.1f)
        {
            yield return new WaitForSeconds(delay);
            ReopenWindowsInternal();
        }

        public void ReopenWindowsInternal()
        {
            using var _ = WindowFrameTelemetry.Measure("WINDOW_MEMORY_RESTORE", TelemetryChannel.WindowGeometry, nameof(WindowFrameController));
            // With memory off nothing is restored, even if the file still holds records.
            if (!memoryEnabled) return;
            // Two passes: rebuild standalone windows and tab containers first, then re-dock
            // each host's remembered friends in recorded order. A friend may appear in the
            // dictionary before its host, so dock attaches must wait until every runtime
            // window exists — hence the keyed lookup table.
            var restored = new Dictionary<string, WindowFrame>();
            var dockLater = new List<WindowFrameData>();
            foreach (var entry in WindowFrameSettingsData)
            {
                var data = entry.Value;
                // Records without a type, or for windows that were closed, are skipped.
                if (string.IsNullOrEmpty(data.windowType) || !data.wasOpen) continue;
                // Type.GetType resolves a name that is not assembly-qualified only in the calling
                // assembly and mscorlib, so the stored type name must be resolvable that way.
                var type = Type.GetType(data.windowType);
                if (type == null) continue;
                // Activator.CreateInstance needs a public parameterless constructor. Types that
                // are not WindowFrame are skipped.
                if (Activator.CreateInstance(type) is not WindowFrame newWindowFrame) continue;

                // Copy over serializable properties
                newWindowFrame.WindowId = data.windowId;
                newWindowFrame.ParentObjectId = data.parentObjectId;
                newWindowFrame.Title = data.title;
                newWindowFrame.LockedToStartPosition = data.lockedToStartPosition;
                newWindowFrame.StartPosition = data.windowFrameStartPosition;
                newWindowFrame.Locked = data.locked;
                newWindowFrame.WindowMemoryEnabled = memoryEnabled;
                newWindowFrame.name = data.name;

                var key = entry.Key;
                restored[key] = newWindowFrame;
                if (data.dockedTabKeys != null && data.dockedTabKeys.Count > 0) dockLater.Add(data);
                // Only windows without a host join the root; docked friends are attached to
                // their host in the second pass.
                if (string.IsNullOrEmpty(data.parentHostWindowKey)) RootElement.Add(newWindowFrame);
            }

            foreach (var data in dockLater)
            {
                // The host is looked up under a key rebuilt from its fields as type|parent|id. For
                // example, windowType "Ns.InventoryWindow", parentObjectId "P1" and windowId "inv"
                // give "Ns.InventoryWindow|P1|inv". Records stored under any other key spelling
                // are not found as hosts, and their tabs are not docked.
                var hostKey = data.windowType + "|" + data.parentObjectId + "|" + data.windowId;
                if (!restored.TryGetValue(hostKey, out var host)) continue;
                foreach (var friendKey in data.dockedTabKeys)
                    if (restored.TryGetValue(friendKey, out var friend)) host.DockTab(friend);
                // An out-of-range saved tab index leaves the host on the tab it already shows.
                if (data.activeTabIndex >= 0 && data.activeTabIndex < host.NestedTabs.Count)
                    host.SwitchToTab(data.activeTabIndex);
            }
        }

        /// <summary>
        /// Sets the active window to new target
        /// </summary>
        /// <param name="newTarget">The window frame which will grab focus</param>
        public void SetActiveWindow(WindowFrame newTarget)
        {
            using var _ = WindowFrameTelemetry.Measure(
                "WINDOW_ACTIVATE", TelemetryChannel.WindowGeometry, newTarget?.GetType().Name ?? nameof(WindowFrameController));
            // A target detached before this runs is ignored, and focus is left as it was.
            if (newTarget != null && newTarget.panel == null) return; // the window was removed in the meantime
            // While a modal is open, every activation request is redirected to the top modal.
            if (_modalHost?.Top != null && !ReferenceEquals(newTarget, _modalHost.Top)) newTarget = _modalHost.Top;
            if (newTarget == null)
            {
                // A null target means "focus the foremost window". With no windows the call does
                // nothing.
                newTarget = FindFormostWindowFrame();
                if (newTarget == null) return;
            }

            // Every frame, nested ones included, is deactivated first so that exactly one window
            // ends up active.
            foreach (var window in ActiveWindowFrames)
            {
                if (window == null) continue;
                window.Active = false;
            }
            newTarget.Active = true; // This will trigger OnFocus in the WindowFrame
            newTarget.BringToFront(); // Bring to front to ensure it's the last element in RootElement
        }


        private WindowFrame FindActiveWindowFrame()
        {
            if (RootElement == null) return null;

            // Look for the window frame that is marked as Active
            var activeWindow = ActiveWindowFrames.ToList().FirstOrDefault(w => w.Active == true);
            if (activeWindow != null) return activeWindow;

            return null; // No active window found
        }

        private WindowFrame FindFormostWindowFrame()
        {
            if (RootElement == null) return null;

            // The last window frame in the hierarchy is the foremost one
            WindowFrame outWindow = null;
            var windows = ActiveWindowFrames.ToList();
            if (windows.Count > 0)
            {
                // Query returns frames in depth-first tree order, so the last entry is the last
                // frame in the hierarchy, which can be a nested frame.
                outWindow = windows.Last();
            }
            else
            {
                return null; // No WindowFrames found
            }

            return outWindow;
        }

        private void SetActiveWindowDelayed(WindowFrame newTarget, int delay = 5)
        {
            if (newTarget != null)
            {
                // ExecuteLater takes milliseconds, so the default is 5 ms, giving a just-added
                // frame time to attach before it is focused.
                newTarget.schedule.Execute(() =>
                {
                    SetActiveWindow(newTarget);
                }).ExecuteLater(delay);
            }
            else
            {
                Debug.LogWarning("SetActiveWindowInternal called with null target.");
            }
        }



        // Method to add or update window data
        public void AddOrUpdateWindowData(string dataKey, WindowFrameData windowData)
        {
            // With memory off nothing is recorded, and GetWindowData returns null for every key.
            if (!memoryEnabled) return;
            // The caller's key must identify the same record that save/restore reconstructs.
            // Rule: type + parent/host identity + stable identity — e.g. HostWindow_HostId_inventory,
            // Item_RabbitId_24601. Embedding mutable state (visibility, title, z-order) would orphan
            // the previous state's record on every subsequent save.
            WindowFrameSettingsData[dataKey] = windowData; // replaces any earlier record for this window
        }

        // Method to get window data given the dataKey
        public WindowFrameData GetWindowData(string dataKey)
        {
            if (!memoryEnabled) return null;
            if (string.IsNullOrEmpty(dataKey))
            {
                Debug.LogWarning("GetWindowData called with empty dataKey.\nThe window datakey should containe the Type, the ParentObjectId and the WindowId.\nExample: WindowFramework.InventoryWindow_ParentObjectID(if any)_WindowId");
                return null;
            }

            if (WindowFrameSettingsData.ContainsKey(dataKey))
            {
                return WindowFrameSettingsData.GetValueOrDefault(dataKey);
            }

            return null; // Return null if no data is found for the given dataKey
        }

        // Method to check if a window was open
        public bool WasWindowOpen(string dataKey)
        {
            WindowFrameData windowData = GetWindowData(dataKey);
            return windowData != null && windowData.wasOpen; // Return the wasOpen state
        }
        public bool WasWindowOpen(string parentObjectId, string windowId)
        {
            // Matches on the stored fields. The first record with both ids equal wins. A null
            // parentObjectId does not match an empty one.
            if (string.IsNullOrEmpty(windowId) || !memoryEnabled) return false;
            // Identity lives in the serializable fields, so search them directly — "find the
            // window with this id" must not depend on the record's dictionary key spelling.
            foreach (var pair in WindowFrameSettingsData)
            {
                var data = pair.Value;
                if (data != null && data.windowId == windowId && data.parentObjectId == parentObjectId)
                    return data.wasOpen;
            }
            return false;
        }
        public bool WasWindowOpen(WindowFrame window)
        {
            // First check the dictionary for a matching window
            if (window == null) return false; // Return false if the window is null
            // GetType() renders the full type name, so the key reads like
            // "Ns.InventoryWindow|P1|inv". If no record has that key, the lookup falls back to a
            // field search.
            string newDataKey = window.GetType() + "|" + window.ParentObjectId + "|" + window.WindowId;
            if (WindowFrameSettingsData.ContainsKey(newDataKey))
            {
                return WasWindowOpen(newDataKey);
            }
            // If not found in the dictionary, search by parent object id and window id
            return WasWindowOpen(window.ParentObjectId, window.WindowId);

        }

        public List<StyleSheet> BuildSheetList()
        {
            var sheets = themeData != null
                ? themeData.ComposeStyleSheets(CurrentStylesheet)
                : new List<StyleSheet>();
            // Without theme data only the current stylesheet is used, and only when it is set.
            if (themeData == null && CurrentStylesheet != null) sheets.Add(CurrentStylesheet);

            // The global sheet is never added twice. Its place, first or last, decides whether
            // theme rules or global rules win on equal specificity.
            if (globalStyleSheet && !sheets.Contains(globalStyleSheet))
            {
                if (globalsLoadOrder == GlobalsLoadOrder.First) sheets.Insert(0, globalStyleSheet);
                else sheets.Add(globalStyleSheet);
            }
            return sheets;
        }


        // Method to apply the theme from WindowFrameworkThemeData to the root VisualElement
        private void HandleThemeChanged(int newThemeIndex, StyleSheet newStylesheet)
        {
            var sheets = BuildSheetList();

            // Without theme data only window frames are themed, through observers of
            // OnThemeChanged.
            var applyMethod = (ThemeApplyMethods)(themeData ? themeData.ThemeApplyMethod : ThemeApplyMethods.WindowsFramesOnly);
            switch (applyMethod)
            {
                case ThemeApplyMethods.ParentPanel:
                    if (RootElement != null) ApplyThemeToPanel(RootElement.panel, sheets);
                    // Panel modes have already applied the sheets directly, so observers get null
                    // as the new list and only the previous set. The second argument is still the
                    // previous set because _appliedStylesheets is reassigned only after the
                    // switch.
                    OnThemeChanged?.Invoke(null, _appliedStylesheets);
                    break;

                case ThemeApplyMethods.AllPanels:
                    foreach (var uiDoc in Object.FindObjectsByType<UIDocument>(FindObjectsInactive.Exclude))
                    {
                        if (!uiDoc || uiDoc.rootVisualElement == null) continue;
                        ApplyThemeToPanel(uiDoc.rootVisualElement.panel, sheets);
                    }
                    OnThemeChanged?.Invoke(null, _appliedStylesheets);
                    break;

                case ThemeApplyMethods.WindowsFramesOnly:
                default:
                    OnThemeChanged?.Invoke(sheets, _appliedStylesheets);
                    break;
            }

            // Must follow the switch: ApplyThemeToPanel and the OnThemeChanged observers both read
            // _appliedStylesheets as the set to remove, so assigning earlier would strip the new
            // sheets and leave the old ones.
            _appliedStylesheets = sheets;
            RefreshSplitViewCursors();
            // Re-asserts focus on the foremost window, or the top modal, after the restyle.
            SetActiveWindow(null); // Ensure the topmost window gets focus
        }

        /// <summary>
        /// Removes previously applied sheets and applies the new set on the panel's visual tree.
        /// We don't call panel.Apply/panel.Clear — they would wipe our children and cause a loop.
        /// </summary>
        private void ApplyThemeToPanel(IPanel panel, List<StyleSheet> sheets)
        {
            // A detached panel is skipped. The sheets still count as applied once the caller
            // records them.
            if (panel == null)
            {
                WindowFrameTelemetry.LogStyleSheet("PANEL_SHEETS_SKIPPED", null, null, "NoAttachedPanel");
                return;
            }
            WindowFrameTelemetry.LogStyleSheet("PANEL_SHEETS_BEGIN", panel.visualTree, null, "BeforeChanges", count: panel.visualTree.styleSheets.count);

            // Only sheets this controller applied last time are removed, so sheets authored on the
            // panel by other code stay in place. A sheet present in both the old and the new set
            // is removed here and added again below.
            foreach (var sheet in _appliedStylesheets)
            {
                if (panel.visualTree.styleSheets.Contains(sheet))
                {
                    panel.visualTree.styleSheets.Remove(sheet);
                    WindowFrameTelemetry.LogStyleSheet("PANEL_SHEET_REMOVED", panel.visualTree, sheet, "Removed", panel.visualTree.styleSheets.count);
                }
            }
            foreach (var sheet in sheets)
            {
                if (sheet == null) continue;
                bool present = panel.visualTree.styleSheets.Contains(sheet);
                if (panel != null) panel.visualTree.styleSheets.Add(sheet);
                WindowFrameTelemetry.LogStyleSheet(
                    "PANEL_SHEET_ADDED", panel.visualTree, sheet, present ? "AlreadyPresent" : "Added", panel.visualTree.styleSheets.count);
            }
            WindowFrameTelemetry.LogStyleSheet(
                "PANEL_SHEETS_END", panel.visualTree, null, "ChangesSubmittedNotLayout",
                count: panel.visualTree.styleSheets.count);
        }
        /// <summary>
        /// A newly added window is brought to the front shortly after it is added.
        /// </summary>
        void HandleWindowFrameAdded(WindowFrame window)
        {
            var isNew = !ActiveWindowFrames.Contains(window);
            // Raised 5 ms later so it lands above siblings added in the same frame.
            window.schedule.Execute(window.BringToFront).ExecuteLater(5);
        }
        void HandleWindowFrameRemoved(WindowFrame window)
        {
            // The inspected element may already be detached. Never let removal validation peek
            // a stale position; close immediately and leave ordering to the UIElements hierarchy.
            _windowFrameTooltip?.CloseNow();
            SetActiveWindow(null); // Ensure the topmost window gets focus
        }
        public static void AddElement(VisualElement newElement)
        {
            // If it's a WindowFrame, optionally skip if already open
            if (newElement is WindowFrame)
            {
                var newWindowFrame = (newElement as WindowFrame);
                // Duplicates are detected by element name, not by type. The first frame with the
                // same name is focused.
                if (!newWindowFrame.AllowMultipleInstances)
                {
                    var existingWindow = Instance?.ActiveWindowFrames
                        .FirstOrDefault(w => w.name == newElement.name);
                    if (existingWindow != null)
                    {
                        // Detaches the new element in case the caller had already added it, then
                        // focuses the existing window once it is settled.
                        newWindowFrame.RemoveFromHierarchy();

                        Instance?.SetActiveWindowDelayed(existingWindow, 5);

                        return;
                    }
                }
            }

            // Without a controller the element is not added anywhere. ApplyTooltips below then
            // returns early as well.
            Instance?.RootElement.Add(newElement);
            // Also apply any tooltips among the newly added elements, but only when tooltips are active
            ApplyTooltips(newElement);
        }
        private VisualElement _ghostIcon;
        /// <summary>
        /// First access creates the icon and adds it to the root, so RootElement must be set by
        /// then.
        /// </summary>
        public VisualElement GhostIcon { get { if (_ghostIcon == null) AddGhostIcon(); return _ghostIcon; } set { _ghostIcon = value; } }

        private void AddGhostIcon()
        {
            _ghostIcon = new VisualElement
            {
                name = "GhostIcon",
                style =
            {
                width = 50,
                height = 50,
                backgroundColor = new StyleColor(Color.clear),
                opacity = 0.5f,
                position = Position.Absolute,
                top = 0,
                left = 0,
                visibility = Visibility.Hidden
            }
            };
            RootElement.Add(_ghostIcon); // Add to the root so it's on top of everything
        }
    }
}
