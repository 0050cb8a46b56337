// Stand-in for Unity: Image and ProgressBar (the parts only create images and test for progress bars).
namespace UnityEngine.UIElements
{
    public class Image : VisualElement
    {
        public Image()
        {
            AddToClassList("unity-image");
        }
    }

    public class ProgressBar : VisualElement
    {
        public ProgressBar()
        {
            AddToClassList("unity-progress-bar");
        }
    }
}
