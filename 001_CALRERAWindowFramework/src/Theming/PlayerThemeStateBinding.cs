/*
 * Keeps a UI Toolkit element's theme tokens in step with its hover, press, focus and class state.
 * The constructor decides whether the element is a scrollbar arrow, a scrollbar thumb or neither.
 * It then registers pointer, detach and focus callbacks and applies the theme once. Each handler
 * updates a flag and calls Refresh, which picks token names for one of three branches: scrollbar
 * parts, input-like controls, or line, tab and context-menu items. Refresh rebuilds the
 * PlayerThemeSurfaceBinding objects only when a chosen token or label changes, and otherwise
 * refreshes the existing ones. Dispose runs by itself when the element leaves its panel.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Theming
{
    /// <summary>Caller-owned scoped theme-state binding for transient settings controls.</summary>
    public sealed class PlayerThemeStateBinding : IDisposable
    {
        readonly VisualElement _element;
        readonly PlayerThemeValues _source;
        /// <summary>
        /// Chooses tab tokens over context-menu tokens in the last Refresh branch.
        /// </summary>
        readonly bool _tab;
        /// <summary>
        /// Binding for the element's own appearance, replaced whenever Refresh picks a different
        /// token set.
        /// </summary>
        PlayerThemeSurfaceBinding _surface;
        /// <summary>
        /// Text-colour binding for the inner label of tab and context-menu items; null for line
        /// items or when no matching label exists.
        /// </summary>
        PlayerThemeSurfaceBinding _label;
        bool _hover;
        bool _disposed;
        /// <summary>
        /// The last applied token names, compared in Refresh to choose between rebuilding and
        /// refreshing; null is a valid token meaning "not set".
        /// </summary>
        string _backgroundToken;
        string _textToken;
        string _borderToken;
        Label _currentLabel;
        readonly Scroller _scroller;
        readonly bool _scrollbarArrow;
        readonly bool _scrollbarThumb;
        /// <summary>
        /// Only created for scrollbar arrows and thumbs, so every use sits behind those flags.
        /// </summary>
        readonly PlayerThemeSurfaceBinding _scrollbarGeometry;
        bool _pressed;
        string _imageToken;
        string _tintToken;
        /// <summary>
        /// Unregisters the focus callbacks from focusOwner, which may be the parent rather than
        /// _element, so Dispose can still reach them.
        /// </summary>
        Action _releaseFocus;

        public PlayerThemeStateBinding(VisualElement element, PlayerThemeValues values, bool tab)
        {
            _element = element ?? throw new ArgumentNullException("element");
            _source = values ?? throw new ArgumentNullException("values");
            _tab = tab;
            // Null when there is no Scroller ancestor, which rules out both scrollbar roles.
            _scroller = element.GetFirstAncestorOfType<Scroller>();
            _scrollbarArrow = _scroller != null && (element == _scroller.lowButton || element == _scroller.highButton);
            _scrollbarThumb = _scroller != null && (element.ClassListContains("unity-base-slider__dragger") || element.ClassListContains("unity-slider__dragger"));
            if (_scrollbarArrow || _scrollbarThumb)
            {
                _scrollbarGeometry = new PlayerThemeSurfaceBinding(element, values).MapScrollbarGeometry(_scroller);
                if (_scrollbarThumb)
                    _scrollbarGeometry.MapGeometry(null, "--wfw-scrollbar-thumb-radius", null, null, null);
                // Registered for the trickle-down phase, so press state is tracked before handlers
                // in the target and bubble-up phases run.
                element.RegisterCallback<PointerDownEvent>(Press, TrickleDown.TrickleDown);
                element.RegisterCallback<PointerUpEvent>(Release, TrickleDown.TrickleDown);
                // Cancel and capture loss clear the press whatever the button, so a drag that ends
                // off the element does not leave it drawn pressed.
                element.RegisterCallback<PointerCancelEvent>(CancelPress);
                element.RegisterCallback<PointerCaptureOutEvent>(CaptureOut);
            }
            element.RegisterCallback<PointerEnterEvent>(Enter);
            element.RegisterCallback<PointerLeaveEvent>(Leave);
            element.RegisterCallback<DetachFromPanelEvent>(Detach);
            // Text and popup inputs take their focus on the field parent, so focus events are
            // listened for there.
            var focusOwner = element.ClassListContains("unity-base-text-field__input") || element.ClassListContains("unity-base-popup-field__input") ? element.parent : element;
            // Refresh runs on the element's scheduler rather than inside the event, which defers
            // its read of focusedElement until after the focus change.
            EventCallback<FocusInEvent> focusIn = evt => element.schedule.Execute(Refresh);
            EventCallback<FocusOutEvent> focusOut = evt => element.schedule.Execute(Refresh);
            focusOwner.RegisterCallback(focusIn);
            focusOwner.RegisterCallback(focusOut);
            _releaseFocus = () =>
            {
                focusOwner.UnregisterCallback(focusIn);
                focusOwner.UnregisterCallback(focusOut);
            };
            Refresh();
        }

        public void Refresh()
        {
            // Ignores late calls, such as scheduled focus refreshes that fire after Dispose.
            if (_disposed)
                return;
            if (_scrollbarArrow || _scrollbarThumb)
            {
                _scrollbarGeometry.Refresh();
                // A thumb stays pressed while dragged even off the pointer, but an arrow shows
                // pressed only while also hovered. Example: thumb pressed with no hover gives
                // "--wfw-scrollbar-thumb-pressed-color".
                bool pressed = _element.enabledInHierarchy && _pressed && (_scrollbarThumb || _hover);
                bool hover = _element.enabledInHierarchy && _hover;
                string name = _scrollbarArrow ? "arrow" : "thumb";
                string background = "--wfw-scrollbar-" + name + (pressed ? "-pressed-color" : hover ? "-hover-color" : "-color");
                // Only arrows get a tint token, with the same pressed, hover, default precedence
                // as the background.
                string tintToken = _scrollbarArrow ? "--wfw-scrollbar-arrow-" + (pressed ? "pressed-tint" : hover ? "hover-tint" : "tint") : null;
                bool vertical = _scroller.direction == SliderDirection.Vertical;
                bool low = _element == _scroller.lowButton;
                // Example: the low button of a vertical scroller maps to
                // "--wfw-scrollbar-up-image", and the high button of a horizontal one maps to
                // "--wfw-scrollbar-right-image".
                string imageToken = _scrollbarArrow ? "--wfw-scrollbar-" + (vertical ? low ? "up" : "down" : low ? "left" : "right") + "-image" : null;
                // Rebuilds only when a token differs, so repeated hover or press events with no
                // visual change just refresh.
                if (_surface == null || _backgroundToken != background || _imageToken != imageToken || _tintToken != tintToken)
                {
                    _surface?.Dispose();
                    _backgroundToken = background;
                    _imageToken = imageToken;
                    _tintToken = tintToken;
                    _surface = new PlayerThemeSurfaceBinding(_element, _source).MapAppearance(background, image: imageToken);
                    if (tintToken != null)
                        _surface.MapTint(tintToken);
                }
                else
                {
                    _surface.Refresh();
                }
                return;
            }
            bool textField = _element.ClassListContains("unity-base-text-field__input");
            bool popupField = _element.ClassListContains("unity-base-popup-field__input");
            bool slider = _element.ClassListContains("unity-slider__dragger") || _element.ClassListContains("unity-base-slider__dragger");
            bool invalid = false;
            // A text field counts as invalid when any ancestor has the name-invalid class; its
            // background and border tokens then become null.
            if (textField)
            {
                for (VisualElement p = _element.parent; p != null; p = p.parent)
                    if (p.ClassListContains("theme-settings-form__name-invalid"))
                    {
                        invalid = true;
                        break;
                    }
            }
            var focused = _element.panel?.focusController.focusedElement as VisualElement;
            // Focus counts on the element, on any descendant, or for inputs on the owning field
            // parent.
            bool focus = focused != null && (focused == _element || _element.Contains(focused) || (textField || popupField) && focused == _element.parent);
            if (textField || popupField || slider)
            {
                // Example: a hovered popup field uses "--wfw-surface-elevated", while an unhovered
                // text field uses "--wfw-input-bg".
                string background = invalid ? null : slider ? _hover ? "--wfw-button-bg-hover" : "--wfw-button-bg-default" : popupField && _hover ? "--wfw-surface-elevated" : "--wfw-input-bg";
                // Precedence runs invalid, then slider hover, then popup hover, then focus, then
                // the default input border.
                string fieldBorder = invalid ? null : slider ? _hover ? "--wfw-border-accent" : "--wfw-border-default" : popupField && _hover ? "--wfw-border-accent" : focus ? "--wfw-border-focus" : "--wfw-input-border";
                if (_surface == null || background != _backgroundToken || fieldBorder != _borderToken)
                {
                    _surface?.Dispose();
                    _backgroundToken = background;
                    _borderToken = fieldBorder;
                    // Sliders get no text token; text and popup inputs share the input text
                    // colour.
                    _surface = new PlayerThemeSurfaceBinding(_element, _source).MapAppearance(background, slider ? null : "--wfw-input-text", fieldBorder);
                }
                else
                {
                    _surface.Refresh();
                }
                return;
            }
            bool line = _element.ClassListContains("theme-settings-form__line-item");
            // Line items accept either active class, while tabs and menu items only check the
            // tab-active class.
            bool active = line ? _element.ClassListContains("theme-settings-form__line-item--active") || _element.ClassListContains("active") : _element.ClassListContains("windowFrame__tab-item--active");
            bool disabled = !_element.enabledInHierarchy || _element.ClassListContains("context-menu__item-disabled");
            bool unavailable = line && _element.ClassListContains("theme-settings-form__line-item--unavailable");
            // Order of precedence: an unavailable line's error background, then line active state,
            // then tab state, then context-menu hover. An unhovered or disabled menu item gets
            // null.
            string bg = unavailable ? "--wfw-color-error-subtle" : line ? active ? "--wfw-surface-elevated" : "--wfw-surface-background" : _tab ? active ? "--wfw-tab-bg-active" : "--wfw-tab-bg-inactive" : _hover && !disabled ? "--wfw-context-menu-hover-bg" : null;
            string fg = line ? "--wfw-text-primary" : _tab ? active ? "--wfw-text-primary" : "--wfw-text-secondary" : _hover && !disabled ? "--wfw-text-accent" : "--wfw-context-menu-text";
            string border = unavailable ? "--wfw-color-error" : line ? active ? "--wfw-border-focus" : "--wfw-border-subtle" : _tab && active ? "--wfw-tab-border-active" : null;
            // The label is looked up on every refresh and compared by reference, so a swapped
            // label forces a rebuild.
            Label label = line ? null : _element.Q<Label>(className: _tab ? "windowFrame__tab-label" : "context-menu__item-label");
            if (bg != _backgroundToken || fg != _textToken || border != _borderToken || (object)label != _currentLabel || _surface == null)
            {
                _label?.Dispose();
                _surface?.Dispose();
                _backgroundToken = bg;
                _textToken = fg;
                _borderToken = border;
                _currentLabel = label;
                // Line items get a full border, while tabs only get the bottom border through
                // MapBottomBorder.
                _surface = new PlayerThemeSurfaceBinding(_element, _source).MapAppearance(bg, fg, line ? border : null);
                if (!line && border != null)
                    _surface.MapBottomBorder(border);
                _label = label == null ? null : new PlayerThemeSurfaceBinding(label, _source).MapAppearance(text: fg);
            }
            else
            {
                _surface.Refresh();
                _label?.Refresh();
            }
        }

        public bool IsDisposed => _disposed;
        public void Dispose()
        {
            // Repeated calls return early, so the detach handler and the caller can both dispose.
            if (_disposed)
                return;
            _disposed = true;
            _element.UnregisterCallback<PointerEnterEvent>(Enter);
            _element.UnregisterCallback<PointerLeaveEvent>(Leave);
            _element.UnregisterCallback<DetachFromPanelEvent>(Detach);
            if (_scrollbarArrow || _scrollbarThumb)
            {
                _element.UnregisterCallback<PointerDownEvent>(Press, TrickleDown.TrickleDown);
                _element.UnregisterCallback<PointerUpEvent>(Release, TrickleDown.TrickleDown);
                _element.UnregisterCallback<PointerCancelEvent>(CancelPress);
                _element.UnregisterCallback<PointerCaptureOutEvent>(CaptureOut);
            }
            _releaseFocus?.Invoke();
            _releaseFocus = null;
            _label?.Dispose();
            _surface?.Dispose();
            _scrollbarGeometry?.Dispose();
        }

        void Press(PointerDownEvent evt)
        {
            // Only button 0 changes press state; other buttons are ignored.
            if (evt.button == 0)
            {
                _pressed = true;
                Refresh();
            }
        }

        void Release(PointerUpEvent evt)
        {
            if (evt.button == 0)
            {
                _pressed = false;
                Refresh();
            }
        }

        void CancelPress(PointerCancelEvent evt)
        {
            _pressed = false;
            Refresh();
        }

        void CaptureOut(PointerCaptureOutEvent evt)
        {
            _pressed = false;
            Refresh();
        }

        void Enter(PointerEnterEvent evt)
        {
            _hover = true;
            Refresh();
        }
        void Leave(PointerLeaveEvent evt)
        {
            _hover = false;
            Refresh();
        }
        void Detach(DetachFromPanelEvent evt)
        {
            // Only the element's own detach disposes the binding. Reattaching afterwards does not
            // restore the bindings, because a disposed instance ignores Refresh.
            if (evt.target == _element)
                Dispose();
        }
    }
}
