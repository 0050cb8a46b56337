/*
 * Holds the fixed list of theme tokens a player profile may carry. Each row pairs a dotted key
 * with a custom style property name, a value kind and, for numbers, an inclusive range.
 * TrySnapshot reads every row from the custom styles resolved on an attached VisualElement into a
 * PlayerThemeValues. Colours and textures are read directly, while numbers go through
 * TryReadDimension, which accepts typed floats and pixel or unitless strings and converts the
 * slide-toggle motion duration to seconds. The override overload first takes that live snapshot,
 * lays requested values from another PlayerThemeValues on top, then checks each row again. Both
 * overloads succeed only when no row is left unresolved.
 */
#define WFW_TELEMETRY_ENABLED

using System;
using System.Collections.Generic;
using System.Globalization;
using CALRERA.WindowFramework.Telemetry;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Theming
{
    /// <summary>
    /// Declares the finite set of tokens that a player profile may publish.
    /// </summary>
    public static class PlayerThemeTokenCatalog
    {
        /// <summary>
        /// Decides which custom style property type TrySnapshot reads for a row (Color, a float or
        /// string dimension, or Texture2D with a string fallback) and which PlayerThemeValues store
        /// receives the result.
        /// </summary>
        public enum ValueKind
        {
            Color,
            Number,
            Image
        }

        /// <summary>
        /// One catalog row. Key is the dotted name reported back in unavailable lists. Token is the
        /// custom style property name read from styles and also the key used inside
        /// PlayerThemeValues. Minimum and Maximum are inclusive bounds that only Number rows use;
        /// colour and image rows leave both at zero. The constructor is internal, so rows are
        /// created only inside this assembly.
        /// </summary>
        public sealed class Entry
        {
            public string Key { get; }
            public string Token { get; }
            public ValueKind Kind { get; }
            public float Minimum { get; }
            public float Maximum { get; }
            internal Entry(string key, string token, ValueKind kind, float min = 0f, float max = 0f) { Key = key; Token = token; Kind = kind; Minimum = min; Maximum = max; }
        }

        private static Entry C(string key, string token)
        {
            return new Entry(key, token, ValueKind.Color);
        }
        private static Entry N(string key, string token, float min, float max)
        {
            return new Entry(key, token, ValueKind.Number, min, max);
        }
        private static Entry I(string key, string token)
        {
            return new Entry(key, token, ValueKind.Image);
        }

        /// <summary>
        /// The table order is the order Entries exposes and the order in which missing keys are
        /// reported. Only slideToggle.knobTop (-128 to 128) and slideToggle.uncheckedOffset (-256
        /// to 256) have negative minimums. Those two rows are what allow
        /// PlayerThemeValues.SetNumber to accept negative values for their tokens. The range for
        /// slideToggle.motionSeconds is in seconds, after TryReadDimension converts any
        /// milliseconds.
        /// </summary>
        private static readonly Entry[] Definitions =
        {
            // Scroll indicator tokens
            N("scrollbar.thickness", "--wfw-scrollbar-thickness", 1f, 128f),
            N("scrollbar.trackRadius", "--wfw-scrollbar-track-radius", 0f, 10000f),
            N("scrollbar.thumbRadius", "--wfw-scrollbar-thumb-radius", 0f, 10000f),
            N("scrollbar.arrowSize", "--wfw-scrollbar-arrow-size", 1f, 128f),
            C("scrollbar.trackColor", "--wfw-scrollbar-track-color"),
            C("scrollbar.thumbColor", "--wfw-scrollbar-thumb-color"),
            C("scrollbar.thumbHoverColor", "--wfw-scrollbar-thumb-hover-color"),
            C("scrollbar.thumbPressedColor", "--wfw-scrollbar-thumb-pressed-color"),
            C("scrollbar.arrowColor", "--wfw-scrollbar-arrow-color"),
            C("scrollbar.arrowHoverColor", "--wfw-scrollbar-arrow-hover-color"),
            C("scrollbar.arrowPressedColor", "--wfw-scrollbar-arrow-pressed-color"),
C("scrollbar.arrowTint", "--wfw-scrollbar-arrow-tint"),
C("scrollbar.arrowHoverTint", "--wfw-scrollbar-arrow-hover-tint"),
C("scrollbar.arrowPressedTint", "--wfw-scrollbar-arrow-pressed-tint"),
I("scrollbar.upImage", "--wfw-scrollbar-up-image"),
            I("scrollbar.downImage", "--wfw-scrollbar-down-image"),
            I("scrollbar.leftImage", "--wfw-scrollbar-left-image"),
            I("scrollbar.rightImage", "--wfw-scrollbar-right-image"),
// Core window tokens
C("window.backgroundColor", "--wfw-surface-background"),
C("window.headerBackgroundColor", "--wfw-surface-header"),
C("window.footerBackgroundColor", "--wfw-surface-footer"),
C("window.borderColor", "--wfw-border-default"),
            // Text colours
C("text.primaryColor", "--wfw-text-primary"),
C("text.secondaryColor", "--wfw-text-secondary"),
C("text.mutedColor", "--wfw-text-muted"),
C("text.disabledColor", "--wfw-text-disabled"),
C("text.accentColor", "--wfw-text-accent"),
            // Surfaces and borders
C("surfaces.overlayColor", "--wfw-surface-overlay"),
C("surfaces.sunkenColor", "--wfw-surface-sunken"),
C("surfaces.elevatedColor", "--wfw-surface-elevated"),
C("borders.subtleColor", "--wfw-border-subtle"),
C("borders.focusColor", "--wfw-border-focus"),
C("borders.accentColor", "--wfw-border-accent"),
            // Buttons
C("buttons.backgroundColor", "--wfw-button-bg-default"),
C("buttons.hoverBackgroundColor", "--wfw-button-bg-hover"),
C("buttons.pressedBackgroundColor", "--wfw-button-bg-active"),
C("buttons.textColor", "--wfw-button-text"),
            // Accent colours
C("accent.color", "--wfw-accent-primary"),
C("accent.hoverColor", "--wfw-accent-hover"),
C("accent.pressedColor", "--wfw-accent-active"),
            // Status colours
C("status.successColor", "--wfw-color-success"),
C("status.errorColor", "--wfw-color-error"),
C("status.warningColor", "--wfw-color-warning"),
C("status.infoColor", "--wfw-color-info"),
C("status.subtleErrorBackground", "--wfw-color-error-subtle"),
            // Inputs
C("inputs.backgroundColor", "--wfw-input-bg"),
C("inputs.borderColor", "--wfw-input-border"),
C("inputs.textColor", "--wfw-input-text"),
            // Icons
C("icons.tintColor", "--wfw-icon-tint"),
C("icons.hoverTintColor", "--wfw-icon-tint-hover"),
C("icons.mutedTintColor", "--wfw-icon-tint-muted"),
            // Tabs
C("tabs.backgroundColor", "--wfw-surface-tab-bar"),
C("tabs.activeBackgroundColor", "--wfw-tab-bg-active"),
C("tabs.inactiveBackgroundColor", "--wfw-tab-bg-inactive"),
C("tabs.activeBorderColor", "--wfw-tab-border-active"),
            // Tooltips
C("tooltip.backgroundColor", "--wfw-tooltip-bg"),
C("tooltip.textColor", "--wfw-tooltip-text"),
C("tooltip.borderColor", "--wfw-tooltip-border"),
            // Context menus and dropdowns
            C("contextMenu.backgroundColor", "--wfw-context-menu-bg"),
            C("contextMenu.titleBackgroundColor", "--wfw-context-menu-title-bg"),
            C("contextMenu.hoverBackgroundColor", "--wfw-context-menu-hover-bg"),
            C("contextMenu.textColor", "--wfw-context-menu-text"),
            C("contextMenu.borderColor", "--wfw-context-menu-border"),
            C("contextMenu.titleTextColor", "--wfw-context-menu-title-text"),
            C("contextMenu.hoverTextColor", "--wfw-context-menu-hover-text"),
            C("contextMenu.disabledTextColor", "--wfw-context-menu-disabled-text"),
            C("contextMenu.emptyTextColor", "--wfw-context-menu-empty-text"),
            C("contextMenu.itemBackgroundColor", "--wfw-context-menu-item-bg"),
            C("contextMenu.separatorColor", "--wfw-context-menu-separator-color"),
            C("contextMenu.titleBorderColor", "--wfw-context-menu-title-border"),
            C("contextMenu.selectedTintColor", "--wfw-context-menu-selected-tint"),
            C("contextMenu.selectedHoverTintColor", "--wfw-context-menu-selected-hover-tint"),
            C("contextMenu.selectedDisabledTintColor", "--wfw-context-menu-selected-disabled-tint"),
            N("contextMenu.borderWidth", "--wfw-context-menu-border-width", 0f, 16f),
            N("contextMenu.cornerRadius", "--wfw-context-menu-radius", 0f, 128f),
            N("contextMenu.paddingHorizontal", "--wfw-context-menu-padding-x", 0f, 128f),
            N("contextMenu.paddingVertical", "--wfw-context-menu-padding-y", 0f, 128f),
            N("contextMenu.titleFontSize", "--wfw-context-menu-title-font-size", 6f, 96f),
            N("contextMenu.titlePaddingHorizontal", "--wfw-context-menu-title-padding-x", 0f, 128f),
            N("contextMenu.titlePaddingVertical", "--wfw-context-menu-title-padding-y", 0f, 128f),
            N("contextMenu.titleMargin", "--wfw-context-menu-title-margin", 0f, 128f),
            N("contextMenu.titleBorderWidth", "--wfw-context-menu-title-border-width", 0f, 16f),
            N("contextMenu.itemFontSize", "--wfw-context-menu-item-font-size", 6f, 96f),
            N("contextMenu.itemMinimumHeight", "--wfw-context-menu-item-min-height", 0f, 128f),
            N("contextMenu.itemPaddingHorizontal", "--wfw-context-menu-item-padding-x", 0f, 128f),
            N("contextMenu.itemPaddingVertical", "--wfw-context-menu-item-padding-y", 0f, 128f),
            N("contextMenu.labelPaddingHorizontal", "--wfw-context-menu-label-padding-x", 0f, 128f),
            N("contextMenu.labelPaddingVertical", "--wfw-context-menu-label-padding-y", 0f, 128f),
            N("contextMenu.disabledOpacity", "--wfw-context-menu-disabled-opacity", 0f, 1f),
            N("contextMenu.separatorThickness", "--wfw-context-menu-separator-thickness", 0f, 16f),
            N("contextMenu.separatorSpacing", "--wfw-context-menu-separator-spacing", 0f, 128f),
            N("contextMenu.selectedIconWidth", "--wfw-context-menu-selected-width", 1f, 256f),
            N("contextMenu.selectedIconHeight", "--wfw-context-menu-selected-height", 1f, 256f),
            N("contextMenu.selectedIconSpacing", "--wfw-context-menu-selected-spacing", 0f, 128f),
            // Geometry and typography
N("window.borderWidth", "--wfw-border-width-default", 0f, 16f),
N("window.cornerRadius", "--wfw-border-radius-window", 0f, 128f),
            N("cards.cornerRadius", "--wfw-border-radius-card", 0f, 128f),
            N("buttons.cornerRadius", "--wfw-border-radius-button", 0f, 128f),
            N("text.titleSize", "--wfw-font-size-title", 6f, 96f),
            N("text.bodySize", "--wfw-font-size-body", 6f, 96f),
            N("text.smallSize", "--wfw-font-size-small", 6f, 96f),
            N("window.minimumWidth", "--wfw-window-min-width", 1f, 4096f),
            N("window.minimumHeight", "--wfw-window-min-height", 1f, 4096f),
            N("window.headerMinimumHeight", "--wfw-header-min-height", 1f, 256f),
            N("window.footerMinimumHeight", "--wfw-footer-min-height", 1f, 256f),
            N("tabs.minimumHeight", "--wfw-tab-bar-min-height", 18f, 40f),
            N("icons.smallSize", "--wfw-icon-size-sm", 1f, 256f),
            N("icons.mediumSize", "--wfw-icon-size-md", 1f, 256f),
            N("icons.largeSize", "--wfw-icon-size-lg", 1f, 256f),
            // Images and cursor vectors
I("window.backgroundImage", "--wfw-surface-background-image"),
            I("icons.locked", "--wfw-icon-locked"),
            I("icons.options", "--wfw-icon-options-menu"),
            I("icons.resize", "--wfw-icon-resize"),
            I("icons.check", "--wfw-icon-check"),
            I("icons.warning", "--wfw-icon-warning"),
            I("cursors.resize", "--wfw-cursor-resize"),
            I("cursors.draglineHorizontal", "--wfw-cursor-dragline"),
            I("cursors.draglineVertical", "--wfw-cursor-dragline-vertical"),
            I("cursors.resizeHorizontal", "--wfw-cursor-resize-ew"),
            I("cursors.resizeVertical", "--wfw-cursor-resize-ns"),
            I("cursors.resizeDiagonalDown", "--wfw-cursor-resize-nwse"),
            I("cursors.resizeDiagonalUp", "--wfw-cursor-resize-nesw"),
            // Swatch menu tokens
            C("themeSelector.defaultIndicatorColor", "--wfw-theme-default-indicator-color"),
            I("themeSelector.defaultIndicatorImage", "--wfw-theme-default-indicator-image"),

            // Host modal dialog tokens
            C("modal.backdropColor", "--wfw-modal-backdrop-bg"),
            C("modal.dialogBackgroundColor", "--wfw-modal-dialog-bg"),
            C("modal.headerBackgroundColor", "--wfw-modal-header-bg"),
            C("modal.footerBackgroundColor", "--wfw-modal-footer-bg"),
            C("modal.bodyBackgroundColor", "--wfw-modal-body-bg"),
            C("modal.textColor", "--wfw-modal-text"),
            C("modal.borderColor", "--wfw-modal-border"),
            N("modal.borderWidth", "--wfw-modal-border-width", 0f, 16f),
            N("modal.cornerRadius", "--wfw-modal-radius", 0f, 128f),
            N("modal.edgeMargin", "--wfw-modal-edge-margin", 0f, 128f),
            N("modal.headerPadding", "--wfw-modal-header-padding", 0f, 128f),
            N("modal.bodyPadding", "--wfw-modal-body-padding", 0f, 128f),
            N("modal.footerPadding", "--wfw-modal-footer-padding", 0f, 128f),
            N("modal.motionMilliseconds", "--wfw-modal-motion-ms", 0f, 10000f),
            N("modal.cardSpacing", "--wfw-modal-card-gap", 0f, 128f),
            N("modal.bottomFadeDistance", "--wfw-modal-bottom-fade", 1f, 4096f),

C("slideToggle.onBackgroundColor", "--wfw-slide-toggle-on-background"),
            C("slideToggle.offBackgroundColor", "--wfw-slide-toggle-off-background"),
            C("slideToggle.borderColor", "--wfw-slide-toggle-border"),
            C("slideToggle.hoverBorderColor", "--wfw-slide-toggle-hover-border"),
            C("slideToggle.focusBorderColor", "--wfw-slide-toggle-focus-border"),
            C("slideToggle.knobBackgroundColor", "--wfw-slide-toggle-knob-background"),
            C("slideToggle.knobBorderColor", "--wfw-slide-toggle-knob-border"),
            N("slideToggle.trackWidth", "--wfw-slide-toggle-track-width", 1f, 256f),
            N("slideToggle.trackHeight", "--wfw-slide-toggle-track-height", 1f, 128f),
            N("slideToggle.trackBorderWidth", "--wfw-slide-toggle-track-border-width", 0f, 16f),
            N("slideToggle.trackRadius", "--wfw-slide-toggle-track-radius", 0f, 10000f),
            N("slideToggle.knobWidth", "--wfw-slide-toggle-knob-width", 1f, 128f),
            N("slideToggle.knobHeight", "--wfw-slide-toggle-knob-height", 1f, 128f),
            N("slideToggle.knobBorderWidth", "--wfw-slide-toggle-knob-border-width", 0f, 16f),
            N("slideToggle.knobRadius", "--wfw-slide-toggle-knob-radius", 0f, 10000f),
            N("slideToggle.knobInset", "--wfw-slide-toggle-knob-inset", 0f, 128f),
            N("slideToggle.knobTop", "--wfw-slide-toggle-knob-top", -128f, 128f),
            N("slideToggle.uncheckedOffset", "--wfw-slide-toggle-unchecked-translate-x", -256f, 256f),
            N("slideToggle.trackTopSpacing", "--wfw-slide-toggle-track-margin-top", 0f, 128f),
            N("slideToggle.slideDistance", "--wfw-slide-toggle-slide-distance", 0f, 256f),
            N("slideToggle.minimumHeight", "--wfw-slide-toggle-min-height", 0f, 128f),
            N("slideToggle.rowSpacing", "--wfw-slide-toggle-row-spacing", 0f, 128f),
            N("slideToggle.labelSpacing", "--wfw-slide-toggle-label-spacing", 0f, 128f),
            N("slideToggle.disabledOpacity", "--wfw-slide-toggle-disabled-opacity", 0f, 1f),
            N("slideToggle.motionSeconds", "--wfw-slide-toggle-motion-duration", 0f, 10f)
        };

        /// <summary>
        /// A read-only wrapper over the same array, so callers can enumerate the catalog in table
        /// order but cannot replace or reorder rows.
        /// </summary>
        public static IReadOnlyList<Entry> Entries { get; } = Array.AsReadOnly(Definitions);

        /// <summary>
        /// Linear scan by dotted key, not by token, using string inequality, which is ordinal and
        /// case-sensitive. It returns the first matching row. An unknown or null key yields false
        /// with a null entry.
        /// </summary>
        public static bool TryGet(string key, out Entry entry)
        {
            foreach (var candidate in Definitions)
            {
                if (candidate.Key != key) continue;
                entry = candidate;
                return true;
            }
            entry = null;
            return false;
        }

        /// <summary>
        /// Builds a snapshot purely from the custom styles resolved on scope. A null scope, or one
        /// not attached to a panel, returns false with a single explanatory message in place of key
        /// names.
        /// </summary>
        public static bool TrySnapshot(VisualElement scope, out PlayerThemeValues snapshot, out string[] unavailable)
        {
            // Created before the attachment check, so callers get an empty, non-null snapshot even
            // when false is returned for a detached scope.
            snapshot = new PlayerThemeValues();
            var missing = new List<string>();
            if (scope == null || scope.panel == null) { unavailable = new[] { "Attached theme scope required" }; return false; }
            foreach (var entry in Definitions)
            {
                // Each row tries only the readers for its kind. Images first try a Texture2D.
                // Failing that, a string value of none, after trimming, is stored as a null
                // texture, so the row counts as deliberately empty rather than missing. Any row
                // whose read fails lands in missing by its dotted key, including a number outside
                // its range or a duration without a unit.
                if (entry.Kind == ValueKind.Color
                    && scope.customStyle.TryGetValue(new CustomStyleProperty<Color>(entry.Token), out var color))
                    snapshot.SetColor(entry.Token, color);
                else if (entry.Kind == ValueKind.Number
                    && TryReadDimension(scope, entry, out var number))
                    snapshot.SetNumber(entry.Token, number);
                else if (entry.Kind == ValueKind.Image
                    && scope.customStyle.TryGetValue(new CustomStyleProperty<Texture2D>(entry.Token), out var texture))
                    snapshot.SetTexture(entry.Token, texture);
                else if (entry.Kind == ValueKind.Image
                    && scope.customStyle.TryGetValue(new CustomStyleProperty<string>(entry.Token), out var imageDeclaration)
                    && imageDeclaration.Trim() == "none")
                    snapshot.SetTexture(entry.Token, null);
                else missing.Add(entry.Key);
            }
            // unavailable lists dotted keys, not tokens, in table order; success means every row
            // resolved.
            unavailable = missing.ToArray();
            return missing.Count == 0;
        }

        /// <summary>
        /// Resolves a requested player profile through real attached custom
        /// styles, falling back only for the current complete snapshot.
        /// </summary>
        public static bool TrySnapshot(VisualElement scope, PlayerThemeValues overrides,
            out PlayerThemeValues snapshot, out string[] unavailable)
        {
            // Starts from the live snapshot and discards its missing list, because every row is
            // re-checked below after overrides are applied. A value the styles lacked can
            // therefore still be supplied by an override.
            TrySnapshot(scope, out snapshot, out var _);
            var missing = new List<string>();
            // For a detached scope the first call has already returned an empty snapshot, which is
            // handed back as is with the same single message.
            if (scope == null || scope.panel == null) { unavailable = new[] { "Attached theme scope required" }; return false; }
            foreach (var entry in Definitions)
            {
                // An override replaces the styled value for its token. A colour row is missing
                // only if neither source supplied a value, since colours carry no range to check.
                if (entry.Kind == ValueKind.Color)
                {
                    if (overrides != null && overrides.TryGetColor(entry.Token, out var requested))
                        snapshot.SetColor(entry.Token, requested);
                    if (!snapshot.TryGetColor(entry.Token, out _)) missing.Add(entry.Key);
                }
                else if (entry.Kind == ValueKind.Number)
                {
                    // Number overrides come from another PlayerThemeValues, so SetNumber's finite
                    // and negative-value rules already held when they were stored. The catalog
                    // range is checked only after the override is written, so an out-of-range
                    // override marks the key missing but stays in the snapshot.
                    if (overrides != null && overrides.TryGetNumber(entry.Token, out var requested))
                        snapshot.SetNumber(entry.Token, requested);
                    if (!snapshot.TryGetNumber(entry.Token, out var number)
                        || number < entry.Minimum || number > entry.Maximum) missing.Add(entry.Key);
                }
                else
                {
                    // Image overrides are looked up in the texture store only. A stored null
                    // texture, such as one recorded from none, still counts as present.
                    if (overrides != null && overrides.TryGetTexture(entry.Token, out var requested))
                        snapshot.SetTexture(entry.Token, requested);
                    if (!snapshot.TryGetTexture(entry.Token, out _)) missing.Add(entry.Key);
                }
            }
            unavailable = missing.ToArray();
            return missing.Count == 0;
        }

        /// <summary>
        /// Reads a number row from custom styles and returns true only for a finite value inside
        /// the row's inclusive range. Callers should ignore value when it returns false. Every path
        /// except the motion-duration one logs a telemetry tag naming how the value was obtained or
        /// why it was refused.
        /// </summary>
        private static bool TryReadDimension(VisualElement scope, Entry entry, out float value)
        {
            // Motion duration tokens may be declared in seconds ("s") or
            // milliseconds ("ms"). The resolved PlayerThemeValue remains
            // seconds because the slide-toggle import math expects seconds.
            if (entry.Token == "--wfw-slide-toggle-motion-duration")
            {
                // The out parameter must be assigned before the early returns below, since the
                // first read fills rawDuration rather than value.
                value = 0f;
                if (!scope.customStyle.TryGetValue(new CustomStyleProperty<string>(entry.Token), out var rawDuration))
                    return false;
                rawDuration = rawDuration.Trim();
                // ms must be tested before s, because every ms string also ends in s. Example: "
                // 250ms " trims to 250ms, loses the suffix to leave 250, parses to 250, divides to
                // 0.25 and passes the 0 to 10 range. 0.3s gives 0.3. A bare 2 with no unit returns
                // false.
                bool isMilliseconds = rawDuration.EndsWith("ms", StringComparison.OrdinalIgnoreCase);
                if (isMilliseconds)
                    rawDuration = rawDuration.Substring(0, rawDuration.Length - 2).Trim();
                else if (rawDuration.EndsWith("s", StringComparison.OrdinalIgnoreCase))
                    rawDuration = rawDuration.Substring(0, rawDuration.Length - 1).Trim();
                else
                    return false;
                // Invariant culture keeps the decimal point fixed whatever the player's locale.
                // NumberStyles.Float also allows a sign, surrounding spaces and exponents such as
                // 2.5e2.
                if (!float.TryParse(rawDuration, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    return false;
                // The range check runs after conversion, so the 0 to 10 limit applies in seconds:
                // 12000ms becomes 12 and is rejected.
                if (isMilliseconds)
                    value = value / 1000f;
                return !float.IsNaN(value)
                    && !float.IsInfinity(value)
                    && value >= entry.Minimum
                    && value <= entry.Maximum;
            }

            // The typed float read is tried first. If it fails, or yields a non-finite or
            // out-of-range value, the same token is read again as a string below rather than
            // rejected outright.
            if (scope.customStyle.TryGetValue(new CustomStyleProperty<float>(entry.Token), out value)
                && !float.IsNaN(value) && !float.IsInfinity(value) && value >= entry.Minimum && value <= entry.Maximum)
            {
                WindowFrameTelemetry.LogPlayerTheme("DIMENSION_FLOAT", entry.Key, scope, true);
                return true;
            }
            // No string form either means the token has no usable declaration for this scope.
            if (!scope.customStyle.TryGetValue(new CustomStyleProperty<string>(entry.Token), out var raw))
            {
                WindowFrameTelemetry.LogPlayerTheme("DIMENSION_UNAVAILABLE", entry.Key, scope, false);
                return false;
            }
            raw = raw.Trim();
            // An optional px suffix is stripped in any letter case. Other units such as % or em
            // stay in the text and make the parse fail. Example: 12px parses to 12 and logs
            // DIMENSION_PX. 12 logs DIMENSION_UNITLESS. 200px for a 1 to 128 row logs
            // DIMENSION_REJECTED and returns false.
            bool hasPixelSuffix = raw.EndsWith("px", StringComparison.OrdinalIgnoreCase);
            if (hasPixelSuffix) raw = raw.Substring(0, raw.Length - 2).Trim();
            bool ok = float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !float.IsNaN(value) && !float.IsInfinity(value)
                && value >= entry.Minimum && value <= entry.Maximum;
            WindowFrameTelemetry.LogPlayerTheme(ok ? (hasPixelSuffix ? "DIMENSION_PX" : "DIMENSION_UNITLESS") : "DIMENSION_REJECTED", entry.Key, scope, ok);
            return ok;
        }
    }
}
