namespace CALRERA.WindowFramework
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Configuration for a WindowFrame context menu.
    /// Collects menu items and a title for display.
    /// </summary>
    public class ContextMenuConfig
    {
        /// <summary>Menu title displayed at the top.</summary>
        public string Title;

        /// <summary>List of menu items and separators.</summary>
        public List<ContextMenuItem> Items = new();

        /// <summary>Initializes a new empty context menu configuration.</summary>
        public ContextMenuConfig()
        {
        }
    }

    /// <summary>
    /// Represents a single item in a context menu.
    /// Can be a clickable action or a separator.
    /// </summary>
    public class ContextMenuItem
    {
        /// <summary>Menu item display label (null for separators).</summary>
        public string Label;

        /// <summary>
        /// Action to execute when this item is selected.
        /// Null for separators.
        /// </summary>
        public Action Action;

        /// <summary>
        /// Callback to determine visibility of this item.
        /// Defaults to always visible.
        /// </summary>
        public Func<bool> IsVisible;

        /// <summary>
        /// Callback to determine if this item is disabled.
        /// Defaults to always enabled.
        /// </summary>
        public Func<bool> IsDisabled;

        /// <summary>Whether this is a separator line rather than a clickable item.</summary>
        public bool IsSeparator;

        /// <summary>
        /// Callback to determine if this item is checked/selected.
        /// Allows actions to reflect current state (e.g., toggle on/off).
        /// Defaults to always unchecked.
        /// </summary>
        public Func<bool> IsChecked;

        /// <summary>
        /// Optional user data passed through to the context menu context for action callbacks.
        /// </summary>
        public object UserData;

        /// <summary>Initializes a standard menu item with a label and action.</summary>
        public ContextMenuItem(string label, Action action = null)
        {
            // Unlike the overloads below, this one fills every callback with a default, so none is
            // null.
            Label = label;
            Action = action;
            IsVisible = () => true;
            IsDisabled = () => false;
            UserData = null;
            IsChecked = () => false;
        }

        /// <summary>Initializes a menu item with visibility control.</summary>
        public ContextMenuItem(string label, Action action = null, Func<bool> isVisible = null)
        {
            Label = label;
            Action = action;
            // A null isVisible is stored as null here; only the label-and-action overload supplies
            // the always-visible default.
            IsVisible = isVisible;
            IsDisabled = () => false;
            UserData = null;
            IsChecked = () => false;
        }

        /// <summary>Initializes a menu item with visibility and disabled state.</summary>
        public ContextMenuItem(string label, Action action = null, Func<bool> isVisible = null, Func<bool> isDisabled = null)
        {
            Label = label;
            Action = action;
            IsVisible = isVisible;
            // Likewise, a null isDisabled stays null.
            IsDisabled = isDisabled;
            UserData = null;
            IsChecked = () => false;
        }

        /// <summary>Initializes a menu item with visibility, disabled, and checked state.</summary>
        public ContextMenuItem(string label, Action action = null, Func<bool> isVisible = null, Func<bool> isDisabled = null, Func<bool> isChecked = null)
        {
            Label = label;
            Action = action;
            IsVisible = isVisible;
            IsDisabled = isDisabled;
            UserData = null;
            // Every callback is taken as passed, including null.
            IsChecked = isChecked;
        }

        /// <summary>Initializes a menu item with all properties including user data.</summary>
        public ContextMenuItem(string label, Action action = null, Func<bool> isVisible = null, Func<bool> isDisabled = null, Func<bool> isChecked = null, object userData = null)
        {
            Label = label;
            Action = action;
            IsVisible = isVisible;
            IsDisabled = isDisabled;
            // Here every field is taken from the arguments; callbacks left out are null.
            UserData = userData;
            IsChecked = isChecked;
        }

        /// <summary>Initializes a separator item.</summary>
        public ContextMenuItem()
        {
            // new ContextMenuItem() binds here rather than to the bool overload, since it needs no
            // defaulted arguments.
            IsSeparator = true;
            Label = null;
            Action = null;
            IsVisible = () => true;
            // Separators report disabled so they cannot be chosen as actions.
            IsDisabled = () => true;
            UserData = null;
            IsChecked = () => false;
        }

        /// <summary>Initializes a menu item specifying separator status and all properties.</summary>
        public ContextMenuItem(bool isSeparator = true, string label = null, Action action = null, Func<bool> isVisible = null, Func<bool> isDisabled = null, Func<bool> isChecked = null, object userData = null)
        {
            // isSeparator defaults to true, and callbacks left out are stored as null.
            IsSeparator = isSeparator;
            Label = label;
            Action = action;
            IsVisible = isVisible;
            IsDisabled = isDisabled;
            UserData = userData;
            IsChecked = isChecked;
        }
    }
}
