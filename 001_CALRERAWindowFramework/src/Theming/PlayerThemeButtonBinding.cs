/*
 * Applies theme colors and button corner radius to a UI Toolkit Button according to its
 * interaction state. It records the inline background and text colors present at construction.
 * Registered callbacks track hover, primary-pointer presses and Space/Enter key presses, and each
 * change calls Refresh to pick new color variables. Dispose, which detaching from the panel also
 * triggers, unregisters every callback, disposes the geometry binding and restores the original
 * colors where this binding's own values are still in place.
 */
using System;
using CALRERA.WindowFramework.Telemetry;
using CALRERA.WindowFramework.Theming.Json;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Theming
{
    public sealed class PlayerThemeButtonBinding:IDisposable
    {
        readonly Button _button;readonly PlayerThemeValues _values;
        readonly StyleColor _originalBackground,_originalText;
        StyleColor _appliedBackground,_appliedText;
        /// <summary>
        /// The _ownsBackground and _ownsText flags are true while a color set by this binding is
        /// applied to the button.
        /// </summary>
        bool _ownsBackground,_ownsText,_hover,_pointerPressed,_keyPressed,_disposed;
        PlayerThemeSurfaceBinding _geometry;
        public PlayerThemeButtonBinding(Button button,PlayerThemeValues values)
        {
            _button=button??throw new ArgumentNullException("button");
            _values=values??throw new ArgumentNullException("values");
            _originalBackground=button.style.backgroundColor;
            _originalText=button.style.color;
            // The geometry binding maps only the button border-radius variable.
            _geometry=new PlayerThemeSurfaceBinding(button,values).MapGeometry(
                null,"--wfw-border-radius-button",null,null,null);
            button.RegisterCallback<PointerEnterEvent>(Enter);
            button.RegisterCallback<PointerLeaveEvent>(Leave);
            // Press handlers register in the trickle-down phase, so they see the press before
            // handlers at the target.
            button.RegisterCallback<PointerDownEvent>(Down,TrickleDown.TrickleDown);
            button.RegisterCallback<PointerUpEvent>(Up,TrickleDown.TrickleDown);
            button.RegisterCallback<PointerCancelEvent>(Cancel);
            button.RegisterCallback<PointerCaptureOutEvent>(CaptureOut);
            button.RegisterCallback<KeyDownEvent>(KeyDown);
            button.RegisterCallback<KeyUpEvent>(KeyUp);
            button.RegisterCallback<BlurEvent>(Blur);
            button.RegisterCallback<DetachFromPanelEvent>(Detach);
            Refresh();
        }
        public void Refresh()
        {
            if(_disposed)return;
            bool enabled=_button.enabledInHierarchy;
            _geometry.Refresh();
            // Disabled buttons use the sunken surface for line-item buttons and the disabled color
            // for all others. Otherwise the button shows active while a key is held or the pointer
            // is pressed while hovering, then hover, then default. A press dragged off the button
            // therefore shows default.
            string backgroundName=!enabled?(_button.ClassListContains(
                "theme-settings-form__line-item-button")?"--wfw-surface-sunken":"--wfw-button-bg-disabled"):
                ((_pointerPressed&&_hover)||_keyPressed)?"--wfw-button-bg-active":
                (_hover?"--wfw-button-bg-hover":"--wfw-button-bg-default");
            string textName=enabled?"--wfw-button-text":"--wfw-text-disabled";
            Color color;
            // When a variable has no color, the original inline style is restored instead of
            // keeping a stale color.
            if(_values.TryGetColor(backgroundName,out color))
            {_appliedBackground=new StyleColor(color);_button.style.backgroundColor=
                _appliedBackground;_ownsBackground=true;}
            else RestoreBackground();
            if(_values.TryGetColor(textName,out color))
            {_appliedText=new StyleColor(color);_button.style.color=_appliedText;_ownsText=true;}
            else RestoreText();
        }
        public bool IsDisposed{get{return _disposed;}}
        public void Dispose()
        {
            // Dispose runs only once; later calls and Refresh do nothing.
            if(_disposed)return;_disposed=true;
            _button.UnregisterCallback<PointerEnterEvent>(Enter);
            _button.UnregisterCallback<PointerLeaveEvent>(Leave);
            _button.UnregisterCallback<PointerDownEvent>(Down,TrickleDown.TrickleDown);
            _button.UnregisterCallback<PointerUpEvent>(Up,TrickleDown.TrickleDown);
            _button.UnregisterCallback<PointerCancelEvent>(Cancel);
            _button.UnregisterCallback<PointerCaptureOutEvent>(CaptureOut);
            _button.UnregisterCallback<KeyDownEvent>(KeyDown);
            _button.UnregisterCallback<KeyUpEvent>(KeyUp);
            _button.UnregisterCallback<BlurEvent>(Blur);
            _button.UnregisterCallback<DetachFromPanelEvent>(Detach);
            _geometry.Dispose();
            RestoreBackground();RestoreText();
        }
        /// <summary>
        /// Each restore runs only if the current style still equals the one this binding applied,
        /// so a change made by another writer is kept.
        /// </summary>
        void RestoreBackground(){if(_ownsBackground&&_button.style.backgroundColor.Equals(_appliedBackground))_button.style.backgroundColor=_originalBackground;_ownsBackground=false;}
        void RestoreText(){if(_ownsText&&_button.style.color.Equals(_appliedText))_button.style.color=_originalText;_ownsText=false;}
        void Enter(PointerEnterEvent evt){_hover=true;Refresh();}
        void Leave(PointerLeaveEvent evt){_hover=false;Refresh();}
        /// <summary>
        /// Only the primary button (0) counts as a press.
        /// </summary>
        void Down(PointerDownEvent evt){if(evt.button==0){_pointerPressed=true;Refresh();}}
        void Up(PointerUpEvent evt){if(evt.button==0){_pointerPressed=false;Refresh();}}
        void Cancel(PointerCancelEvent evt){_pointerPressed=false;Refresh();}
        void CaptureOut(PointerCaptureOutEvent evt){_pointerPressed=false;Refresh();}
        void KeyDown(KeyDownEvent evt){if(evt.keyCode==KeyCode.Space||evt.keyCode==KeyCode.Return||evt.keyCode==KeyCode.KeypadEnter){_keyPressed=true;Refresh();}}
        void KeyUp(KeyUpEvent evt){if(evt.keyCode==KeyCode.Space||evt.keyCode==KeyCode.Return||evt.keyCode==KeyCode.KeypadEnter){_keyPressed=false;Refresh();}}
        /// <summary>
        /// Losing focus clears both press flags, so a release that happens elsewhere cannot leave
        /// the button showing active.
        /// </summary>
        void Blur(BlurEvent evt){_keyPressed=false;_pointerPressed=false;Refresh();}
        /// <summary>
        /// Detaching disposes the binding for good, so reattaching the button does not restore
        /// theming.
        /// </summary>
        void Detach(DetachFromPanelEvent evt){Dispose();}
    }
}
