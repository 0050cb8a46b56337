// Stand-in for Unity: the other namespaces the parts name (scenes, input system, rendering, scripting, properties, editor).
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }

    // One scene that is never unloaded, so sceneUnloaded is never raised.
    public static class SceneManager
    {
        public static event Action<Scene> sceneUnloaded;
    }
}

namespace UnityEngine.InputSystem
{
    // Declared by a field only; the UI input comes through the UI Toolkit stand-in.
    public class InputAction
    {
    }
}

namespace UnityEngine.InputSystem.UI
{
    // Named by a using only.
    public class InputSystemUIInputModule : MonoBehaviour
    {
    }
}

namespace UnityEngine.Rendering
{
    // Named by a using only.
    public static class GraphicsSettings
    {
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All)]
    public class PreserveAttribute : Attribute
    {
    }
}

namespace Unity.Properties
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class CreatePropertyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class DontCreatePropertyAttribute : Attribute
    {
    }
}

namespace UnityEditor
{
    // Named by a using only.
    public static class EditorApplication
    {
    }
}
