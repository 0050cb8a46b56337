/*
 * Builds a theme settings form as a UI Toolkit element: a scrolling list of rows for built-in
 * themes and, when player themes are enabled, rows for loaded and rejected player theme folders,
 * plus buttons to refresh, open the theme folder and create an editable copy. It tracks one theme
 * data asset and the player theme runtime that asset exposes. It hooks their change events while
 * attached to a panel and drops them on detach. Each change rebuilds the whole list from scratch.
 * In play mode the data comes from the controller singleton instead of the assigned asset, and the
 * copy and issue views open as modal cards through that controller.
 */
#define WFW_TELEMETRY_ENABLED

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;
using CALRERA.WindowFramework.Telemetry;

namespace CALRERA.WindowFramework.FormElements
{
    [UxmlElement]
    public partial class ThemeSelectorFormElement : VisualElement
    {
        /// <summary>
        /// Holds the rows container; CreateThemesList replaces this plain element with a ScrollView
        /// before it is added to the form, and RebuildThemeList clears and refills it.
        /// </summary>
        VisualElement _themesList;
        /// <summary>
        /// The assigned asset, read only outside play mode; in play mode the getter ignores it.
        /// </summary>
        WindowFrameThemeData _themeData;
        /// <summary>
        /// The asset whose events are currently hooked, kept so Unsubscribe removes handlers from
        /// that same object even if ThemeData now resolves to a different one.
        /// </summary>
        WindowFrameThemeData _subscribedData;
        /// <summary>
        /// Runtime captured at subscribe time; when non-null its Changed event drives rebuilds,
        /// which is why HandleThemeChanged skips its own rebuild.
        /// </summary>
        CALRERA.WindowFramework.Theming.PlayerThemeRuntime _runtime;
        /// <summary>
        /// Status line shared by every action for progress and error text; rich text is off so
        /// messages render literally.
        /// </summary>
        readonly Label _status;
        /// <summary>
        /// Exposes the property as a UXML attribute so it can be assigned from markup or the UI
        /// Builder.
        /// </summary>
        [UxmlAttribute]
        public WindowFrameThemeData ThemeData
        {
            // In play mode this returns the controller's data, or null when no controller exists,
            // regardless of what was assigned.
            get
            {
                return Application.isPlaying
                    ? WindowFrameController.Instance?.themeData
                    : _themeData;
            }
            // Unhooks the previous asset first, then stores the controller's data in play mode
            // (ignoring value) or value otherwise; it subscribes only when already on a panel,
            // since OnAttachToPanel subscribes otherwise, and rebuilds at once.
            set
            {
                Unsubscribe();
                _themeData = Application.isPlaying && WindowFrameController.Instance != null
                    ? WindowFrameController.Instance.themeData
                    : value;
                if (panel != null) Subscribe();
                RebuildThemeList();
            }
        }

        /// <summary>
        /// Yields -1 when there is no data, which matches no row index, so no built-in row is
        /// marked active.
        /// </summary>
        int ActiveThemeIndex => ThemeData == null ? -1 : ThemeData.ActiveThemeIndex;

        /// <summary>
        /// Calls Unsubscribe first so repeated calls from attach and player-theme changes never
        /// register the same handler twice. The runtime is read at this moment; if the asset later
        /// swaps its runtime, OnPlayerThemesChanged re-runs this to hook the new one.
        /// </summary>
        void Subscribe()
        {
            Unsubscribe();
            _subscribedData = ThemeData;
            if (_subscribedData == null) return;
            _subscribedData.OnThemeChanged += HandleThemeChanged;
            _subscribedData.OnPlayerThemesChanged += HandlePlayerThemesChanged;
            _runtime = _subscribedData.PlayerThemes;
            if (_runtime != null) _runtime.Changed += RebuildThemeList;
        }

        /// <summary>
        /// Does nothing harmful when nothing is hooked; it clears both fields so a later Subscribe
        /// starts fresh.
        /// </summary>
        void Unsubscribe()
        {
            if (_subscribedData != null)
            {
                _subscribedData.OnThemeChanged -= HandleThemeChanged;
                _subscribedData.OnPlayerThemesChanged -= HandlePlayerThemesChanged;
            }
            if (_runtime != null) _runtime.Changed -= RebuildThemeList;
            _subscribedData = null;
            _runtime = null;
        }

