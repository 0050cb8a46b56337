/*
 * Applies theme token values from PlayerThemeValues to a slide toggle's track, knob and label, and
 * keeps them in step with the control's checked, hover, focus and enabled state. Geometry goes
 * through four long-lived PlayerThemeSurfaceBinding instances, while track and label colours are
 * rebuilt whenever the token names chosen for the current state change. Other inline style
 * properties use paired refresh and restore closures: refresh writes the token value and marks the
 * property owned, and restore puts back the value captured at construction only if the property
 * still holds what this binding wrote. Control events drive Refresh, and detaching the control
 * from its panel disposes the binding, undoing its writes in reverse order.
 */
using System;
using System.Collections.Generic;
using CALRERA.Extensions;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Theming
{
    internal sealed class PlayerThemeSlideToggleBinding : IDisposable
    {
        private readonly SlideToggleControl _control;
        private readonly PlayerThemeValues _values;
        private readonly VisualElement _track;
        private readonly VisualElement _knob;
        private readonly Label _label;
        private readonly PlayerThemeSurfaceBinding _geometry;
        private readonly PlayerThemeSurfaceBinding _trackGeometry;
        private readonly PlayerThemeSurfaceBinding _knobGeometry;
        private readonly PlayerThemeSurfaceBinding _labelGeometry;
        /// <summary>
        /// Null until the first Refresh, then replaced rather than mutated whenever the chosen
        /// token names change.
        /// </summary>
        private PlayerThemeSurfaceBinding _trackAppearance;
        private PlayerThemeSurfaceBinding _labelAppearance;
        /// <summary>
        /// Token names last used to build the appearance bindings; Refresh compares against them to
        /// decide between rebuilding and refreshing.
        /// </summary>
        private string _background;
        private string _border;
        private string _text;
        /// <summary>
        /// Set by pointer enter and leave, and read only when choosing the border token.
        /// </summary>
        private bool _hover;
        private bool _disposed;
        internal bool IsDisposed => _disposed;
        /// <summary>
        /// Both lists are filled in registration order; Refresh runs _refresh forward and Dispose
        /// runs _restore backward.
        /// </summary>
        private readonly List<Action> _refresh = new();
        private readonly List<Action> _restore = new();

        internal PlayerThemeSlideToggleBinding(SlideToggleControl control, PlayerThemeValues values)
        {
            _control = control;
            _values = values;
            // Track and knob are found by USS class name among the control's descendants.
            _track = control.Q(null, "slide-toggle__input");
            _knob = control.Q(null, "slide-toggle__input-knob");
            _label = control.labelElement;
            _geometry = new PlayerThemeSurfaceBinding(control, values).MapGeometry(null, null, "--wfw-slide-toggle-min-height");
            _trackGeometry = new PlayerThemeSurfaceBinding(_track, values).MapSize("--wfw-slide-toggle-track-width", "--wfw-slide-toggle-track-height", "--wfw-slide-toggle-track-width").MapGeometry("--wfw-slide-toggle-track-border-width", "--wfw-slide-toggle-track-radius", null, null, null);
            _knobGeometry = new PlayerThemeSurfaceBinding(_knob, values).MapAppearance("--wfw-slide-toggle-knob-background", null, "--wfw-slide-toggle-knob-border", null).MapSize("--wfw-slide-toggle-knob-width", "--wfw-slide-toggle-knob-height", null).MapGeometry("--wfw-slide-toggle-knob-border-width", "--wfw-slide-toggle-knob-radius", null, null, null);
            _labelGeometry = new PlayerThemeSurfaceBinding(_label, values).MapGeometry(null, null, null, "--wfw-font-size-body");
            // Row spacing goes to both vertical margins, and track height to both min and max
            // height, pinning the track height whenever the token resolves.
            BindLength("--wfw-slide-toggle-row-spacing", () => control.style.marginTop, v => control.style.marginTop = v);
            BindLength("--wfw-slide-toggle-row-spacing", () => control.style.marginBottom, v => control.style.marginBottom = v);
            BindLength("--wfw-slide-toggle-label-spacing", () => _label.style.marginRight, v => _label.style.marginRight = v);
            BindLength("--wfw-slide-toggle-track-width", () => _track.style.maxWidth, v => _track.style.maxWidth = v);
            BindLength("--wfw-slide-toggle-track-height", () => _track.style.minHeight, v => _track.style.minHeight = v);
            BindLength("--wfw-slide-toggle-track-height", () => _track.style.maxHeight, v => _track.style.maxHeight = v);
            BindLength("--wfw-slide-toggle-track-margin-top", () => _track.style.marginTop, v => _track.style.marginTop = v);
            BindLength("--wfw-slide-toggle-knob-inset", () => _knob.style.left, v => _knob.style.left = v);
            BindLength("--wfw-slide-toggle-knob-top", () => _knob.style.top, v => _knob.style.top = v);
            // The original value is captured before any write so restore can return to it.
            StyleTranslate originalTranslate = _knob.style.translate, appliedTranslate = new StyleTranslate();
            bool translateOwned = false;
            _restore.Add(() => { if (translateOwned && _knob.style.translate.Equals(appliedTranslate)) _knob.style.translate = originalTranslate; translateOwned = false; });
            // Both tokens must resolve: a checked control slides the knob by the slide distance,
            // an unchecked one by the unchecked offset, with y always 0. If either is missing, the
            // original comes back only when the current value is still the one written here; a
            // value changed by other code is left alone and ownership dropped.
            _refresh.Add(() => { if (_values.TryGetNumber("--wfw-slide-toggle-slide-distance", out var on) && _values.TryGetNumber("--wfw-slide-toggle-unchecked-translate-x", out var off)) { appliedTranslate = new Translate(control.value ? on : off, 0); _knob.style.translate = appliedTranslate; translateOwned = true; } else if (translateOwned && _knob.style.translate.Equals(appliedTranslate)) { _knob.style.translate = originalTranslate; translateOwned = false; } else { translateOwned = false; } });
            BindDuration(_track); BindDuration(_knob);
            StyleFloat originalOpacity = control.style.opacity, appliedOpacity = new StyleFloat();
            bool opacityOwned = false;
            _restore.Add(() => { if (opacityOwned && control.style.opacity.Equals(appliedOpacity)) control.style.opacity = originalOpacity; opacityOwned = false; });
            // Opacity is written only while the control is disabled in the hierarchy, so
            // re-enabling it reverts to the original on the next Refresh.
            _refresh.Add(() => { if (!control.enabledInHierarchy && _values.TryGetNumber("--wfw-slide-toggle-disabled-opacity", out float opacity)) { appliedOpacity = opacity; control.style.opacity = appliedOpacity; opacityOwned = true; } else if (opacityOwned && control.style.opacity.Equals(appliedOpacity)) { control.style.opacity = originalOpacity; opacityOwned = false; } else { opacityOwned = false; } });
            // Dispose unregisters these same method groups.
            control.RegisterCallback<ChangeEvent<bool>>(Changed);
            control.RegisterCallback<FocusInEvent>(Focused);
            control.RegisterCallback<FocusOutEvent>(Unfocused);
            control.RegisterCallback<PointerEnterEvent>(Enter);
            control.RegisterCallback<PointerLeaveEvent>(Leave);
            control.RegisterCallback<DetachFromPanelEvent>(Detached);
            // Applies every mapping once at construction.
            Refresh();
        }

        internal void Refresh()
        {
            // Guards calls that arrive after Dispose, such as a scheduled focus refresh.
            if (_disposed) return;
            var focused = _control.panel?.focusController.focusedElement as VisualElement;
            // The control counts as focused when it or a descendant holds focus; with no panel
            // there is no focus.
            var keyboardFocus = focused != null && (focused == _control || _control.Contains(focused));
            var enabled = _control.enabledInHierarchy;
            string background = _control.value ? "--wfw-slide-toggle-on-background" : "--wfw-slide-toggle-off-background";
            // Focus wins over hover, which wins over the default; a disabled control always gets
            // the default border. Example: enabled, hovered and focused gives the focus border.
            string border = enabled && keyboardFocus
                ? "--wfw-slide-toggle-focus-border"
                : enabled && _hover
                    ? "--wfw-slide-toggle-hover-border"
                    : "--wfw-slide-toggle-border";
            string text = enabled ? "--wfw-text-primary" : "--wfw-text-disabled";
            // The old binding is disposed before a new one is built on the same element; with
            // unchanged names, refreshing the existing binding picks up new token values.
            if (_trackAppearance == null || background != _background || border != _border)
            {
                _trackAppearance?.Dispose();
                _background = background;
                _border = border;
                _trackAppearance = new PlayerThemeSurfaceBinding(_track, _values).MapAppearance(background, null, border, null);
            }
            else
            {
                _trackAppearance.Refresh();
            }
            if (_labelAppearance == null || text != _text)
            {
                _labelAppearance?.Dispose();
                _text = text;
                _labelAppearance = new PlayerThemeSurfaceBinding(_label, _values).MapAppearance(null, text, null, null);
            }
            else
            {
                _labelAppearance.Refresh();
            }
            // Geometry refreshes after appearance, then the custom closures run in the order they
            // were added.
            _geometry.Refresh();
            _trackGeometry.Refresh();
            _knobGeometry.Refresh();
            _labelGeometry.Refresh();
            foreach (var action in _refresh) action();
        }

        /// <summary>
        /// The inline value at bind time is kept as the original, and a token number is applied as
        /// a pixel length. Example: marginTop 4 and token 8 sets 8 and takes ownership; if the
        /// token later fails and the style is still 8, it returns to 4; if other code set 12, it
        /// stays 12 and ownership is dropped.
        /// </summary>
        private void BindLength(string token, Func<StyleLength> get, Action<StyleLength> set)
        {
            StyleLength original = get();
            StyleLength applied = new StyleLength();
            bool owned = false;
            Action restore = () => { if (owned && get().Equals(applied)) set(original); owned = false; };
            _restore.Add(restore);
            _refresh.Add(() => { if (_values.TryGetNumber(token, out var value)) { applied = value; set(applied); owned = true; } else restore(); });
        }

        /// <summary>
        /// The token number is read as seconds and replaces the whole transitionDuration list with
        /// a single entry.
        /// </summary>
        private void BindDuration(VisualElement element)
        {
            StyleList<TimeValue> original = element.style.transitionDuration;
            StyleList<TimeValue> applied = new StyleList<TimeValue>();
            bool owned = false;
            Action restore = () => { if (owned && element.style.transitionDuration.Equals(applied)) element.style.transitionDuration = original; owned = false; };
            _restore.Add(restore);
            _refresh.Add(() => { if (_values.TryGetNumber("--wfw-slide-toggle-motion-duration", out var value)) { applied = new List<TimeValue> { new(value, TimeUnit.Second) }; element.style.transitionDuration = applied; owned = true; } else restore(); });
        }
        private void Changed(ChangeEvent<bool> evt) => Refresh();
        /// <summary>
        /// Focus changes refresh on a later scheduler tick, after the focus event has finished
        /// dispatching, rather than inside it.
        /// </summary>
        private void Focused(FocusInEvent evt) => _control.schedule.Execute(Refresh);
        private void Unfocused(FocusOutEvent evt) => _control.schedule.Execute(Refresh);
        private void Enter(PointerEnterEvent evt) { _hover = true; Refresh(); }
        private void Leave(PointerLeaveEvent evt) { _hover = false; Refresh(); }
        /// <summary>
        /// Only a detach whose target is the control itself disposes the binding.
        /// </summary>
        private void Detached(DetachFromPanelEvent evt) { if (evt.target == _control) Dispose(); }

        /// <summary>
        /// Safe to call twice: the flag makes later calls and later Refresh calls return at once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _control.UnregisterCallback<ChangeEvent<bool>>(Changed);
            _control.UnregisterCallback<FocusInEvent>(Focused);
            _control.UnregisterCallback<FocusOutEvent>(Unfocused);
            _control.UnregisterCallback<PointerEnterEvent>(Enter);
            _control.UnregisterCallback<PointerLeaveEvent>(Leave);
            _control.UnregisterCallback<DetachFromPanelEvent>(Detached);
            _trackAppearance?.Dispose();
            _labelAppearance?.Dispose();
            _geometry.Dispose();
            _trackGeometry.Dispose();
            _knobGeometry.Dispose();
            _labelGeometry.Dispose();
            // Restores run newest first, so the property written last is put back first.
            for (int i = _restore.Count - 1; i >= 0; i--) _restore[i]();
            _restore.Clear();
            _refresh.Clear();
        }
    }
}
