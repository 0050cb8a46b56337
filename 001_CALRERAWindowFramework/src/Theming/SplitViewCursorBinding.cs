using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Theming
{
    /// <summary>
    /// Gives the draglines of every TwoPaneSplitView inside a theme scope the cursor that the
    /// theme declares in --wfw-cursor-dragline (horizontal) or --wfw-cursor-dragline-vertical.
    /// Split views attached later are picked up, and a new theme is followed when the scope's
    /// custom styles resolve again.
    /// </summary>
    public sealed class SplitViewCursorBinding : IDisposable
    {
        private readonly VisualElement _scope;
        private readonly HashSet<VisualElement> _owned = new HashSet<VisualElement>();

        public bool IsDisposed { get; private set; }

        public SplitViewCursorBinding(VisualElement scope)
        {
            _scope = scope ?? throw new ArgumentNullException(nameof(scope));
            _scope.RegisterCallback<AttachToPanelEvent>(OnAttach, TrickleDown.TrickleDown);
            _scope.RegisterCallback<CustomStyleResolvedEvent>(OnStyleResolved);
            Refresh(_scope);
        }

        private void OnAttach(AttachToPanelEvent evt) => Refresh(evt.target as VisualElement);

        private void OnStyleResolved(CustomStyleResolvedEvent evt)
        {
            if (evt.target == _scope) Refresh(_scope);
        }

        private void Refresh(VisualElement root)
        {
            if (IsDisposed || root == null) return;
            foreach (var split in root.Query<TwoPaneSplitView>().ToList())
            {
                string token = split.orientation == TwoPaneSplitViewOrientation.Horizontal
                    ? "--wfw-cursor-dragline"
                    : "--wfw-cursor-dragline-vertical";
                foreach (var line in split.Query(className: "unity-two-pane-split-view__dragline-anchor").ToList()) Apply(line, token);
                foreach (var line in split.Query(className: "unity-two-pane-split-view__dragline").ToList()) Apply(line, token);
            }
        }

        /// <summary>
        /// The nearest element from the dragline up that defines the token wins: a texture becomes
        /// the cursor with a centred hotspot, "none" hides it, and no definition clears it.
        /// </summary>
        private void Apply(VisualElement line, string token)
        {
            var textureProperty = new CustomStyleProperty<Texture2D>(token);
            var keywordProperty = new CustomStyleProperty<string>(token);
            _owned.Add(line);
            for (var element = line; element != null; element = element.parent)
            {
                if (element.customStyle.TryGetValue(textureProperty, out Texture2D texture) && texture != null)
                {
                    line.style.cursor = new StyleCursor(new UnityEngine.UIElements.Cursor
                    {
                        texture = texture,
                        hotspot = new Vector2(texture.width * 0.5f, texture.height * 0.5f)
                    });
                    return;
                }
                if (element.customStyle.TryGetValue(keywordProperty, out string keyword) && keyword.Trim() == "none")
                {
                    line.style.cursor = new StyleCursor(StyleKeyword.None);
                    return;
                }
            }
            line.style.cursor = new StyleCursor(StyleKeyword.Null);
        }

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            _scope.UnregisterCallback<AttachToPanelEvent>(OnAttach, TrickleDown.TrickleDown);
            _scope.UnregisterCallback<CustomStyleResolvedEvent>(OnStyleResolved);
            foreach (var line in _owned) line.style.cursor = new StyleCursor(StyleKeyword.Null);
            _owned.Clear();
        }
    }
}