        /// <summary>
        /// The asset's runtime object may have been replaced, so re-subscribing hooks the new
        /// runtime's Changed event before the list is rebuilt.
        /// </summary>
        void HandlePlayerThemesChanged()
        {
            Subscribe();
            RebuildThemeList();
        }

        /// <summary>
        /// Lays out the form as header, themes list, player action buttons, then status label. The
        /// element names set here are what RebuildThemeList later queries to show, hide and enable
        /// controls.
        /// </summary>
        public ThemeSelectorFormElement()
        {
            _themesList = new VisualElement();
            _status = new Label { name = "PlayerThemeStatus", enableRichText = false };
            var settingsForm = new VisualElement { name = "ThemeSettingsForm" };
            settingsForm.AddToClassList("theme-settings-form");
            settingsForm.AddToClassList("settings-form");
            var header = new Label("Theme Settings") { name = "ThemeSettingsHeaderLabel" };
            header.AddToClassList("theme-settings-form__title-label");
            header.AddToClassList("settings-form__title-label");
            header.AddToClassList("form__label-element");
            settingsForm.Add(header);
            // Must run before the list is added, because it swaps _themesList for a new
            // ScrollView. Its rebuild runs before the action buttons exist, so those queries find
            // nothing and are skipped; the rebuild on attach sets them.
            CreateThemesList();
            settingsForm.Add(_themesList);
            var playerActions = new VisualElement { name = "PlayerThemeActions" };
            playerActions.AddToClassList("theme-settings-form__player-actions");
            var createCopy = new Button(ShowCopyDialog) { name = "CreateEditablePlayerThemeCopy", text = "Create Editable Copy of Current Theme" };
            createCopy.AddToClassList("theme-settings-form__line-item-button");
            playerActions.Add(createCopy);

            // Reloads player themes from disk; any exception becomes status text instead of
            // escaping the click handler. No rebuild is done here, so the list updates through the
            // subscribed events.
            var refreshThemes = new Button(() =>
            {
                try
                {
                    ThemeData?.LoadPlayerThemes();
                }
                catch (Exception exception)
                {
                    _status.text = CALRERA.WindowFramework.Theming.PlayerThemeReport.Failure(exception);
                }
            })
            { name = "RefreshPlayerThemes", text = "Refresh Player Themes" };
            refreshThemes.AddToClassList("theme-settings-form__line-item-button");
            playerActions.Add(refreshThemes);

            var openFolder = new Button(() =>
            {
                try
                {
                    // Resolves the player themes folder under persistentDataPath through
                    // EnsureDirectory. If ThemeData is null the property access throws, and the
                    // catch below shows that in the status line.
                    string folder = CALRERA.WindowFramework.Theming.PlayerThemeFolder.EnsureDirectory(
                        System.IO.Path.Combine(Application.persistentDataPath, ThemeData.PlayerThemesFolderName));
                    // The trailing separator makes the file URI name the directory itself, which
                    // OpenURL hands to the operating system's handler.
                    Application.OpenURL(new Uri(folder + System.IO.Path.DirectorySeparatorChar).AbsoluteUri);
                }
                catch (Exception exception)
                {
                    _status.text = CALRERA.WindowFramework.Theming.PlayerThemeReport.Failure(exception);
                }
            })
            { name = "OpenPlayerThemeFolder", text = "Open Theme Folder" };
            openFolder.AddToClassList("theme-settings-form__line-item-button");
            playerActions.Add(openFolder);
            settingsForm.Add(playerActions);
            _status.AddToClassList("theme-settings-form__no-data-label");
            settingsForm.Add(_status);
            Add(settingsForm);
            // Attach and detach are what start and end the event subscriptions, so a detached form
            // holds no handlers on the asset.
            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }
        
        /// <summary>
        /// Rebuilds explicitly because HandleThemeChanged skips rebuilding when a player runtime is
        /// present.
        /// </summary>
        public void ResetToDefaults()
        {
            ThemeData?.SetToDefaultTheme();
            RebuildThemeList();
        }

