/*
 * A ScriptableObject asset holds the theme collection, the shared application stylesheets, and the
 * defaults for snapping, docking, tooltips and context menus. Changing the active theme takes one
 * of two routes: through an attached player theme runtime by stable id, or directly by raising
 * OnThemeChanged with the chosen theme's stylesheet. When a requested index is invalid, every path
 * falls back to the single theme flagged as default. ComposeStyleSheets orders the shared sheets
 * before a theme's sheet. Property setters go through SetField, which raises both change events
 * and bumps the version counter that UI Toolkit binding reads as the view hash.
 */
using CALRERA.WindowFramework.Theming;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Unity.Properties;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.UIElements;
using System.Runtime.CompilerServices;



namespace CALRERA.WindowFramework
{
	[System.Serializable]
	[CreateAssetMenu(fileName = "WindowFrameThemeData", menuName = "TelneDex Games/Window Framework/New Theme Data File", order = 1)]
	public class WindowFrameThemeData : ScriptableObject, IDataSourceViewHashProvider, INotifyBindablePropertyChanged, INotifyPropertyChanged
	{
        /// <summary>
        /// These three fields record which sheets fill the required roles. They are written only by
        /// ConfigureRequiredFrameworkStylesheets and read back by
        /// TryGetRequiredFrameworkStylesheets.
        /// </summary>
        [SerializeField, HideInInspector, DontCreateProperty] private StyleSheet _requiredNativeControls;
        [SerializeField, HideInInspector, DontCreateProperty] private StyleSheet _requiredFrameworkComponents;
        [SerializeField, HideInInspector, DontCreateProperty] private StyleSheet _requiredSlideToggle;
        /// <summary>
        /// The out values are filled even when the method returns false. It returns true only when
        /// all three references pass Unity's object truth test and are pairwise distinct.
        /// </summary>
        public bool TryGetRequiredFrameworkStylesheets(out StyleSheet nativeControls, out StyleSheet frameworkComponents, out StyleSheet slideToggle)
        {
            nativeControls = _requiredNativeControls; frameworkComponents = _requiredFrameworkComponents; slideToggle = _requiredSlideToggle;
            return nativeControls && frameworkComponents && slideToggle && nativeControls != frameworkComponents && nativeControls != slideToggle && frameworkComponents != slideToggle;
        }
        /// <summary>
        /// The application list must already begin with these exact sheets in this order, for
        /// example [native, framework, slideToggle, custom…]. Any mismatch throws before the stored
        /// roles are touched, so a failed call leaves the previous roles in place.
        /// </summary>
        public void ConfigureRequiredFrameworkStylesheets(StyleSheet nativeControls, StyleSheet frameworkComponents, StyleSheet slideToggle)
        {
            if (!nativeControls || !frameworkComponents || !slideToggle || nativeControls == frameworkComponents || nativeControls == slideToggle || frameworkComponents == slideToggle) throw new System.ArgumentException("Three distinct essential stylesheet references are required.");
            // Require the three references to lead the configured application stylesheet list.
            if (_applicationStyleSheets == null || _applicationStyleSheets.Count < 3 || _applicationStyleSheets[0] != nativeControls || _applicationStyleSheets[1] != frameworkComponents || _applicationStyleSheets[2] != slideToggle) throw new System.ArgumentException("Install the mapped essential references at the beginning of the configured composition before recording their roles.");
            _requiredNativeControls = nativeControls; _requiredFrameworkComponents = frameworkComponents; _requiredSlideToggle = slideToggle;
        }

		public const string ContextMenuFadeTimeKey = "WFW_CONTEXTMENU_FADETIME";
		public const string ContextMenuFadeDelayKey = "WFW_CONTEXTMENU_FADEDELAY";
		public const string TooltipFadeTimeKey = "WFW_TOOLTIP_FADETIME";
		public const string TooltipFadeDelayKey = "WFW_TOOLTIP_FADEDELAY";
		public const string TooltipFadeTypeKey = "WFW_TOOLTIP_FADETYPE";
		public const string TooltipShowDelayKey = "WFW_TOOLTIP_SHOWDELAY";
		public const string TooltipsEnabledKey = "WFW_TOOLTIPS_ENABLED";

