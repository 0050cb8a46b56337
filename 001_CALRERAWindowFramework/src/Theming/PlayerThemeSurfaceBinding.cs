/*
 * Mirrors theme token values from a PlayerThemeValues source onto the inline style of one UI
 * Toolkit VisualElement, re-applies them when Refresh runs, and undoes them on Dispose or when the
 * element leaves its panel. Each Map method captures the property's current inline value, appends
 * a refresh closure and a restore closure to two lists, then calls Refresh so the values apply at
 * once. Each closure pair shares captured original, applied and owned locals. A restore writes the
 * original back only when the property still holds the value this binding applied, so writes made
 * later by other code survive. Map methods throw after disposal, while Refresh and Dispose then do
 * nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Theming;

/// <summary>Holds every token observer of one retained element alive while that element remains in a panel.</summary>
public sealed class PlayerThemeSurfaceBinding : IDisposable
{
    /// <summary>
    /// The element whose inline style every binding reads and writes; its panel detach also
    /// triggers disposal.
    /// </summary>
    private readonly VisualElement _element;
    /// <summary>
    /// Lookup source for every token; a failed TryGet makes the matching binding restore its
    /// original value.
    /// </summary>
    private readonly PlayerThemeValues _values;
    /// <summary>
    /// Refresh runs these closures in registration order, so later bindings on the same property
    /// win.
    /// </summary>
    private readonly List<Action> _refresh = new();
    /// <summary>
    /// Dispose runs these closures in reverse registration order.
    /// </summary>
    private readonly List<Action> _restore = new();
    private bool _disposed;

    public PlayerThemeSurfaceBinding(VisualElement element, PlayerThemeValues values)
    {
        _element = element ?? throw new ArgumentNullException(nameof(element));
        _values = values ?? throw new ArgumentNullException(nameof(values));
        // Detaching from a panel disposes the binding, and reattaching does not bind again, so a
        // fresh binding is needed for each panel stay.
        element.RegisterCallback<DetachFromPanelEvent>(Detach);
    }

    /// <summary>Maps surface colors. A null token leaves that part of the surface unbound.</summary>
    public PlayerThemeSurfaceBinding MapAppearance(
        string background = null,
        string text = null,
        string border = null,
        string image = null)
    {
        EnsureActive();
        if (background != null)
            BindColor(background, () => _element.style.backgroundColor, value => _element.style.backgroundColor = value);
        if (text != null)
            BindColor(text, () => _element.style.color, value => _element.style.color = value);
        if (border != null)
        {
            // One border token drives four sides, and each side keeps its own original and
            // ownership, so a side that another writer overwrote is left alone on restore.
            BindColor(border, () => _element.style.borderLeftColor, value => _element.style.borderLeftColor = value);
            BindColor(border, () => _element.style.borderRightColor, value => _element.style.borderRightColor = value);
            BindColor(border, () => _element.style.borderTopColor, value => _element.style.borderTopColor = value);
            BindColor(border, () => _element.style.borderBottomColor, value => _element.style.borderBottomColor = value);
        }
        if (image != null)
        {
            var original = _element.style.backgroundImage;
            var applied = default(StyleBackground);
            var owned = false;
            // An absent artifact only restores the image when the applied one is still in place.
            void Restore()
            {
                if (owned && _element.style.backgroundImage.Equals(applied))
                    _element.style.backgroundImage = original;
                owned = false;
            }
            _restore.Add(Restore);
            _refresh.Add(() =>
            {
                // A successful lookup that yields a null texture clears the image with
                // StyleKeyword.None; a failed lookup restores the original image instead.
                if (_values.TryGetTexture(image, out var texture))
                {
                    applied = texture == null ? new StyleBackground(StyleKeyword.None) : new StyleBackground(texture);
                    _element.style.backgroundImage = applied;
                    owned = true;
                }
                else Restore();
            });
        }
        // Refresh reruns every closure registered so far, not only the ones this call added.
        Refresh();
        return this;
    }

    /// <summary>Maps retained custom-cursor artwork. A null token or unauthored texture releases only uncontested ownership.</summary>
    public PlayerThemeSurfaceBinding MapCursor(string token) => MapCursor(() => token);

    /// <summary>
    /// The token is chosen on each refresh from the current orientation, so a later Refresh
    /// switches between the horizontal and vertical cursor tokens.
    /// </summary>
    internal PlayerThemeSurfaceBinding MapSplitViewCursor(TwoPaneSplitView split) => MapCursor(
        () => split.orientation == TwoPaneSplitViewOrientation.Horizontal
            ? "--wfw-cursor-dragline"
            : "--wfw-cursor-dragline-vertical");

    private PlayerThemeSurfaceBinding MapCursor(Func<string> token)
    {
        EnsureActive();
        var original = _element.style.cursor;
        var applied = default(StyleCursor);
        var owned = false;
        void Restore()
        {
            if (owned && _element.style.cursor.Equals(applied))
                _element.style.cursor = original;
            owned = false;
        }
        _restore.Add(Restore);
        _refresh.Add(() =>
        {
            // The token delegate is evaluated again on each refresh; a failed lookup restores the
            // cursor captured when the mapping was made.
            if (!_values.TryGetTexture(token(), out var texture))
            {
                Restore();
                return;
            }
            // The hotspot is the texture centre, so a 32 by 32 texture gets a hotspot of (16, 16).
            applied = texture == null
                ? new StyleCursor(StyleKeyword.None)
                : new StyleCursor(new Cursor
                {
                    texture = texture,
                    hotspot = new Vector2(texture.width * 0.5f, texture.height * 0.5f)
                });
            _element.style.cursor = applied;
            owned = true;
        });
        Refresh();
        return this;
    }

    /// <summary>Maps the affordance rhythm of a retained modal-window host.</summary>
    public PlayerThemeSurfaceBinding MapModalQueue()
    {
        EnsureActive();
        // On any element that is not a WindowModal, nothing is registered and no refresh runs.
        if (_element is not WindowModal modal)
            return this;
        var original = modal.QueuePresentation;
        // Owned starts false, so restore does nothing until the first refresh has applied a value.
        var applied = original;
        var owned = false;
        _restore.Add(() =>
        {
            if (owned && modal.QueuePresentation.Equals(applied))
                modal.ApplyQueuePresentation(original.MotionMilliseconds, original.CardGap, original.BottomFade);
        });
        _refresh.Add(() =>
        {
            // Each refresh starts again from the captured original, so a token that disappears
            // falls back to the original setting instead of keeping the previous theme's value.
            var next = original;
            if (_values.TryGetNumber("--wfw-modal-motion-ms", out var motion))
                next.MotionMilliseconds = motion;
            if (_values.TryGetNumber("--wfw-modal-card-gap", out var gap))
                next.CardGap = gap;
            if (_values.TryGetNumber("--wfw-modal-bottom-fade", out var fade))
                next.BottomFade = fade;
            // Applied is read back from the modal after the call, so the restore comparison uses
            // the value the modal holds rather than the values that were requested.
            modal.ApplyQueuePresentation(next.MotionMilliseconds, next.CardGap, next.BottomFade);
            applied = modal.QueuePresentation;
            // Ownership is taken even when none of the three tokens resolved, because the original
            // values were still written through ApplyQueuePresentation.
            owned = true;
        });
        Refresh();
        return this;
    }

    /// <summary>Applies the selected theme's resolved typeface when the theme names one. A missing font asset applies no font.</summary>
    public PlayerThemeSurfaceBinding MapFont()
    {
        EnsureActive();
        var originalFont = _element.style.unityFont;
        var appliedFont = default(StyleFont);
        var originalDefinition = _element.style.unityFontDefinition;
        var appliedDefinition = default(StyleFontDefinition);
        var owned = false;
        _restore.Add(() =>
        {
            // Font and font definition are compared and restored independently, so either one
            // survives if other code replaced only that one.
            if (!owned) return;
            if (_element.style.unityFont.Equals(appliedFont)) _element.style.unityFont = originalFont;
            if (_element.style.unityFontDefinition.Equals(appliedDefinition)) _element.style.unityFontDefinition = originalDefinition;
        });
        _refresh.Add(() =>
        {
            // With no font id, the refresh returns without restoring anything, so a font applied
            // under an earlier theme stays in place until Dispose.
            if (_values.FontId == null)
                return;
            // A font id without a resolved Font asset clears both properties with
            // StyleKeyword.None rather than keeping the previous font.
            appliedFont = _values.Font == null
                ? new StyleFont(StyleKeyword.None)
                : new StyleFont(_values.Font);
            appliedDefinition = _values.Font == null
                ? new StyleFontDefinition(StyleKeyword.None)
                : new StyleFontDefinition(FontDefinition.FromFont(_values.Font));
            _element.style.unityFont = appliedFont;
            _element.style.unityFontDefinition = appliedDefinition;
            owned = true;
        });
        Refresh();
        return this;
    }

    /// <summary>
    /// The suppressFrameGeometry delegate is evaluated on every refresh and only gates border width
    /// and corner radius; while it returns true those bindings restore their originals. Min height
    /// and font size ignore it.
    /// </summary>
    public PlayerThemeSurfaceBinding MapGeometry(
        string borderWidth = null,
        string cornerRadius = null,
        string minHeight = null,
        string fontSize = null,
        Func<bool> suppressFrameGeometry = null)
    {
        EnsureActive();
        if (borderWidth != null)
        {
            // Border widths are StyleFloat properties and go through BindNumber, while radii,
            // sizes and font size are StyleLength values.
            BindNumber(borderWidth, () => _element.style.borderLeftWidth, value => _element.style.borderLeftWidth = value, suppressFrameGeometry);
            BindNumber(borderWidth, () => _element.style.borderRightWidth, value => _element.style.borderRightWidth = value, suppressFrameGeometry);
            BindNumber(borderWidth, () => _element.style.borderTopWidth, value => _element.style.borderTopWidth = value, suppressFrameGeometry);
            BindNumber(borderWidth, () => _element.style.borderBottomWidth, value => _element.style.borderBottomWidth = value, suppressFrameGeometry);
        }
        if (cornerRadius != null)
        {
            BindLength(cornerRadius, () => _element.style.borderTopLeftRadius, value => _element.style.borderTopLeftRadius = value, suppressFrameGeometry);
            BindLength(cornerRadius, () => _element.style.borderTopRightRadius, value => _element.style.borderTopRightRadius = value, suppressFrameGeometry);
            BindLength(cornerRadius, () => _element.style.borderBottomLeftRadius, value => _element.style.borderBottomLeftRadius = value, suppressFrameGeometry);
            BindLength(cornerRadius, () => _element.style.borderBottomRightRadius, value => _element.style.borderBottomRightRadius = value, suppressFrameGeometry);
        }
        if (minHeight != null)
            BindLength(minHeight, () => _element.style.minHeight, value => _element.style.minHeight = value);
        if (fontSize != null)
            BindLength(fontSize, () => _element.style.fontSize, value => _element.style.fontSize = value);
        Refresh();
        return this;
    }

    public PlayerThemeSurfaceBinding MapSize(string width = null, string height = null, string minWidth = null)
    {
        EnsureActive();
        if (width != null)
            BindLength(width, () => _element.style.width, value => _element.style.width = value);
        if (height != null)
            BindLength(height, () => _element.style.height, value => _element.style.height = value);
        if (minWidth != null)
            BindLength(minWidth, () => _element.style.minWidth, value => _element.style.minWidth = value);
        Refresh();
        return this;
    }

    public PlayerThemeSurfaceBinding MapScrollbarGeometry(Scroller scroller)
    {
        EnsureActive();
        // The element's scroller role is fixed here, by reference identity or dragger class, when
        // the mapping is made; only the direction is read again on each refresh.
        bool scrollerElement = ReferenceEquals(_element, scroller);
        bool button = ReferenceEquals(_element, scroller.lowButton) || ReferenceEquals(_element, scroller.highButton);
        bool slider = ReferenceEquals(_element, scroller.slider);
        bool dragger = _element.ClassListContains("unity-base-slider__dragger")
            || _element.ClassListContains("unity-slider__dragger");
        bool Horizontal() => scroller.direction == SliderDirection.Horizontal;
        bool Vertical() => scroller.direction == SliderDirection.Vertical;
        // Example: in a horizontal scroller the slider gets a null width token, so its widths
        // restore, and the thickness token for its heights. A low button gets the arrow size for
        // width and thickness for height.
        if (scrollerElement || button || slider || dragger)
        {
            // A null token name makes that binding restore its original value instead of looking
            // anything up.
            string DeviceToken() => Vertical()
                ? "--wfw-scrollbar-thickness"
                : button ? "--wfw-scrollbar-arrow-size" : null;
            string OrthogonalToken() => Horizontal()
                ? "--wfw-scrollbar-thickness"
                : button ? "--wfw-scrollbar-arrow-size" : null;
            BindLength(DeviceToken, () => _element.style.width, value => _element.style.width = value);
            BindLength(DeviceToken, () => _element.style.minWidth, value => _element.style.minWidth = value);
            BindLength(DeviceToken, () => _element.style.maxWidth, value => _element.style.maxWidth = value);
            BindLength(OrthogonalToken, () => _element.style.height, value => _element.style.height = value);
            BindLength(OrthogonalToken, () => _element.style.minHeight, value => _element.style.minHeight = value);
            BindLength(OrthogonalToken, () => _element.style.maxHeight, value => _element.style.maxHeight = value);
        }
        if (slider)
        {
            // The slider margins reserve room for the arrow buttons along the scroll axis.
            BindLength("--wfw-scrollbar-arrow-size", () => _element.style.marginTop, value => _element.style.marginTop = value, Horizontal);
            BindLength("--wfw-scrollbar-arrow-size", () => _element.style.marginBottom, value => _element.style.marginBottom = value, Horizontal);
            BindLength("--wfw-scrollbar-arrow-size", () => _element.style.marginLeft, value => _element.style.marginLeft = value, Vertical);
            BindLength("--wfw-scrollbar-arrow-size", () => _element.style.marginRight, value => _element.style.marginRight = value, Vertical);
        }
        Refresh();
        return this;
    }

    public PlayerThemeSurfaceBinding MapTint(string token)
    {
        EnsureActive();
        BindColor(token, () => _element.style.unityBackgroundImageTintColor, value => _element.style.unityBackgroundImageTintColor = value);
        Refresh();
        return this;
    }

    public PlayerThemeSurfaceBinding MapPadding(string token)
    {
        EnsureActive();
        BindLength(token, () => _element.style.paddingLeft, value => _element.style.paddingLeft = value);
        BindLength(token, () => _element.style.paddingRight, value => _element.style.paddingRight = value);
        BindLength(token, () => _element.style.paddingTop, value => _element.style.paddingTop = value);
        BindLength(token, () => _element.style.paddingBottom, value => _element.style.paddingBottom = value);
        Refresh();
        return this;
    }

    /// <summary>
    /// Callers run this after the theme values change; a disposed binding ignores the call.
    /// </summary>
    public void Refresh()
    {
        if (_disposed)
            return;
        foreach (var action in _refresh)
            action();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _element.UnregisterCallback<DetachFromPanelEvent>(Detach);
        // Reverse order unwinds stacked bindings. Example: MapAppearance border and
        // MapBottomBorder both bind borderBottomColor, and the second captured the first's colour
        // as its original. Undoing the second first restores that colour, which lets the first
        // restore the pre-theme value.
        for (var index = _restore.Count - 1; index >= 0; index--)
            _restore[index]();
        // Clearing both lists releases the closures and the values they captured.
        _refresh.Clear();
        _restore.Clear();
    }

    public bool IsDisposed => _disposed;

    public PlayerThemeSurfaceBinding MapBottomBorder(string token)
    {
        EnsureActive();
        BindColor(
            token,
            () => _element.style.borderBottomColor,
            value => _element.style.borderBottomColor = value);
        Refresh();
        return this;
    }

    /// <summary>
    /// The hover token replaces the normal token only while the pointer is over the hover owner and
    /// a hover token was given.
    /// </summary>
    public PlayerThemeSurfaceBinding MapIconTint(string normal, string hover = null)
    {
        EnsureActive();
        var hovering = false;
        var original = _element.style.unityBackgroundImageTintColor;
        var applied = default(StyleColor);
        var owned = false;
        // A context-menu check box follows the hover state of its parent item.
        var hoverOwner = _element.ClassListContains("context-menu__item-checked-box") && _element.parent != null
            ? _element.parent
            : _element;
        void OnEnter(PointerEnterEvent evt)
        {
            // Only enter and leave events targeted at the hover owner itself change the hover
            // flag.
            if (ReferenceEquals(evt.target, hoverOwner))
            {
                hovering = true;
                // This Refresh reruns every binding on the element, not only the tint.
                Refresh();
            }
        }
        void OnLeave(PointerLeaveEvent evt)
        {
            if (ReferenceEquals(evt.target, hoverOwner))
            {
                hovering = false;
                Refresh();
            }
        }
        hoverOwner.RegisterCallback<PointerEnterEvent>(OnEnter);
        hoverOwner.RegisterCallback<PointerLeaveEvent>(OnLeave);
        // Restore also unregisters the pointer handlers, which matters when they were attached to
        // the parent rather than the bound element.
        _restore.Add(() =>
        {
            hoverOwner.UnregisterCallback<PointerEnterEvent>(OnEnter);
            hoverOwner.UnregisterCallback<PointerLeaveEvent>(OnLeave);
            if (owned && _element.style.unityBackgroundImageTintColor.Equals(applied))
                _element.style.unityBackgroundImageTintColor = original;
        });
        _refresh.Add(() =>
        {
            // Example: with hover null, the normal token is always used, whatever the hover flag
            // says.
            if (_values.TryGetColor(hovering && hover != null ? hover : normal, out var color))
            {
                applied = new StyleColor(color);
                _element.style.unityBackgroundImageTintColor = applied;
                owned = true;
            }
            else if (owned && _element.style.unityBackgroundImageTintColor.Equals(applied))
            {
                _element.style.unityBackgroundImageTintColor = original;
                owned = false;
            }
        });
        Refresh();
        return this;
    }

    /// <summary>
    /// Shared pattern for the colour, number and length binders: capture the current value now,
    /// apply on a successful lookup, and restore only while the applied value is still present.
    /// </summary>
    private void BindColor(string token, Func<StyleColor> get, Action<StyleColor> set)
    {
        var original = get();
        var applied = default(StyleColor);
        var owned = false;
        void Restore()
        {
            if (owned && get().Equals(applied))
                set(original);
            owned = false;
        }
        _restore.Add(Restore);
        _refresh.Add(() =>
        {
            if (_values.TryGetColor(token, out var color))
            {
                applied = new StyleColor(color);
                set(applied);
                owned = true;
            }
            else Restore();
        });
    }

    private void BindNumber(string token, Func<StyleFloat> get, Action<StyleFloat> set, Func<bool> suppress)
    {
        var original = get();
        var applied = default(StyleFloat);
        var owned = false;
        void Restore()
        {
            if (owned && get().Equals(applied))
                set(original);
            owned = false;
        }
        _restore.Add(Restore);
        _refresh.Add(() =>
        {
            // When suppression is active, the lookup is skipped and the property restores as if
            // the token were absent.
            if ((suppress == null || !suppress()) && _values.TryGetNumber(token, out var value))
            {
                applied = new StyleFloat(value);
                set(applied);
                owned = true;
            }
            else Restore();
        });
    }

    private void BindLength(string token, Func<StyleLength> get, Action<StyleLength> set, Func<bool> suppress = null)
    {
        var original = get();
        var applied = default(StyleLength);
        var owned = false;
        void Restore()
        {
            if (owned && get().Equals(applied))
                set(original);
            owned = false;
        }
        _restore.Add(Restore);
        _refresh.Add(() =>
        {
            if ((suppress == null || !suppress()) && _values.TryGetNumber(token, out var value))
            {
                applied = new StyleLength(value);
                set(applied);
                owned = true;
            }
            else Restore();
        });
    }

    /// <summary>
    /// The token name is resolved on each refresh, and a null name restores the original value
    /// without a lookup.
    /// </summary>
    private void BindLength(Func<string> token, Func<StyleLength> get, Action<StyleLength> set)
    {
        var original = get();
        var applied = default(StyleLength);
        var owned = false;
        void Restore()
        {
            if (owned && get().Equals(applied))
                set(original);
            owned = false;
        }
        _restore.Add(Restore);
        _refresh.Add(() =>
        {
            var name = token();
            if (name != null && _values.TryGetNumber(name, out var value))
            {
                applied = new StyleLength(value);
                set(applied);
                owned = true;
            }
            else Restore();
        });
    }

    /// <summary>
    /// Panel detach routes through Dispose, so restores run and the callback is unregistered.
    /// </summary>
    private void Detach(DetachFromPanelEvent evt) => Dispose();
    /// <summary>
    /// Guards every Map method with ObjectDisposedException; Refresh and Dispose check the flag
    /// themselves and return quietly.
    /// </summary>
    private void EnsureActive()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(PlayerThemeSurfaceBinding));
    }
}
