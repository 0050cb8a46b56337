// Stand-in for Unity: the data-binding notification interfaces a bindable data source implements.
using System;

namespace UnityEngine.UIElements
{
    public interface IDataSourceViewHashProvider
    {
        long GetViewHashCode();
    }

    public interface INotifyBindablePropertyChanged
    {
        event EventHandler<BindablePropertyChangedEventArgs> propertyChanged;
    }

    public class BindablePropertyChangedEventArgs : EventArgs
    {
        public BindablePropertyChangedEventArgs(string propertyName) { this.propertyName = propertyName; }
        public string propertyName { get; }
    }
}

namespace UnityEngine.UIElements.Experimental
{
    // The namespace is named by `using` in the callers; nothing in it is called.
    internal static class NamespaceAnchor
    {
    }
}