        void OnAttachToPanel(AttachToPanelEvent evt)
        {
            // Reacts only when this element itself is the event target, not when a descendant is
            // attached.
            if (evt.target != this) return;
            Subscribe();
            RebuildThemeList();
        }

        void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            if (evt.target != this) return;
            Unsubscribe();
        }

        /// <summary>
        /// With a runtime present its Changed event already rebuilds, so this avoids a second
        /// rebuild; the index and stylesheet arguments are not used.
        /// </summary>
        void HandleThemeChanged(int index, StyleSheet stylesheet)
        {
            if (_runtime == null) RebuildThemeList();
        }

        /// <summary>
        /// Fills a built-in theme row from ThemeData.Themes[index]; a null row, missing data,
        /// out-of-range index or null entry leaves the row as built. With a player runtime a row is
        /// active when its StableId equals the runtime's ActiveId; without one, when its index
        /// equals ActiveThemeIndex (for example index 2 with ActiveThemeIndex 2).
        /// </summary>
        void BindLineItem(VisualElement lineItem, int index)
        {
            if (lineItem == null || ThemeData == null || ThemeData.Themes == null || index < 0 || index >= ThemeData.Themes.Count) return;
            var theme = ThemeData.Themes[index];
            if (theme == null) return;
            var nameLabel = lineItem.Q<Label>("ThemeSettingsFormLineItemNameLabel");
            if (nameLabel != null) nameLabel.text = theme.name;
            var descriptionLabel = lineItem.Q<Label>("ThemeSettingsFormLineItemDescriptionLabel");
            if (descriptionLabel != null) descriptionLabel.text = theme.description;
            var image = lineItem.Q<VisualElement>("ThemeSettingsFormLineItemImage");
            if (image != null)
            {
                // The vector icon takes precedence over the bitmap icon; with neither, the
                // background is cleared.
                if (theme.vectorIcon != null)
                {
                    image.style.backgroundImage = new StyleBackground(theme.vectorIcon);
                }
                else if (theme.icon != null)
                {
                    image.style.backgroundImage = new StyleBackground(theme.icon);
                }
                else
                {
                    image.style.backgroundImage = StyleKeyword.None;
                }
            }
            bool isActiveTheme = ThemeData.PlayerThemes != null
                ? ThemeData.PlayerThemes.ActiveId == theme.StableId
                : index == ActiveThemeIndex;
            var setActiveButton = lineItem.Q<Button>("ThemeSettingsFormLineItemSetActiveButton");
            if (setActiveButton != null)
            {
                // Rows are newly created on every rebuild, so each button gets one handler. It
                // captures the bound index, and it makes the enclosing WindowFrame the active
                // window before switching theme.
                setActiveButton.clicked += () =>
                {
                    WindowFrameController.Instance?.SetActiveWindow(this.GetFirstOfType<WindowFrame>());
                    ThemeData?.SetTheme(index);
                };
                // The active theme's button is disabled so it cannot be re-selected.
                setActiveButton.SetEnabled(!isActiveTheme);
            }
            if (isActiveTheme)
            {
                lineItem.AddToClassList("active");
                lineItem.AddToClassList("theme-settings-form__line-item--active");
            }
            else
            {
                lineItem.RemoveFromClassList("active");
                lineItem.RemoveFromClassList("theme-settings-form__line-item--active");
            }
            if (theme.isDefault)
            {
                lineItem.AddToClassList("default-theme");
                lineItem.AddToClassList("theme-settings-form__line-item--default");
                // Appends the marker after the plain name was set above, so a default theme reads,
                // for example, "Dark (Default)".
                if (nameLabel != null) nameLabel.text = theme.name + " (Default)";
            }
            else
            {
                lineItem.RemoveFromClassList("default-theme");
                lineItem.RemoveFromClassList("theme-settings-form__line-item--default");
            }
        }

        /// <summary>
        /// Replaces the placeholder container with a vertically auto-scrolling ScrollView, then
        /// fills it.
        /// </summary>
        void CreateThemesList()
        {
            _themesList = new ScrollView
            {
                name = "ThemesList",
                verticalScrollerVisibility = ScrollerVisibility.Auto
            };
            _themesList.AddToClassList("theme-settings-form__themes-list");
            _themesList.AddToClassList("settings-form__elements-container");
            RebuildThemeList();
        }