		public const string WindowSnappingEnabledKey = "WFW_WINDOW_SNAPPING_ENABLED";
		public const string WindowSnapDistanceKey = "WFW_WINDOW_SNAP_DISTANCE";
		public const string WindowSnapToScreenKey = "WFW_WINDOW_SNAP_TO_SCREEN";
		public const string WindowSnapToWindowsKey = "WFW_WINDOW_SNAP_TO_WINDOWS";
		public const string WindowDockingEnabledKey = "WFW_WINDOW_DOCKING_ENABLED";
		public const string WindowTabDockingEnabledKey = "WFW_WINDOW_TAB_DOCKING_ENABLED";

		/// <summary>
		/// These bounds also feed the Range attribute on defaultSnapDistance, which limits
		/// inspector edits to 1–10.
		/// </summary>
		public const float WindowSnapDistanceMin = 1f;
		public const float WindowSnapDistanceMax = 10f;

		public const float DoubleClickMaxDelay = 0.35f;      // seconds
        public const float DoubleClickMaxDistance = 6f;

		[SerializeField, HeaderAttribute("Shared Application Stylesheets"), DontCreateProperty, Tooltip("Ordered value-free application stylesheets shared by every theme in this collection. Theme settings are applied after this list.")]
		private List<StyleSheet> _applicationStyleSheets = new List<StyleSheet>();

		[HeaderAttribute("Magnetic Snapping Defaults"), Tooltip("Default state for magnetic snapping.")]
		public bool defaultSnappingEnabled = true;

		[Range(WindowSnapDistanceMin, WindowSnapDistanceMax), Tooltip("Default magnetic snap distance threshold in pixels (1-10px).")]
		public float defaultSnapDistance = 5f;

		[Tooltip("Default state for snapping to screen boundaries.")]
		public bool defaultSnapToScreen = true;

		[Tooltip("Default state for snapping to neighboring windows.")]
		public bool defaultSnapToWindows = true;

		[HeaderAttribute("Screen Docking & Tab Nesting Defaults"), Tooltip("Default state for side split-screen docking.")]
		public bool defaultDockingEnabled = true;

		[Tooltip("Default state for tabbed window nesting and docking.")]
		public bool defaultTabDockingEnabled = true;

		[HeaderAttribute("Tooltips & Context Menus Defaults"), Tooltip("Default state for tooltips.")]
		public bool defaultTooltipsEnabled = true;

		[Tooltip("Default delay in seconds before tooltips appear.")]
		public float defaultTooltipShowDelay = 2f;

		[Tooltip("Default delay in seconds before tooltips fade.")]
		public float defaultTooltipFadeDelay = .75f;

		[Tooltip("Default tooltip fade duration in seconds.")]
		public float defaultTooltipFadeTime = .5f;

		[Tooltip("Default delay in seconds before context menu fades.")]
		public float defaultContextMenuFadeDelay = .75f;

		[Tooltip("Default context menu fade duration in seconds.")]
		public float defaultContextMenuFadeTime = .5f;

		[Tooltip("Default tooltip fade animation type.")]
		public TooltipFadeType defaultTooltipFadeType = TooltipFadeType.FadeInAndOut;

		[DontCreateProperty, SerializeField]
		private string playerThemesFolderName = "WindowFrameworkThemes";

		//
		// Saved themes
		//
		[DontCreateProperty, SerializeField] private List<WindowFrameTheme> _themes = new List<WindowFrameTheme>();

		/// <summary>
		/// A value of -1 means no theme has been chosen. CurrentStylesheet and SetTheme treat it
		/// like any invalid index and fall back to the default theme.
		/// </summary>
		[DontCreateProperty, SerializeField] private int _activeThemeIndex = -1;

		/// <summary>
		/// Not serialized, so the counter restarts at zero on load. It increases only through
		/// SetField and is returned as the binding view hash.
		/// </summary>
		private int _version;

