/*
 * Pushes theme token values onto one UI Toolkit context-menu element, choosing the tokens from the
 * element's class: menu item, menu, title label, separator or empty-option label. Geometry
 * bindings are built once in the constructor. For items, the appearance bindings are rebuilt
 * whenever hover or disabled state changes which token names apply. Single style properties are
 * driven by paired closures in _refresh and _restore: a refresh closure writes the token when it
 * exists, and a restore closure puts back the style captured at construction. Refresh runs at
 * construction and on pointer enter and leave. Detaching the element disposes the binding, which
 * undoes everything in reverse order.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Theming
{
    internal sealed class PlayerThemeContextMenuBinding : System.IDisposable
    {
        private readonly VisualElement _element; private readonly PlayerThemeValues _values;
        /// <summary>
        /// Geometry bindings live as long as this binding and are only refreshed, never rebuilt.
        /// </summary>
        private readonly PlayerThemeSurfaceBinding _geometry, _captionGeometry, _indicatorGeometry;
        private readonly Label _caption; private readonly VisualElement _indicator; private readonly bool _item;
        /// <summary>
        /// Replaced as a group whenever Refresh picks different token names for an item.
        /// </summary>
        private PlayerThemeSurfaceBinding _appearance, _captionAppearance, _indicatorAppearance;
        /// <summary>
        /// Hold the token names last used to build _appearance, so Refresh can tell whether a
        /// rebuild is needed.
        /// </summary>
        private string _background, _text, _tint; private bool _hover, _disposed;
        internal bool IsDisposed => _disposed;
        /// <summary>
        /// Each BindLength call, and each opacity or border-width override, adds one closure to
        /// both lists. Refresh runs them in order, and Dispose runs the restores in reverse.
        /// </summary>
        private readonly System.Collections.Generic.List<System.Action> _refresh = new System.Collections.Generic.List<System.Action>();
        private readonly System.Collections.Generic.List<System.Action> _restore = new System.Collections.Generic.List<System.Action>();
        internal PlayerThemeContextMenuBinding(VisualElement element, PlayerThemeValues values)
        {
            // The item check happens once here, so changing the element's classes later does not
            // switch which branch applies.
            _element = element; _values = values; _item = element.ClassListContains("context-menu__item");
            _geometry = new PlayerThemeSurfaceBinding(element, values);
            if (_item)
            {
                _geometry.MapGeometry(null, null, "--wfw-context-menu-item-min-height", null, null);
                BindPadding(element, "--wfw-context-menu-item-padding-x", "--wfw-context-menu-item-padding-y");
                _caption = element.Q<Label>(null, "context-menu__item-label");
                _indicator = element.Q(null, "context-menu__item-checked-box");
                if (_caption != null)
                {
                    _captionGeometry = new PlayerThemeSurfaceBinding(_caption, values).MapGeometry(null, null, null, "--wfw-context-menu-item-font-size", null);
                    BindPadding(_caption, "--wfw-context-menu-label-padding-x", "--wfw-context-menu-label-padding-y");
                }
                if (_indicator != null)
                {
                    _indicatorGeometry = new PlayerThemeSurfaceBinding(_indicator, values).MapSize(
                        "--wfw-context-menu-selected-width", "--wfw-context-menu-selected-height", "--wfw-context-menu-selected-width");
                    BindLength("--wfw-context-menu-selected-height", () => _indicator.style.minHeight, v => _indicator.style.minHeight = v);
                    BindLength("--wfw-context-menu-selected-spacing", () => _indicator.style.marginLeft, v => _indicator.style.marginLeft = v);
                }
                // The opacity override records the style present at construction. Restore only
                // writes that value back if the style still equals what this binding applied, so a
                // value another writer set in the meantime is left alone.
                StyleFloat original = element.style.opacity; StyleFloat applied = default; bool owned = false;
                System.Action restore = () => { if (owned) { if (element.style.opacity.Equals(applied)) { element.style.opacity = original; } } owned = false; };
                _restore.Add(restore);
                _refresh.Add(() =>
                {
                    // Disabled is re-evaluated on every refresh. When the element is enabled or
                    // the token is absent, the override is undone.
                    if (Disabled && values.TryGetNumber("--wfw-context-menu-disabled-opacity", out float opacity))
                    {
                        applied = opacity; element.style.opacity = applied; owned = true;
                    }
                    else
                    {
                        restore();
                    }
                });
                // Hover tracking is wired only for items, since only items change tokens with
                // pointer state.
                element.RegisterCallback<PointerEnterEvent>(Enter); element.RegisterCallback<PointerLeaveEvent>(Leave);
            }
            else if (element.ClassListContains("context-menu"))
            {
                _geometry.MapAppearance("--wfw-context-menu-bg", "--wfw-context-menu-text", "--wfw-context-menu-border", null)
                    .MapGeometry("--wfw-context-menu-border-width", "--wfw-context-menu-radius", null, null, null);
                BindPadding(element, "--wfw-context-menu-padding-x", "--wfw-context-menu-padding-y");
            }
            else if (element.ClassListContains("context-menu__title-label"))
            {
                _geometry.MapAppearance("--wfw-context-menu-title-bg", "--wfw-context-menu-title-text", null, null)
                    .MapGeometry(null, null, null, "--wfw-context-menu-title-font-size", null).MapBottomBorder("--wfw-context-menu-title-border");
                BindPadding(element, "--wfw-context-menu-title-padding-x", "--wfw-context-menu-title-padding-y");
                // A single margin token drives all four sides, each with its own saved original.
                BindLength("--wfw-context-menu-title-margin", () => element.style.marginLeft, v => element.style.marginLeft = v);
                BindLength("--wfw-context-menu-title-margin", () => element.style.marginRight, v => element.style.marginRight = v);
                BindLength("--wfw-context-menu-title-margin", () => element.style.marginTop, v => element.style.marginTop = v);
                BindLength("--wfw-context-menu-title-margin", () => element.style.marginBottom, v => element.style.marginBottom = v);
                StyleFloat original = element.style.borderBottomWidth; StyleFloat applied = default; bool owned = false;
                System.Action restore = () => { if (owned) { if (element.style.borderBottomWidth.Equals(applied)) { element.style.borderBottomWidth = original; } } owned = false; };
                _restore.Add(restore);
                _refresh.Add(() => { if (values.TryGetNumber("--wfw-context-menu-title-border-width", out float width)) { applied = width; element.style.borderBottomWidth = applied; owned = true; } else restore(); });
            }
            else if (element.ClassListContains("context-menu__separator"))
            {
                _geometry.MapAppearance("--wfw-context-menu-separator-color", null, null, null).MapSize(null, "--wfw-context-menu-separator-thickness", null);
                BindLength("--wfw-context-menu-separator-spacing", () => element.style.marginTop, v => element.style.marginTop = v);
                BindLength("--wfw-context-menu-separator-spacing", () => element.style.marginBottom, v => element.style.marginBottom = v);
            }
            else if (element.ClassListContains("context-menu__no-option-label"))
            {
                _geometry.MapAppearance(null, "--wfw-context-menu-empty-text", null, null).MapGeometry(null, null, null, "--wfw-context-menu-item-font-size", null);
                BindPadding(element, "--wfw-context-menu-label-padding-x", "--wfw-context-menu-label-padding-y");
            }
            // The detach callback is registered for every element kind. The final Refresh applies
            // token values immediately.
            element.RegisterCallback<DetachFromPanelEvent>(Detached); Refresh();
        }
        /// <summary>
        /// True when the element or one of its ancestors is disabled, or when it carries the
        /// disabled class.
        /// </summary>
        private bool Disabled => !_element.enabledInHierarchy || _element.ClassListContains("context-menu__item-disabled");
        internal void Refresh()
        {
            if (_disposed) { return; }
            if (_item)
            {
                // Hover is ignored while disabled. A hovered disabled item uses item-bg,
                // disabled-text and selected-disabled-tint.
                bool hover = _hover && !Disabled;
                string background = hover ? "--wfw-context-menu-hover-bg" : "--wfw-context-menu-item-bg";
                string text = Disabled ? "--wfw-context-menu-disabled-text" : hover ? "--wfw-context-menu-hover-text" : "--wfw-context-menu-text";
                string tint = Disabled ? "--wfw-context-menu-selected-disabled-tint" : hover ? "--wfw-context-menu-selected-hover-tint" : "--wfw-context-menu-selected-tint";
                // Token names are fixed inside a surface binding, so a state change disposes the
                // old appearance bindings and creates new ones. When the names are unchanged, a
                // refresh is enough to pick up new token values.
                if (_appearance == null || background != _background || text != _text || tint != _tint)
                {
                    _appearance?.Dispose(); _captionAppearance?.Dispose(); _indicatorAppearance?.Dispose();
                    _background = background; _text = text; _tint = tint;
                    _appearance = new PlayerThemeSurfaceBinding(_element, _values).MapAppearance(background, text, null, null);
                    if (_caption != null) { _captionAppearance = new PlayerThemeSurfaceBinding(_caption, _values).MapAppearance(null, text, null, null); }
                    if (_indicator != null)
                    {
                        // The indicator gets the check icon and a state-dependent tint. The
                        // caption only gets the text color.
                        _indicatorAppearance = new PlayerThemeSurfaceBinding(_indicator, _values).MapAppearance(null, null, null, "--wfw-icon-check").MapIconTint(tint, null);
                    }
                }
                else
                {
                    _appearance.Refresh(); _captionAppearance?.Refresh(); _indicatorAppearance?.Refresh();
                }
            }
            // Geometry and the single-property closures are refreshed on every call, whatever the
            // hover state.
            _geometry.Refresh();
            _captionGeometry?.Refresh(); _indicatorGeometry?.Refresh();
            foreach (System.Action refresh in _refresh) { refresh(); }
        }
        private void BindPadding(VisualElement element, string horizontal, string vertical)
        {
            BindLength(horizontal, () => element.style.paddingLeft, v => element.style.paddingLeft = v);
            BindLength(horizontal, () => element.style.paddingRight, v => element.style.paddingRight = v);
            BindLength(vertical, () => element.style.paddingTop, v => element.style.paddingTop = v);
            BindLength(vertical, () => element.style.paddingBottom, v => element.style.paddingBottom = v);
        }
        /// <summary>
        /// The float token value becomes a pixel StyleLength. For example, with padding originally
        /// 4 and a token of 8, the closure sets 8 and marks the value owned. If the token then
        /// disappears, the current 8 equals applied, so the style returns to 4. If other code had
        /// set 6 meanwhile, 6 stays and ownership is dropped.
        /// </summary>
        private void BindLength(string token, System.Func<StyleLength> get, System.Action<StyleLength> set)
        {
            StyleLength original = get(); StyleLength applied = default; bool owned = false;
            System.Action restore = () => { if (owned) { if (get().Equals(applied)) { set(original); } } owned = false; };
            _restore.Add(restore);
            _refresh.Add(() => { if (_values.TryGetNumber(token, out float value)) { applied = value; set(applied); owned = true; } else restore(); });
        }
        private void Enter(PointerEnterEvent evt) { _hover = true; Refresh(); }
        private void Leave(PointerLeaveEvent evt) { _hover = false; Refresh(); }
        /// <summary>
        /// Detach events can target descendants, so only this element's own detachment disposes the
        /// binding.
        /// </summary>
        private void Detached(DetachFromPanelEvent evt) { if (evt.target == _element) { Dispose(); } }
        /// <summary>
        /// Safe to call repeatedly. After disposal, Refresh returns at once. Restores run
        /// last-registered-first, then both closure lists are emptied.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) { return; }
            _disposed = true;
            _element.UnregisterCallback<PointerEnterEvent>(Enter); _element.UnregisterCallback<PointerLeaveEvent>(Leave); _element.UnregisterCallback<DetachFromPanelEvent>(Detached);
            _appearance?.Dispose(); _captionAppearance?.Dispose(); _indicatorAppearance?.Dispose(); _geometry.Dispose(); _captionGeometry?.Dispose(); _indicatorGeometry?.Dispose();
            for (int i = _restore.Count - 1; i >= 0; i--) { _restore[i](); } _restore.Clear(); _refresh.Clear();
        }
    }
}
