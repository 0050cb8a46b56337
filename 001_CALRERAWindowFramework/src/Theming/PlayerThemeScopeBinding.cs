/*
 * Keeps theme bindings on the elements under a root VisualElement, with one scope per root. The
 * constructor registers the root in a static set of scope roots and a static list of live scopes,
 * and then refreshes. Refresh walks the subtree with Visit, asks Bind for a binding on each
 * element not yet bound, drops bindings that were disposed or whose element is gone, and refreshes
 * the rest. Nested scopes split the tree: an outer walk stops at an inner scope's root, and
 * creating or disposing an inner scope refreshes each enclosing scope so the elements change
 * owner.
 */
using System;
using System.Collections.Generic;
using CALRERA.Extensions;
using CALRERA.WindowFramework;
using CALRERA.WindowFramework.Telemetry;
using UnityEngine.UIElements;
namespace CALRERA.WindowFramework.Theming
{
    public sealed class PlayerThemeScopeBinding : IDisposable
    {
        private readonly VisualElement _root;
        private readonly PlayerThemeValues _values;
        /// <summary>
        /// Maps each bound element to the one binding Bind made for it. Elements for which Bind
        /// returned null stay out of this map, so each Refresh asks Bind about them again.
        /// </summary>
        private readonly Dictionary<VisualElement, IDisposable> _bindings=new Dictionary<VisualElement, IDisposable>();
        private bool _disposed;
        /// <summary>
        /// Roots of every live scope, shared by all instances. A root can belong to only one scope,
        /// and Visit uses this set to stop an outer scope's walk at an inner scope's root.
        /// </summary>
        private static readonly HashSet<VisualElement> Scopes=new HashSet<VisualElement>();
        private static readonly List<PlayerThemeScopeBinding> Instances=new List<PlayerThemeScopeBinding>();
        public bool IsDisposed { get { return _disposed; } }
        public PlayerThemeScopeBinding(VisualElement root,PlayerThemeValues values)
        { _root=root??throw new ArgumentNullException("root"); _values=values??throw new ArgumentNullException("values");
          // A duplicate root throws here, before the scope is listed or any callback is
          // registered.
          if(!Scopes.Add(root))throw new InvalidOperationException("A theme scope already owns this root.");
          // Each enclosing scope refreshes after this root is in Scopes, so its walk now stops
          // here and it disposes its bindings for this subtree as stale. Example: if scope A
          // covers a window and this root is a panel inside it, A releases the panel's elements
          // and this scope then binds them itself.
          foreach(PlayerThemeScopeBinding binding in Instances){ if(binding._root.Contains(root))binding.Refresh(); }
          // The detach callback ends the scope when the root leaves its panel, and this first
          // Refresh creates the initial bindings.
          Instances.Add(this);_root.RegisterCallback<DetachFromPanelEvent>(Detach);Refresh(); }
        public void Refresh()
        {
            // The disposed check is inside the measurement, so refreshing a disposed scope still
            // records an operation but changes nothing.
            using(var operation=WindowFrameTelemetry.Measure("THEME_SCOPE_REFRESH",TelemetryChannel.WindowGeometry,GetType().Name)){
            if(_disposed) return;var removed=new List<VisualElement>();
            // Only these five binding types are checked, so a binding of any other type is never
            // pruned here.
            foreach(KeyValuePair<VisualElement,IDisposable> pair in _bindings)if(pair.Value is PlayerThemeButtonBinding button&&button.IsDisposed||pair.Value is PlayerThemeSurfaceBinding surface&&surface.IsDisposed||pair.Value is PlayerThemeStateBinding state&&state.IsDisposed||pair.Value is PlayerThemeSlideToggleBinding toggle&&toggle.IsDisposed||pair.Value is PlayerThemeContextMenuBinding menu&&menu.IsDisposed)removed.Add(pair.Key);
            // These elements are no longer keys in the map, so Visit binds them again in this same
            // pass.
            foreach(VisualElement element in removed){_bindings[element].Dispose();_bindings.Remove(element);}
            var present=new HashSet<VisualElement>();Visit(_root,present);
            // Keys are collected first so the dictionary is not changed while it is enumerated.
            // This also releases elements that now sit under an inner scope.
            var stale=new List<VisualElement>();foreach(KeyValuePair<VisualElement,IDisposable> pair in _bindings)if(!present.Contains(pair.Key))stale.Add(pair.Key);
            foreach(VisualElement element in stale){_bindings[element].Dispose();_bindings.Remove(element);}
            // Each surviving binding gets one refresh, including those Visit just created.
            foreach(KeyValuePair<VisualElement,IDisposable> pair in _bindings)if(pair.Value is PlayerThemeButtonBinding button)button.Refresh();
            else if(pair.Value is PlayerThemeSurfaceBinding surface)surface.Refresh();
            else if(pair.Value is PlayerThemeStateBinding state)state.Refresh();
            else if(pair.Value is PlayerThemeSlideToggleBinding toggle)toggle.Refresh();
            else if(pair.Value is PlayerThemeContextMenuBinding menu)menu.Refresh();
        } }
        /// <summary>
        /// Refreshes one element's binding in each live scope that has bound it. An element that no
        /// scope has bound is ignored, and nothing is walked or rebound.
        /// </summary>
        public static void RefreshControl(VisualElement element)
        {
            foreach(PlayerThemeScopeBinding scope in Instances)
            {
                IDisposable binding;
                if(!scope._bindings.TryGetValue(element,out binding))continue;
                if(binding is PlayerThemeStateBinding state)state.Refresh();
                else if(binding is PlayerThemeSurfaceBinding surface)surface.Refresh();
                else if(binding is PlayerThemeButtonBinding button)button.Refresh();
                else if(binding is PlayerThemeSlideToggleBinding toggle)toggle.Refresh();
                else if(binding is PlayerThemeContextMenuBinding menu)menu.Refresh();
            }
        }
        private void Visit(VisualElement element,HashSet<VisualElement>present)
        {
            // Another scope's root ends the walk, so neither it nor its descendants are marked
            // present. This scope's own root is exempt so that the walk can start.
            if(!ReferenceEquals(element,_root)&&Scopes.Contains(element))return;present.Add(element);
            // An element that is already bound keeps its binding. The root and each WindowFrame
            // also get a font mapping: MapFont is added to a surface binding from Bind, and when
            // Bind returned null a new surface binding is made just for the font. Any other
            // binding type gets no font mapping.
            if(!_bindings.ContainsKey(element)){ var binding=Bind(element);if(ReferenceEquals(element,_root)||element is WindowFrame){var surface=binding as PlayerThemeSurfaceBinding;if(surface!=null)surface.MapFont();else if(binding==null)binding=new PlayerThemeSurfaceBinding(element,_values).MapFont();}if(binding!=null)_bindings.Add(element,binding); }
            // The walk follows hierarchy children rather than content children, so internal parts
            // such as scrollers and input elements are reached.
            for(int index=0;index<element.hierarchy.childCount;index++)Visit(element.hierarchy[index],present);
        }
        /// <summary>
        /// Tests the rules in order and returns on the first match, so the order settles any
        /// overlap. A null result leaves the element unbound until the next Refresh asks again.
        /// </summary>
        private IDisposable Bind(VisualElement element)
        {
            // Drag lines get a cursor mapping only when they have a TwoPaneSplitView ancestor;
            // otherwise they fall through to the later rules.
            if((element.ClassListContains("unity-two-pane-split-view__dragline-anchor")||element.ClassListContains("unity-two-pane-split-view__dragline"))&&element.GetFirstAncestorOfType<TwoPaneSplitView>()is TwoPaneSplitView splitView)return new PlayerThemeSurfaceBinding(element,_values).MapSplitViewCursor(splitView);
            // Each edge or corner name maps to the cursor for its axis, for example
            // windowFrameResize_TopLeft to nwse. A resize border with any other name falls
            // through.
            if(element.ClassListContains("windowFrame__resize-border")){string property=null;switch(element.name){case "windowFrameResize_Left":case "windowFrameResize_Right":property="--wfw-cursor-resize-ew";break;case "windowFrameResize_Top":case "windowFrameResize_Bottom":property="--wfw-cursor-resize-ns";break;case "windowFrameResize_TopLeft":case "windowFrameResize_BottomRight":property="--wfw-cursor-resize-nwse";break;case "windowFrameResize_TopRight":case "windowFrameResize_BottomLeft":property="--wfw-cursor-resize-nesw";break;}if(property!=null)return new PlayerThemeSurfaceBinding(element,_values).MapCursor(property);}
            if(element is WindowModal)return new PlayerThemeSurfaceBinding(element,_values)
                .MapAppearance("--wfw-modal-backdrop-bg",null,null,null)
                .MapModalQueue();
            if(element.ClassListContains("windowFrame-modal-backdrop"))return new PlayerThemeSurfaceBinding(element,_values)
                .MapAppearance("--wfw-modal-backdrop-bg",null,null,null);
            // This comes before the name switch below, which would otherwise give a modal's
            // content element the window content surface.
            if(element.name=="windowFrameContent"&&element.parent is WindowModal)return null;
            if(element.ClassListContains("wfw-modal-layout")||element.ClassListContains("wfw-modal-card-viewport"))return new PlayerThemeSurfaceBinding(element,_values)
                .MapPadding("--wfw-modal-edge-margin");
            if(element.ClassListContains("wfw-modal-dialog"))return new PlayerThemeSurfaceBinding(element,_values)
                .MapAppearance("--wfw-modal-dialog-bg","--wfw-modal-text","--wfw-modal-border",null)
                .MapGeometry("--wfw-modal-border-width","--wfw-modal-radius",null,
                    "--wfw-font-size-body",null);
            if(element.ClassListContains("wfw-modal-header"))return new PlayerThemeSurfaceBinding(element,_values)
                .MapAppearance("--wfw-modal-header-bg","--wfw-modal-text",null,null)
                .MapPadding("--wfw-modal-header-padding");
            if(element.ClassListContains("wfw-modal-footer"))return new PlayerThemeSurfaceBinding(element,_values)
                .MapAppearance("--wfw-modal-footer-bg","--wfw-modal-text",null,null)
                .MapPadding("--wfw-modal-footer-padding");
            if(element.ClassListContains("wfw-modal-body"))return new PlayerThemeSurfaceBinding(element,_values)
                .MapAppearance("--wfw-modal-body-bg","--wfw-modal-text",null,null);
            // Direct hierarchy children of a modal body ScrollView stay unbound, but Visit still
            // walks below them, so the content container deeper down reaches the padding rule that
            // follows.
            if(element.parent is ScrollView bodyParent&&bodyParent.ClassListContains("wfw-modal-body"))return null;
            if(element.ClassListContains("unity-scroll-view__content-container")
                &&element.GetFirstAncestorOfType<ScrollView>()is ScrollView bodyScroll
                &&bodyScroll.ClassListContains("wfw-modal-body"))
                return new PlayerThemeSurfaceBinding(element,_values)
                    .MapPadding("--wfw-modal-body-padding");
            if(element.ClassListContains("wfw-modal-title"))return new PlayerThemeSurfaceBinding(element,_values)
                .MapAppearance(null,"--wfw-modal-text",null,null)
                .MapGeometry(null,null,null,"--wfw-font-size-title",null);
            // Labels anywhere inside a modal take the modal text colour. The two excluded labels
            // also fail the generic label rule in the default branch, so they stay unbound unless
            // another rule matches them.
            if(element is Label&&element.GetFirstAncestorOfType<WindowModal>()!=null
                &&!element.ClassListContains("theme-settings-form__name-error")
                &&element.name!="PlayerThemeCopyStatus")return new PlayerThemeSurfaceBinding(element,_values)
                .MapAppearance(null,"--wfw-modal-text",null,null);
            if(element.ClassListContains("settings-form__title-label"))return new PlayerThemeSurfaceBinding(element,_values).MapAppearance("--wfw-surface-header","--wfw-text-primary",null,null).MapBottomBorder("--wfw-border-subtle").MapGeometry(null,null,null,"--wfw-font-size-title",null);
            // A tab bar matched by class here also gets a bottom border, unlike the name-based
            // windowFrameTabBar case below. Separators match here before the context menu rule, so
            // they get a plain surface binding.
            if(element.ClassListContains("settings-form"))return new PlayerThemeSurfaceBinding(element,_values).MapAppearance(null,null,"--wfw-border-subtle",null).MapGeometry(null,"--wfw-border-radius-window",null,null,null);if(element.ClassListContains("windowFrame__tab-bar"))return new PlayerThemeSurfaceBinding(element,_values).MapAppearance("--wfw-surface-tab-bar",null,null,null).MapBottomBorder("--wfw-border-subtle").MapGeometry(null,null,"--wfw-tab-bar-min-height",null,null);if(element.ClassListContains("context-menu__separator"))return new PlayerThemeSurfaceBinding(element,_values).MapAppearance("--wfw-border-subtle",null,null,null);
            if(element.ClassListContains("theme-settings-form__line-item"))return new PlayerThemeStateBinding(element,_values,false);
            if(element.ClassListContains("theme-settings-form__line-item-name-label"))return new PlayerThemeSurfaceBinding(element,_values).MapAppearance(null,"--wfw-text-primary",null,null).MapGeometry(null,null,null,"--wfw-font-size-body",null);
            if(element.ClassListContains("theme-settings-form__line-item-description-label"))return new PlayerThemeSurfaceBinding(element,_values).MapAppearance(null,"--wfw-text-secondary",null,null).MapGeometry(null,null,null,"--wfw-font-size-small",null);
            if(element.ClassListContains("theme-settings-form__default-star"))return new PlayerThemeSurfaceBinding(element,_values).MapAppearance(null,null,null,"--wfw-theme-default-indicator-image").MapIconTint("--wfw-theme-default-indicator-color",null).MapSize("--wfw-icon-size-sm","--wfw-icon-size-sm",null);
            // The warning modifier selects primary text and the accent border. These names are
            // chosen once, when the binding is made, and the binding is kept while the element
            // stays in the tree.
            if(element.ClassListContains("theme-settings-form__player-badge"))return new PlayerThemeSurfaceBinding(element,_values).MapAppearance("--wfw-surface-elevated",element.ClassListContains("theme-settings-form__player-badge--warning")?"--wfw-text-primary":"--wfw-text-secondary",element.ClassListContains("theme-settings-form__player-badge--warning")?"--wfw-border-accent":"--wfw-border-subtle",null).MapGeometry(null,null,null,"--wfw-font-size-small",null);
            if(element.ClassListContains("theme-settings-form__no-data-label"))return new PlayerThemeSurfaceBinding(element,_values).MapAppearance(null,"--wfw-text-muted",null,null).MapGeometry(null,null,null,"--wfw-font-size-body",null);
            // A slide toggle gets one binding for the whole control, and its input, knob and label
            // get none of their own.
            if(element is SlideToggleControl setting)return new PlayerThemeSlideToggleBinding(setting,_values);if(element.ClassListContains("slide-toggle__input")||element.ClassListContains("slide-toggle__input-knob")||element.ClassListContains("slide-toggle__label"))return null;if(element is Scroller standaloneScroller)return new PlayerThemeSurfaceBinding(element,_values).MapScrollbarGeometry(standaloneScroller);
            // Inside a scroller, the step buttons get state bindings, the slider gets scrollbar
            // geometry, and trackers get the track colour. Because this comes first, the general
            // tracker rule below only styles trackers outside scrollers. Other scroller parts,
            // such as the dragger, go on to later rules.
            Scroller scroller=element.GetFirstAncestorOfType<Scroller>();if(scroller!=null){if(ReferenceEquals(element,scroller.lowButton)||ReferenceEquals(element,scroller.highButton))return new PlayerThemeStateBinding(element,_values,false);if(ReferenceEquals(element,scroller.slider))return new PlayerThemeSurfaceBinding(element,_values).MapScrollbarGeometry(scroller);if(element.ClassListContains("unity-base-slider__tracker")||element.ClassListContains("unity-slider__tracker"))return new PlayerThemeSurfaceBinding(element,_values).MapAppearance("--wfw-scrollbar-track-color",null,null,null).MapGeometry(null,"--wfw-scrollbar-track-radius",null,null,null);}
            if(element.ClassListContains("unity-base-popup-field__arrow"))return new PlayerThemeSurfaceBinding(element,_values).MapIconTint("--wfw-icon-tint",null);
            if(element.ClassListContains("unity-base-text-field__input")||element.ClassListContains("unity-base-popup-field__input")||element.ClassListContains("unity-slider__dragger")||element.ClassListContains("unity-base-slider__dragger"))return new PlayerThemeStateBinding(element,_values,false);
            if(element.ClassListContains("unity-slider__tracker")||element.ClassListContains("unity-base-slider__tracker"))return new PlayerThemeSurfaceBinding(element,_values).MapAppearance("--wfw-surface-sunken",null,"--wfw-border-subtle",null);
            if(element.ClassListContains("unity-base-popup-field__text"))return new PlayerThemeSurfaceBinding(element,_values).MapAppearance(null,"--wfw-input-text",null,null).MapGeometry(null,null,null,"--wfw-font-size-body",null);
            if(element.ClassListContains("form__label-element")||element.ClassListContains("form_label-element")||element.ClassListContains("unity-base-field__label"))return new PlayerThemeSurfaceBinding(element,_values).MapAppearance(null,"--wfw-text-primary",null,null).MapGeometry(null,null,null,"--wfw-font-size-body",null);
            if(element.ClassListContains("windowFrame__tab-item"))return new PlayerThemeStateBinding(element,_values,true);
            if(element.ClassListContains("context-menu")||element.ClassListContains("context-menu__item")||element.ClassListContains("context-menu__title-label")||element.ClassListContains("context-menu__separator")||element.ClassListContains("context-menu__no-option-label"))return new PlayerThemeContextMenuBinding(element,_values);
            if(element.ClassListContains("context-menu__item-label")||element.ClassListContains("context-menu__item-checked-box"))return null;
            // Tab close buttons skip the button binding and fall through to the remaining rules.
            if(element is Button button&&!element.ClassListContains("windowFrame__tab-close-button"))return new PlayerThemeButtonBinding(button,_values);
            if(element is WindowFrameTooltip)return new PlayerThemeSurfaceBinding(element,_values).MapAppearance("--wfw-tooltip-bg","--wfw-tooltip-text","--wfw-tooltip-border",null);
            if(element.name=="TooltipLabel"&&element.parent is WindowFrameTooltip)return new PlayerThemeSurfaceBinding(element,_values).MapAppearance(null,"--wfw-tooltip-text",null,null).MapGeometry(null,null,null,"--wfw-font-size-small",null);
            // The delegate reads the fullscreen class each time the binding invokes it, so
            // fullscreen being toggled after binding is still seen.
            if(element.ClassListContains("windowFrame"))return new PlayerThemeSurfaceBinding(element,_values).MapAppearance("--wfw-surface-background","--wfw-text-primary","--wfw-border-default","--wfw-surface-background-image").MapGeometry("--wfw-border-width-default","--wfw-border-radius-window",null,null,()=>element.ClassListContains("windowFrame__fullscreen"));
            // Name rules come last, so a class rule above wins for a named element. In the default
            // branch, inner input text gets input colours, any remaining Label that is not
            // excluded gets primary text, and everything else stays unbound.
            switch(element.name){case "windowFrameHeader":return new PlayerThemeSurfaceBinding(element,_values).MapAppearance("--wfw-surface-header",null,null,null).MapGeometry(null,null,"--wfw-header-min-height",null,null);case "windowFrameTitle":return new PlayerThemeSurfaceBinding(element,_values).MapAppearance(null,"--wfw-text-primary",null,null).MapGeometry(null,null,null,"--wfw-font-size-title",null);case "windowFrameContent":return new PlayerThemeSurfaceBinding(element,_values).MapAppearance("--wfw-surface-background","--wfw-text-primary",null,null).MapGeometry(null,null,null,"--wfw-font-size-body",null);case "windowFrameFooter":return new PlayerThemeSurfaceBinding(element,_values).MapAppearance("--wfw-surface-footer",null,null,null).MapGeometry(null,null,"--wfw-footer-min-height",null,null);case "windowFrameOptionsMenu":return new PlayerThemeSurfaceBinding(element,_values).MapAppearance(null,null,null,"--wfw-icon-options-menu").MapIconTint("--wfw-icon-tint","--wfw-icon-tint-hover").MapSize("--wfw-icon-size-md","--wfw-icon-size-md","--wfw-icon-size-md").MapGeometry(null,null,"--wfw-icon-size-md",null,null);case "windowFrameLockButton":return new PlayerThemeSurfaceBinding(element,_values).MapAppearance(null,null,null,"--wfw-icon-locked").MapIconTint("--wfw-icon-tint","--wfw-icon-tint-hover");case "windowFrameResizeArea":return new PlayerThemeSurfaceBinding(element,_values).MapAppearance(null,null,null,"--wfw-icon-resize").MapIconTint("--wfw-icon-tint","--wfw-icon-tint-hover").MapSize("--wfw-icon-size-sm","--wfw-icon-size-sm",null).MapCursor("--wfw-cursor-resize-nwse");case "windowFrameTabBar":return new PlayerThemeSurfaceBinding(element,_values).MapAppearance("--wfw-surface-tab-bar",null,null,null).MapGeometry(null,null,"--wfw-tab-bar-min-height",null,null);default:if(element.ClassListContains("unity-text-element--inner-input-field-component"))return new PlayerThemeSurfaceBinding(element,_values).MapAppearance(null,"--wfw-input-text",null,null).MapGeometry(null,null,null,"--wfw-font-size-body",null);if(element is Label&&!element.ClassListContains("context-menu__item-label")&&!element.ClassListContains("windowFrame__tab-label")&&!element.ClassListContains("theme-settings-form__name-error")&&element.name!="PlayerThemeCopyStatus")return new PlayerThemeSurfaceBinding(element,_values).MapAppearance(null,"--wfw-text-primary",null,null);return null;}
        }
        public void Dispose()
        {
            // A second call returns before measuring. The root leaves Scopes before the enclosing
            // scopes refresh, so their walks descend here again and bind the subtree this scope
            // just released.
            if(_disposed)return;using(var operation=WindowFrameTelemetry.Measure("THEME_SCOPE_DISPOSE",TelemetryChannel.WindowGeometry,GetType().Name)){_disposed=true;_root.UnregisterCallback<DetachFromPanelEvent>(Detach);foreach(IDisposable binding in _bindings.Values)binding.Dispose();_bindings.Clear();Scopes.Remove(_root);Instances.Remove(this);foreach(PlayerThemeScopeBinding scope in Instances){if(scope._root.Contains(_root))scope.Refresh();}}
        }
        /// <summary>
        /// Only the root's own detach disposes the scope; events that target any other element are
        /// ignored.
        /// </summary>
        private void Detach(DetachFromPanelEvent evt){if(ReferenceEquals(evt.target,_root))Dispose();}
    }
}