        //
        // Delegates
        //
        public delegate void DefaultThemeChangedEventHandler(int newThemeIndex);
        public event Action OnPlayerThemesChanged;
		public delegate void ThemeChangedEventHandler(int newThemeIndex, StyleSheet newStylesheet);

		//
		// Events
		//
		public event ThemeChangedEventHandler OnThemeChanged;
		public event DefaultThemeChangedEventHandler OnDefaultThemeChanged;
        
		[DontCreateProperty, SerializeField, TooltipAttribute("Enable portable JSON/image themes in the existing runtime settings.")]
		internal bool playerThemesEnabled;
        [CreateProperty]
        public int ActiveThemeIndex { get => _activeThemeIndex; set { if (PlayerThemes != null) SetTheme(value); else SetField(ref _activeThemeIndex, value); } }
        /// <summary>
        /// Scans every theme and requires exactly one non-null entry with isDefault set. For
        /// example, if themes 1 and 3 are flagged, the scan fails at index 3 with the
        /// multiple-defaults error. A single default whose stylesheet is null also fails. On
        /// success, error stays null.
        /// </summary>
        public bool TryGetDefaultThemeIndex(out int index, out string error)
        {
            index = -1; error = null;
            if (Themes != null) for (int i = 0; i < Themes.Count; i++) if (Themes[i] != null && Themes[i].isDefault) { if (index >= 0) { error = "Multiple configured default themes."; index = -1; return false; } index = i; }
            if (index < 0) { error = "No configured default theme."; return false; }
            if (Themes[index].themeStyleSheet == null) { error = "Configured default theme requires a valid stylesheet."; index = -1; return false; }
            return true;
        }
        /// <summary>
        /// Only rebroadcasts when a listener is subscribed, so an inspector edit pushes the current
        /// sheet to live subscribers.
        /// </summary>
        void OnValidate() { if (OnThemeChanged != null) RefreshApplicationStyleSheets(); }
        [CreateProperty]
        public List<StyleSheet> ApplicationStyleSheets { get => _applicationStyleSheets; set { SetField(ref _applicationStyleSheets, value ?? new List<StyleSheet>()); RefreshApplicationStyleSheets(); } }
		/// <summary>
		/// The resolved stylesheet may be null when there are no themes or no valid default.
		/// </summary>
		public void RefreshApplicationStyleSheets() => OnThemeChanged?.Invoke(ActiveThemeIndex, CurrentStylesheet);

        /// <summary>
        /// If any theme uses settings as its sheet and opts out of collection sheets, only settings
        /// is returned. Otherwise the shared sheets come first in order, skipping nulls, duplicates
        /// and settings itself, and settings goes last. For example, shared [A, B, A, null] with
        /// settings T gives [A, B, T]. A null settings yields only the shared sheets.
        /// </summary>
        public List<StyleSheet> ComposeStyleSheets(StyleSheet settings)
        {
            var sheets = new List<StyleSheet>();
            if (settings != null && Themes != null)
            {
                foreach (var theme in Themes)
                {
                    if (theme != null && theme.themeStyleSheet == settings && !theme.UsesCollectionApplicationSheets)
                    {
                        sheets.Add(settings);
                        return sheets;
                    }
                }
            }
            if (_applicationStyleSheets != null)
            {
                foreach (var sheet in _applicationStyleSheets)
                {
                    if (sheet != null && sheet != settings && !sheets.Contains(sheet)) sheets.Add(sheet);
                }
            }
            if (settings != null) sheets.Add(settings);
            return sheets;
        }

		//
		// Methods
		//
		public void SetToDefaultTheme()
        {
            // On failure the error is logged and the active theme is left unchanged.
            if (!TryGetDefaultThemeIndex(out int index, out string e))
            {
                Debug.LogError(e);
                return;
            }
            SetTheme(index);
        }