        /// <summary>
        /// Discards every row and recreates them in a fixed order: built-in themes, loaded player
        /// themes, then rejected folders. Player actions are hidden, and refresh disabled, unless
        /// player themes are enabled and a runtime exists.
        /// </summary>
        void RebuildThemeList()
        {
            _themesList.Clear();
            var data = ThemeData;
            bool playerThemesReady = data != null && data.PlayerThemesEnabled && data.PlayerThemes != null;
            var actions = this.Q("PlayerThemeActions");
            if (actions != null) actions.EnableInClassList("theme-settings-form__hidden", !playerThemesReady);
            this.Q<Button>("RefreshPlayerThemes")?.SetEnabled(playerThemesReady);
            // Folder opening is enabled only for Windows, Linux and macOS players and editors.
            bool platformSupportsFolder = Application.platform == RuntimePlatform.WindowsPlayer
                || Application.platform == RuntimePlatform.WindowsEditor
                || Application.platform == RuntimePlatform.LinuxPlayer
                || Application.platform == RuntimePlatform.LinuxEditor
                || Application.platform == RuntimePlatform.OSXPlayer
                || Application.platform == RuntimePlatform.OSXEditor;
            this.Q<Button>("OpenPlayerThemeFolder")?.SetEnabled(playerThemesReady && platformSupportsFolder);
            // Status priority: the runtime's own status; otherwise a not-ready message when player
            // themes are enabled but no runtime exists; otherwise empty.
            _status.text = data?.PlayerThemes?.Status ?? (data != null && data.PlayerThemesEnabled ? "Player theme session is not ready. Check configured built-in IDs and default theme." : "");
            // With no data only a hint label is shown, and row telemetry is not registered.
            if (data == null)
            {
                var noData = new Label("No Theme data selected, please assign one in the Theme Manager");
                noData.AddToClassList("theme-settings-form__no-data-label");
                _themesList.Add(noData);
                return;
            }
            if (data.Themes != null)
            {
                for (int i = 0; i < data.Themes.Count; i++)
                {
                    var lineItem = new ThemeLineItem();
                    BindLineItem(lineItem, i);
                    _themesList.Add(lineItem);
                }
            }
            // Catalog themes are not in Themes, so their rows are bound here instead of through
            // BindLineItem, matching on the manifest Id rather than an index.
            if (playerThemesReady && data.PlayerThemes.Catalog != null)
            {
                foreach (var theme in data.PlayerThemes.Catalog.Themes)
                {
                    var item = new ThemeLineItem();
                    var manifest = theme.Manifest;
                    item.Q<Label>("ThemeSettingsFormLineItemNameLabel").text = manifest.Name;
                    item.Q<Label>("ThemeSettingsFormLineItemDescriptionLabel").text = manifest.Description;
                    var visual = item.Q<VisualElement>("ThemeSettingsFormLineItemImage");
                    if (visual != null) visual.style.backgroundImage = theme.Preview == null ? new StyleBackground(StyleKeyword.None) : new StyleBackground(theme.Preview);
                    bool active = data.PlayerThemes.ActiveId == manifest.Id;
                    item.EnableInClassList("active", active);
                    item.EnableInClassList("theme-settings-form__line-item--active", active);
                    // The badge switches to a warning style and wording when the manifest lists
                    // any issues.
                    AddBadge(item, manifest.Issues.Count > 0 ? "Player Theme — Warning" : "Player Theme", manifest.Issues.Count > 0);
                    var set = item.Q<Button>("ThemeSettingsFormLineItemSetActiveButton");
                    set.SetEnabled(!active);
                    string id = manifest.Id;
                    // Select reports failure through its out message, which goes to the form
                    // status; success needs no action here because the runtime's Changed event
                    // rebuilds.
                    set.clicked += () => { if (!data.PlayerThemes.Select(id, out string message)) _status.text = message; };
                    // Issues are joined with blank lines into one report for the issues modal.
                    if (manifest.Issues.Count > 0) AddIssues(item, string.Join("\n\n", manifest.Issues));
                    _themesList.Add(item);
                }
                // Rejected folders show their folder name, a disabled Set Active button and the
                // rejection report; they can never be selected from here.
                foreach (var rejected in data.PlayerThemes.Catalog.Rejected)
                {
                    var item = new ThemeLineItem();
                    item.Q<Label>("ThemeSettingsFormLineItemNameLabel").text = rejected.FolderName;
                    item.Q<Label>("ThemeSettingsFormLineItemDescriptionLabel").text = "Not applied. Correct theme.json or its files and refresh.";
                    item.Q<Button>("ThemeSettingsFormLineItemSetActiveButton").SetEnabled(false);
                    item.AddToClassList("theme-settings-form__line-item--unavailable");
                    AddBadge(item, "Player Theme — Unavailable", true);
                    AddIssues(item, rejected.Report);
                    _themesList.Add(item);
                }
            }
            // Runs after all rows exist so the runtime can update controls against the new list.
            data.PlayerThemes?.RefreshControls();
            RegisterRowTelemetry();
        }

