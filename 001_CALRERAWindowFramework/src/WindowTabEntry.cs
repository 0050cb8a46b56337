using UnityEngine.UIElements;

namespace CALRERA.WindowFramework
{
    /// <summary>
    /// Represents a single tab's content, footer, and title in a TabWindow
    /// </summary>
    public class WindowTabEntry
    {
        public string Title { get; set; }
        public VisualElement Content { get; set; }
        public VisualElement Footer { get; set; }
        /// <summary>
        /// This defaults to true, unlike CardElement, whose footer starts hidden.
        /// </summary>
        public bool ShowFooter { get; set; } = true;
        public WindowFrame SourceWindow { get; set; }
        public VisualElement TabElement { get; set; }
    }
}