        /// <summary>
        /// Every other theme's flag is cleared even when themeIndex is out of range or points to a
        /// null entry. In that case no theme stays default and OnDefaultThemeChanged is not raised.
        /// </summary>
        public void SetAsDefaultTheme(int themeIndex)
		{
			for (int i = 0; i < Themes.Count; i++)
			{
				if (i != themeIndex && Themes[i] != null)
				{
					Themes[i].isDefault = false;
				}
			}

			if (themeIndex >= 0 && themeIndex < Themes.Count && Themes[themeIndex] != null)
			{
				Themes[themeIndex].isDefault = true;
				OnDefaultThemeChanged?.Invoke(themeIndex);
			}
		}

		/// <summary>
		/// An invalid index is replaced by the default theme's index, and the method stops with a
		/// logged error if there is none. With a player runtime attached, selection goes through
		/// the runtime by the theme's StableId and returns there whether or not it succeeded. Only
		/// without a runtime is the built-in path used.
		/// </summary>
		public void SetTheme(int newActiveThemeIndex)
		{
            if (Themes == null || newActiveThemeIndex < 0 || newActiveThemeIndex >= Themes.Count||Themes[newActiveThemeIndex]==null||Themes[newActiveThemeIndex].themeStyleSheet==null)
            {
                if (!TryGetDefaultThemeIndex(out newActiveThemeIndex, out string e)) { Debug.LogError(e); return; }
            }
            if (PlayerThemes != null) { if (!PlayerThemes.Select(Themes[newActiveThemeIndex].StableId, out string playerError)) Debug.LogError(playerError); return; }
            ApplyBuiltInTheme(newActiveThemeIndex);
        }
		/// <summary>
		/// Unlike SetTheme, this throws instead of falling back, so callers must pass a validated
		/// index. The index is stored under the ActiveThemeIndex property name so bindings see the
		/// change. OnThemeChanged fires even when the index was already active.
		/// </summary>
		internal void ApplyBuiltInTheme(int index)
        {
            if (Themes == null || index < 0 || index >= Themes.Count || Themes[index] == null || Themes[index].themeStyleSheet == null) throw new System.ArgumentException("Built-in theme index requires a valid configured stylesheet.");
            SetField(ref _activeThemeIndex, index, propertyName: nameof(ActiveThemeIndex));
            OnThemeChanged?.Invoke(index, Themes[index].themeStyleSheet);
        }
		/// <summary>
		/// Returns the stylesheet currently in use, falling back to the default theme.
		/// </summary>
		[CreateProperty]
        public StyleSheet CurrentStylesheet
        {
            get
            {
                // An empty list returns null before any default lookup. An invalid active index
                // then falls back to the default theme, or to null if there is none.
                if (Themes == null || Themes.Count == 0) return null;
                int active = ActiveThemeIndex;
                if (active < 0 || active >= Themes.Count || Themes[active] == null || Themes[active].themeStyleSheet == null)
                {
                    if (!TryGetDefaultThemeIndex(out active, out string e)) return null;
                }
                return Themes[active].themeStyleSheet;
            }
        }

        [CreateProperty, Tooltip(
        "The method to use to apply the theme to the window framework.\n\n" +
        "<b>Window Frames Only</b> - Applies theme only to items contained in or derived from the WindowFrame class\n\n" +
        "<b>Parent panel</b> - Applies theme to the entire panel that the WindowFrameController is attached to. This action replaces all stylesheets on the panel with the theme stylesheets and effects ALL elements that are children of the panel.\n\n" +
        "<b>All Panels</b> - The system will attempt to find all active panels in the scene and apply the theme stylesheets to them. ALso, When using multiple layers or panels make sure you the sort Order corect and that you set the primary visual element in the layer to <b>Position Ignore</b> or it will block mouse clicks.")]
        public ThemeApplyMethods ThemeApplyMethod { get => _themeApplyMethod; set { if (_themeApplyMethod != value) { SetField(ref _themeApplyMethod, value); } } }

        [SerializeField, DontCreateProperty]
        private ThemeApplyMethods _themeApplyMethod = ThemeApplyMethods.WindowsFramesOnly;