        /// <summary>
        /// Conditional means calls compile only where WFW_TELEMETRY_ENABLED is defined, which the
        /// directive at the top of this file does. Logging runs only when telemetry is on with the
        /// WindowGeometry channel.
        /// </summary>
        [System.Diagnostics.Conditional("WFW_TELEMETRY_ENABLED")]
        void RegisterRowTelemetry()
        {
            if (!WindowFrameTelemetry.Enabled || ((WindowFrameTelemetry.ActiveChannels & TelemetryChannel.WindowGeometry) == 0)) return;
            for (int i = 0; i < _themesList.childCount; i++)
            {
                var row = _themesList[i];
                // Skips children that are not theme rows, such as the no-data label.
                if (!row.ClassListContains("theme-settings-form__line-item")) continue;
                row.RegisterCallbackOnce<GeometryChangedEvent>(evt =>
                {
                    // A later rebuild may have removed the row before its first geometry event, so
                    // stale rows are not logged.
                    if (row.panel == null || row.parent != _themesList) return;
                    WindowFrameTelemetry.LogThemeSelectorRow(row, row.Q("ThemeSettingsFormDefaultStar"));
                });
            }
        }

        /// <summary>
        /// Adds the label under the name and description in the row's text container.
        /// </summary>
        void AddBadge(VisualElement row, string text, bool warning)
        {
            var badge = new Label(text) { enableRichText = false };
            badge.AddToClassList("theme-settings-form__player-badge");
            badge.EnableInClassList("theme-settings-form__player-badge--warning", warning);
            row.Q("ThemeSettingsFormLineItemTextContainer").Add(badge);
        }

        /// <summary>
        /// Places a View Issues button beside Set Active; the report string is captured for the
        /// modal.
        /// </summary>
        void AddIssues(VisualElement row, string report)
        {
            var view = new Button(() => ShowIssues(report)) { name = "ViewPlayerThemeIssues", text = "View Issues" };
            view.AddToClassList("theme-settings-form__line-item-button");
            row.Q("ThemeSettingsFormLineItemButtonsContainer").Add(view);
        }

