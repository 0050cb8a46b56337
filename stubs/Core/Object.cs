// Stand-in for Unity: Object (destroyed equals null), GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string _name;
        internal bool destroyed;

        public Object()
        {
            StandInPlayerLoop.Objects.Add(this);
        }

        public string name
        {
            get => this is Component c ? c.gameObject.name : _name;
            set
            {
                if (this is Component c)
                {
                    c.gameObject.name = value;
                }
                else
                {
                    _name = value;
                }
            }
        }

        public HideFlags hideFlags { get; set; }

        // Unity: a destroyed object compares equal to null and tests false.
        public static implicit operator bool(Object exists) => exists is not null && !exists.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !x;
            bool yNull = !y;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => base.GetHashCode();

        // Deferred to the end of the current (or next) frame, as Unity does.
        public static void Destroy(Object obj)
        {
            if (obj)
            {
                StandInPlayerLoop.PendingDestroy.Add(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj)
            {
                obj.DestroyNow();
            }
        }

        // The stand-in has one scene that is never unloaded, so every object already survives.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            StandInPlayerLoop.Objects.OfType<T>()
                .Where(o => findObjectsInactive == FindObjectsInactive.Include || o is not Component c || c.gameObject.activeInHierarchy)
                .ToArray();

        internal virtual void DestroyNow()
        {
            StandInPlayerLoop.Objects.Remove(this);
            destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool _activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
        }

        // No transform hierarchy here: every GameObject is a root.
        public bool activeInHierarchy => _activeSelf && !destroyed;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent required in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                // Only the first type of each RequireComponent is added here, and only when the
                // object has no component of that type. Unity's attribute can name three types and
                // adds the second and third as well.
                if (required.m_Type0 != null && GetComponent(required.m_Type0) == null)
                {
                    AddComponent(required.m_Type0);
                }
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy && component is Behaviour behaviour)
            {
                behaviour.Activate();
            }
            return component;
        }

        public T GetComponent<T>() where T : class => GetComponent(typeof(T)) as T;

        public T[] GetComponents<T>() where T : class => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public Component GetComponent(Type type) =>
            components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));

        public bool TryGetComponent<T>(out T component) where T : class
        {
            component = GetComponent<T>();
            return component != null;
        }

        public void SetActive(bool value)
        {
            // On a GameObject that was already destroyed, SetActive just returns here. Unity
            // throws a MissingReferenceException instead.
            if (value == _activeSelf || destroyed)
            {
                return;
            }
            _activeSelf = value;
            foreach (var behaviour in components.OfType<Behaviour>().ToList())
            {
                if (behaviour.destroyed)
                {
                    continue;
                }
                if (value)
                {
                    behaviour.Activate();
                }
                else
                {
                    behaviour.Deactivate();
                }
            }
        }

        // Calls the named method on every MonoBehaviour of this object, with the value when the
        // method takes one parameter.
        // Every OnDisable first, then every OnDestroy.
        internal override void DestroyNow()
        {
            foreach (var behaviour in components.OfType<Behaviour>().ToList())
            {
                behaviour.Deactivate();
            }
            foreach (var component in components.ToList())
            {
                component.DestroyNow();
            }
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) where T : class => gameObject.TryGetComponent(out component);

        internal override void DestroyNow()
        {
            gameObject.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool awoken;
        internal bool onEnableCalled;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }
                _enabled = value;
                if (!awoken || destroyed)
                {
                    return;
                }
                if (value && gameObject.activeInHierarchy)
                {
                    onEnableCalled = true;
                    MonoBehaviour.Message(this, "OnEnable");
                }
                else if (!value && onEnableCalled)
                {
                    onEnableCalled = false;
                    MonoBehaviour.Message(this, "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => onEnableCalled && !destroyed;

        // The GameObject became active (or the component was added to an active one).
        internal void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                MonoBehaviour.Message(this, "Awake");
            }
            if (_enabled && !onEnableCalled && !destroyed && gameObject.activeInHierarchy)
            {
                onEnableCalled = true;
                MonoBehaviour.Message(this, "OnEnable");
            }
        }

        internal virtual void Deactivate()
        {
            if (onEnableCalled)
            {
                onEnableCalled = false;
                MonoBehaviour.Message(this, "OnDisable");
            }
        }

        internal override void DestroyNow()
        {
            Deactivate();
            if (awoken)
            {
                MonoBehaviour.Message(this, "OnDestroy");
            }
            base.DestroyNow();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            StandInPlayerLoop.Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && ReferenceEquals(routine.owner, this))
            {
                routine.done = true;
            }
        }

        // Coroutines stop when their GameObject is deactivated (not when the component is disabled).
        internal override void Deactivate()
        {
            base.Deactivate();
            StopOwnCoroutines();
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            StopOwnCoroutines();
        }

        void StopOwnCoroutines()
        {
            foreach (var coroutine in StandInPlayerLoop.Coroutines)
            {
                if (ReferenceEquals(coroutine.owner, this))
                {
                    coroutine.done = true;
                }
            }
        }

        // Finds a parameterless message method of any access, declared on the type or a base type.
        internal static MethodInfo Find(Type type, string message)
        {
            lock (Messages)
            {
                if (!Messages.TryGetValue((type, message), out var method))
                {
                    for (Type t = type; method == null && t != null; t = t.BaseType)
                    {
                        method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    }
                    Messages[(type, message)] = method;
                }
                return method;
            }
        }

        internal static void Message(Object target, string message)
        {
            var method = Find(target.GetType(), message);
            if (method != null)
            {
                // The method's return value is dropped. A Start declared as an IEnumerator
                // therefore only builds its enumerator, and none of its body runs. Unity runs such
                // a Start as a coroutine.
                Call(target, method, null);
            }
        }

        // Unity logs an exception thrown by a message and carries on.
        internal static void Call(Object target, MethodInfo method, object[] args)
        {
            try
            {
                method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            MonoBehaviour.Message(instance, "Awake");
            MonoBehaviour.Message(instance, "OnEnable");
            return instance;
        }

        internal override void DestroyNow()
        {
            MonoBehaviour.Message(this, "OnDisable");
            MonoBehaviour.Message(this, "OnDestroy");
            base.DestroyNow();
        }
    }
}