        [CreateProperty] public bool PlayerThemesEnabled { get => playerThemesEnabled; set => SetField(ref playerThemesEnabled, value); }
        [CreateProperty] public string PlayerThemesFolderName
        {
            get => playerThemesFolderName;
            set
            {
                // Rejects blank names, names over 100 characters, "." and "..", invalid file-name
                // characters, separators and colons. This keeps the Path.Combine in
                // LoadPlayerThemes exactly one folder below persistentDataPath. For example,
                // "Themes/Dark" throws and the old value stays.
                if (string.IsNullOrWhiteSpace(value)||value.Length>100||value=="."||value==".."||value.IndexOfAny(Path.GetInvalidFileNameChars())>=0||value.Contains("/")||value.Contains("\\")||value.Contains(":")) throw new System.ArgumentException("Player theme root must be a safe single folder name.");
                SetField(ref playerThemesFolderName, value);
            }
        }
        public CALRERA.WindowFramework.Theming.PlayerThemeRuntime PlayerThemes { get; private set; }
        /// <summary>
        /// The event fires on every call, including when runtime is null, so subscribers can detach
        /// from the previous session.
        /// </summary>
        internal void SetPlayerThemes(CALRERA.WindowFramework.Theming.PlayerThemeRuntime runtime) { PlayerThemes = runtime; OnPlayerThemesChanged?.Invoke(); }

        [CreateProperty]
		public List<WindowFrameTheme> Themes { get => _themes; set { if ((_themes != value)) { SetField(ref _themes, value); } } }
        public void CleanPlayerThemes()
        {
            // Removes only entries flagged as player themes, so configured themes (and unassigned
            // slots) stay.
            Themes.RemoveAll((t) => t != null && t.PlayerTheme);
        }

        [Obsolete("Legacy runtime stylesheet copying was unsupported. This compatibility method performs no writes. "
            + "Use explicit validated portable copy/export; use LoadPlayerThemes to refresh JSON/image themes.", false)]
        public void EnsureDefaultStyleSheets() {}
        /// <summary>
        /// Returns silently when player themes are disabled. Throws when the controller singleton
        /// is missing, owns a different asset, or no runtime is attached. Refresh receives the root
        /// folder, the controller's saved theme id and the current index, and a failure there is
        /// only logged.
        /// </summary>
        public void LoadPlayerThemes()
        {
            if (!PlayerThemesEnabled) return;
            var controller = WindowFrameController.Instance;
            if (controller == null || controller.themeData != this) throw new InvalidOperationException("Player themes require the initialized controller that owns this configuration.");
            string root = Path.Combine(Application.persistentDataPath, PlayerThemesFolderName);
            if (PlayerThemes == null) throw new InvalidOperationException("Controller player theme session is not initialized yet.");
            if (!PlayerThemes.Refresh(root, controller.SavedThemeId, ActiveThemeIndex, out string error)) Debug.LogError(error);
        }

        #region Theme Data Binding
        /// <summary>
        /// Two notification channels exist: PropertyChanged serves INotifyPropertyChanged
        /// listeners, and propertyChanged serves UI Toolkit's bindable-property interface.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
		public event EventHandler<BindablePropertyChangedEventArgs> propertyChanged;

		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}


		/// <summary>
		/// Binding compares this value between updates, so a change made without SetField does not
		/// alter the hash.
		/// </summary>
		long IDataSourceViewHashProvider.GetViewHashCode()
		{
			return _version;
		}

		/// <summary>
		/// Equal values under the default comparer, which is reference equality for lists, return
		/// false with no events. Otherwise the order is: assign, bindable event, optional callback,
		/// standard event, then version bump. Listeners therefore already observe the new field
		/// value.
		/// </summary>
		protected bool SetField<T>(ref T field, T value, Action<T> onFieldChanged = null, [CallerMemberName] string propertyName = null)
		{
			if (EqualityComparer<T>.Default.Equals(field, value))
				return false;
			field = value;
			propertyChanged?.Invoke(this, new BindablePropertyChangedEventArgs(propertyName));
			onFieldChanged?.Invoke(field);
			OnPropertyChanged(propertyName);
			IncrementVersion();

			return true;
		}

		void IncrementVersion()
		{
			_version++;
		}

		#endregion

	}
}