        /// <summary>
        /// Opens a modal for copying the active theme into a new player theme folder. It requires
        /// the controller and an enabled player runtime, and otherwise only sets the status.
        /// </summary>
        void ShowCopyDialog()
        {
            var controller = WindowFrameController.Instance;
            var data = ThemeData;
            if (controller == null || data == null || !data.PlayerThemesEnabled || data.PlayerThemes == null)
            {
                _status.text = "Enable portable player themes on the initialized configuration before creating a copy.";
                return;
            }
            var dialog = new CardElement { name = "PlayerThemeCopy", Title = "Create Editable Theme Copy", AllowOutsideDismiss = false, ShowFooter = true };
            string activeName = null;
            // Takes the active name from the player catalog first, then falls back to the built-in
            // theme whose StableId matches the active id.
            if (data.PlayerThemes.Catalog != null && data.PlayerThemes.Catalog.TryGet(data.PlayerThemes.ActiveId, out var active)) activeName = active.Manifest.Name;
            else
            {
                for (int i = 0; i < data.Themes.Count; i++)
                    if (data.Themes[i] != null && data.Themes[i].StableId == data.PlayerThemes.ActiveId) { activeName = data.Themes[i].name; break; }
            }
            const string suffix = " (copy)";
            string baseName = string.IsNullOrWhiteSpace(activeName) ? "Theme" : activeName.Trim();
            // Keeps the proposed name within 80 characters: a 78-character name is cut to 73 and
            // trimmed, so with " (copy)" it fits the field's maxLength. With no usable name it
            // becomes "Theme (copy)".
            if (baseName.Length > 80 - suffix.Length)
                baseName = baseName.Substring(0, 80 - suffix.Length).TrimEnd();
            var form = new VisualElement();
            form.AddToClassList("theme-settings-form__issues");
            var nameField = new TextField("Theme name") { name = "PlayerThemeCopyName", maxLength = 80, value = baseName + suffix };
            form.Add(nameField);
            string unlockedCopyLimitations = null;
            bool sourceLoaded = data.PlayerThemes.Catalog != null && data.PlayerThemes.Catalog.TryGet(data.PlayerThemes.ActiveId, out var sourceForCopy);
            for (int index = 0; index < data.Themes.Count; index++)
            {
                var builtIn = data.Themes[index];
                // If the active theme is a loaded player theme, limitations come from the default
                // built-in; otherwise from the built-in whose StableId matches the active id.
                if (builtIn == null || (sourceLoaded ? !builtIn.isDefault : builtIn.StableId != data.PlayerThemes.ActiveId)) continue;
                unlockedCopyLimitations = builtIn.PreparedSnapshot?.CopyLimitations;
                break;
            }
            // Uses the general limitations wording when no built-in snapshot supplies its own.
            var limitations = new Label("Creates a new JSON/image folder containing supported theme values and compiled extension snapshots. The source is not changed.\n" + (unlockedCopyLimitations ?? "Arbitrary stylesheet selectors, layout and unregistered developer presentation are not copied. Unsupported required values prevent creation.")) { enableRichText = false };
            limitations.AddToClassList("theme-settings-form__issue-text");
            form.Add(limitations);
            var status = new Label { name = "PlayerThemeCopyStatus", enableRichText = false };
            status.AddToClassList("theme-settings-form__issue-text");
            form.Add(status);
            dialog.Body.Add(form);
            var actions = new VisualElement();
            actions.AddToClassList("theme-settings-form__player-actions");
            // One cancellation source is shared by dismissal, both detach handlers and the copy
            // task. The three flags track a running copy, disposal and dismissal so each step
            // happens once.
            var cancellation = new System.Threading.CancellationTokenSource();
            bool copying = false;
            bool cancellationDisposed = false;
            bool dismissalRequested = false;
            // Runs only once. It cancels any in-flight copy before removing the card, unless the
            // source was already disposed.
            Action dismiss = () =>
            {
                if (dismissalRequested) return;
                dismissalRequested = true;
                if (!cancellationDisposed) cancellation.Cancel();
                controller.RemoveModalCard(dialog);
            };
            actions.Add(new Button(dismiss) { text = "Cancel" });
            // Dismiss requests from the card itself take the same path as Cancel.
            dialog.DismissRequested += _ => dismiss();
            Button create = null;
            Action validateName = null;
            // If this form leaves its panel while the dialog is open, the dialog is closed too.
            EventCallback<DetachFromPanelEvent> ownerDetach = evt =>
            {
                if (evt.target != this || cancellationDisposed) return;
                dismiss();
            };
            RegisterCallback(ownerDetach);
            // When the dialog leaves its panel, this unhooks the form's detach handler and
            // cancels. Disposal waits for the copy's finally block if a copy is still running.
            dialog.RegisterCallback<DetachFromPanelEvent>(evt =>
            {
                if (evt.target != dialog || cancellationDisposed) return;
                UnregisterCallback(ownerDetach);
                cancellation.Cancel();
                if (!copying)
                {
                    cancellation.Dispose();
                    cancellationDisposed = true;
                }
            });
            // Guards against re-entry during the await and against clicks after dismissal; inputs
            // stay disabled while copying.
            create = new Button(async () =>
            {
                if (copying || cancellationDisposed || dismissalRequested || !create.enabledSelf) return;
                copying = true;
                create.SetEnabled(false);
                nameField.SetEnabled(false);
                status.text = "Creating independent theme copy…";
                try
                {
                    string folder = System.IO.Path.Combine(Application.persistentDataPath, data.PlayerThemesFolderName);
                    // The nearest WindowFrame ancestor, or this element when none exists, is
                    // passed as the copy's context root.
                    var contextRoot = this.GetFirstOfType<WindowFrame>() ?? (VisualElement)this;
                    var result = await data.PlayerThemes.CreateEditableCopyAsync(
                        folder,
                        nameField.value,
                        contextRoot,
                        cancellation.Token);
                    // After the await the dialog or form may be gone or dismissed, so the UI is
                    // left untouched in those cases.
                    if (dialog.panel == null || base.panel == null || dismissalRequested) return;
                    // Item1 is success and Item3 the message; a failure is shown in both the
                    // dialog and the form status.
                    if (!result.Item1)
                    {
                        status.text = result.Item3;
                        _status.text = result.Item3;
                        return;
                    }
                    // On success the dialog closes before the list is rebuilt to include the new
                    // theme.
                    dismiss();
                    RebuildThemeList();
                    _status.text = data.PlayerThemes.Status;
                }
                catch (OperationCanceledException) { }
                catch (Exception exception)
                {
                    if (dialog.panel != null && !dismissalRequested)
                        status.text = CALRERA.WindowFramework.Theming.PlayerThemeReport.Failure(exception);
                }
                finally
                {
                    // Disposes the source here when the dialog closed mid-copy, since its detach
                    // handler skipped disposal while copying. If the dialog is still open, it
                    // re-validates but restores any message, because validateName clears the
                    // status for a valid name.
                    copying = false;
                    if (dialog.panel == null && !cancellationDisposed)
                    {
                        cancellation.Dispose();
                        cancellationDisposed = true;
                    }
                    else if (dialog.panel != null && !dismissalRequested)
                    {
                        nameField.SetEnabled(true);
                        string preserved = status.text;
                        validateName?.Invoke();
                        if (!string.IsNullOrEmpty(preserved)) status.text = preserved;
                    }
                }
            });
            create.text = "Create Copy";
            create.name = "ConfirmPlayerThemeCopy";
            actions.Add(create);
            dialog.Footer.Add(actions);
            // Existing names are read once when the dialog opens; a read failure is kept and keeps
            // Create disabled with that message.
            HashSet<string> repositoryNames = null;
            string repositoryError = null;
            try
            {
                repositoryNames = CALRERA.WindowFramework.Theming.PlayerThemeNaming.ReadNames(System.IO.Path.Combine(Application.persistentDataPath, data.PlayerThemesFolderName));
            }
            catch (Exception exception) { repositoryError = CALRERA.WindowFramework.Theming.PlayerThemeReport.Failure(exception); }
            // Declared earlier as null so the create handler's finally block can call it once this
            // assignment has run.
            validateName = () =>
            {
                string message = repositoryError;
                // A repository read error short-circuits the check; otherwise IsAvailable decides
                // and supplies the message.
                bool available = message == null && CALRERA.WindowFramework.Theming.PlayerThemeNaming.IsAvailable(nameField.value, repositoryNames, out message);
                create.SetEnabled(available && !copying && !cancellationDisposed && !dismissalRequested);
                nameField.EnableInClassList("theme-settings-form__name-invalid", !available);
                status.EnableInClassList("theme-settings-form__name-error", !available);
                if (!copying) status.text = available ? "" : message;
                data.PlayerThemes?.RefreshControls();
                ObserveNameValidation(nameField, status, create);
            };
            nameField.maxLength = 80;
            nameField.RegisterValueChangedCallback(_ => validateName());
            nameField.RegisterCallback<FocusInEvent>(_ => ObserveNameValidation(nameField, status, create));
            nameField.RegisterCallback<FocusOutEvent>(_ => ObserveNameValidation(nameField, status, create));
            // Validates the initial proposed name so Create starts in the right state before the
            // modal is shown.
            validateName();
            controller.ShowModal(dialog, nameField);
        }

        /// <summary>
        /// Defers logging to the field's scheduler, so it runs on a later update rather than inside
        /// the handler, and skips it if the field has left its panel.
        /// </summary>
        [System.Diagnostics.Conditional("WFW_TELEMETRY_ENABLED")]
        static void ObserveNameValidation(TextField field, Label status, Button create)
        {
            if (!WindowFrameTelemetry.Enabled || ((WindowFrameTelemetry.ActiveChannels & TelemetryChannel.WindowGeometry) == 0)) return;
            field.schedule.Execute(() =>
            {
                if (field.panel != null) WindowFrameTelemetry.LogThemeNameValidation(field, status, create.enabledSelf);
            });
        }

        /// <summary>
        /// Shows a report in a modal; it needs the runtime controller and otherwise writes to the
        /// status line. A null report gets a generic message, and reports are capped at 51200
        /// characters before formatting for display.
        /// </summary>
        void ShowIssues(string report)
        {
            var controller = WindowFrameController.Instance;
            if (controller == null)
            {
                _status.text = "Issues modal requires the runtime Window Framework controller.";
                return;
            }
            var dialog = new CardElement { name = "PlayerThemeIssues", Title = "Player Theme Issues", ShowFooter = true, AllowDismiss = true, AllowOutsideDismiss = false };
            dialog.Body.AddToClassList("theme-settings-form__issues");
            string fullReport = report ?? "Theme validation failed.";
            if (fullReport.Length > 51200)
                fullReport = fullReport.Substring(0, 51200);
            var message = new Label(CALRERA.WindowFramework.Theming.PlayerThemeReport.ForDisplay(fullReport)) { name = "PlayerThemeIssuesReport", enableRichText = false };
            message.AddToClassList("theme-settings-form__issue-text");
            dialog.Body.Add(message);
            // Close goes through RequestDismiss so it follows the card's normal dismissal path.
            var close = new Button(dialog.RequestDismiss) { name = "ClosePlayerThemeIssues", text = "Close" };
            dialog.Footer.Add(close);
            controller.ShowModal(dialog, close);
            controller.PlayerThemeRuntime?.RefreshControls();
        }
        /// <summary>
        /// Builds one row as wrapper, image, text container (a star and name, then description) and
        /// buttons container. The element names set here are what BindLineItem, RebuildThemeList,
        /// AddBadge, AddIssues and the telemetry queries look up.
        /// </summary>
        class ThemeLineItem : VisualElement
        {
            public ThemeLineItem()
            {
                name = "ThemeSettingsFormLineItem";
                AddToClassList("theme-settings-form__line-item");
                var wrapper = new VisualElement { name = "LineWrapper" };
                wrapper.AddToClassList("theme-settings-form__line-item-wrapper");
                Add(wrapper);
                var image = new VisualElement { name = "ThemeSettingsFormLineItemImage" };
                image.AddToClassList("theme-settings-form__line-item-image");
                var text = new VisualElement { name = "ThemeSettingsFormLineItemTextContainer" };
                text.AddToClassList("theme-settings-form__line-item-text-container");
                var nameLabel = new Label {name = "ThemeSettingsFormLineItemNameLabel", enableRichText = false };
                nameLabel.AddToClassList("theme-settings-form__line-item-name-label");
                var nameRow = new VisualElement();
                nameRow.AddToClassList("theme-settings-form__name-row");
                // Picking is ignored so the star never intercepts pointer events aimed at the row.
                var star = new VisualElement { name = "ThemeSettingsFormDefaultStar", pickingMode = PickingMode.Ignore };
                star.AddToClassList("theme-settings-form__default-star");
                nameRow.Add(star);
                nameRow.Add(nameLabel);
                text.Add(nameRow);
                var descriptionLabel = new Label { name = "ThemeSettingsFormLineItemDescriptionLabel", enableRichText = false };
                descriptionLabel.AddToClassList("theme-settings-form__line-item-description-label");
                text.Add(descriptionLabel);
                var buttonsContainer = new VisualElement { name = "ThemeSettingsFormLineItemButtonsContainer" };
                buttonsContainer.AddToClassList("theme-settings-form__line-item-buttons-container");
                var setActiveButton = new Button { name = "ThemeSettingsFormLineItemSetActiveButton", text = "Set Active" };
                setActiveButton.AddToClassList("theme-settings-form__line-item-button");
                buttonsContainer.Add(setActiveButton);
                wrapper.Add(image);
                wrapper.Add(text);
                wrapper.Add(buttonsContainer);
            }
        }
    }
}
