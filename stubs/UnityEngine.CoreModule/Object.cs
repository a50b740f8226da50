// Stand-in for the Unity engine's objects, components and coroutines: only the members the mod
// calls, so the mod runs outside the engine. Not the engine: nothing is drawn or simulated.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        /// <summary>False for null and for an object that was destroyed.</summary>
        public static implicit operator bool(Object obj) => !(obj is null) && !obj.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object obj ? this == obj : other is null && !this;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Clones a GameObject's hierarchy, then calls Awake on the cloned components.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Only a GameObject can be passed here; a component throws InvalidCastException,
            // whereas Unity clones the component's game object and returns the copied component.
            // The rotation argument is ignored.
            GameObject clone = ((GameObject)(Object)original).Clone();
            clone.transform.position = position;
            return (T)(Object)clone;
        }

        /// <summary>Destroys now, or after t seconds of game time.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            // A zero delay destroys at once here, so the object is already false within the same
            // call; Unity always defers destruction until after the current frame's update.
            if (t > 0f)
                Time.Schedule(t, () => Destroy(obj));
            else if (obj)
                obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        /// <summary>True for objects loaded from an AssetBundle: AddComponent calls no Awake there.</summary>
        internal bool isAsset;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component component = Attach((Component)Activator.CreateInstance(componentType, true));
            // Awake runs even when the object is inactive, while Unity holds it back until the
            // object first becomes active.
            if (!isAsset)
                component.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Hierarchy(includeInactive).SelectMany(obj => obj.components.OfType<T>()).ToArray();

        private IEnumerable<GameObject> Hierarchy(bool includeInactive)
        {
            if (!includeInactive && !activeSelf)
                return Enumerable.Empty<GameObject>();
            return new[] { this }.Concat(transform.children.SelectMany(child => child.gameObject.Hierarchy(includeInactive)));
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal GameObject Clone()
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject clone = CloneTree(map, pairs);
            clone.name = name + "(Clone)";
            foreach (KeyValuePair<Component, Component> pair in pairs)
                CopyValues(pair.Key, pair.Value, map);
            foreach (KeyValuePair<Component, Component> pair in pairs)
                pair.Value.SendMessage("Awake");
            return clone;
        }

        private GameObject CloneTree(Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var clone = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            map[this] = clone;
            map[transform] = clone.transform;
            clone.transform.position = transform.position;
            foreach (Component component in components.Where(c => !(c is Transform)))
            {
                Component copy = clone.Attach((Component)Activator.CreateInstance(component.GetType(), true));
                map[component] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(component, copy));
            }

            foreach (Transform child in transform.children)
                child.gameObject.CloneTree(map, pairs).transform.SetParent(clone.transform, false);
            return clone;
        }

        /// <summary>
        /// Copies public fields and public settable properties, as the engine copies serialized
        /// values; references into the cloned hierarchy point at the clones.
        /// </summary>
        private static void CopyValues(Component source, Component target, Dictionary<Object, Object> map)
        {
            object Mapped(object value) => value is Object obj && map.TryGetValue(obj, out Object clone) ? clone : value;
            // Only public members are copied and reference values are shared, so a plain class
            // such as an effect list is the same instance in original and clone; Unity also copies
            // private serialized fields and gives each clone its own copy of such values.
            foreach (FieldInfo field in source.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                field.SetValue(target, Mapped(field.GetValue(source)));
            foreach (PropertyInfo property in source.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (property.CanRead && property.GetSetMethod() != null && property.GetIndexParameters().Length == 0
                    && typeof(Component).IsAssignableFrom(property.DeclaringType) && property.DeclaringType != typeof(Component))
                    property.SetValue(target, Mapped(property.GetValue(source)));
            }
        }

        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            foreach (Component component in components.ToArray())
                component.DestroyNow();
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.DestroyNow();
            transform.SetParent(null, true);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }

            return default;
        }

        /// <summary>Calls the engine message (Awake, OnDestroy) that the component's class declares.</summary>
        internal void SendMessage(string message)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                    continue;
                try
                {
                    method.Invoke(this, null);
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }

                return;
            }
        }

        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            SendMessage("OnDestroy");
            gameObject.components.Remove(this);
            base.DestroyNow();
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform parent;

        public Vector3 position { get; set; }

        /// <summary>
        /// worldPositionStays is ignored and position stays as it was, whereas Unity with false
        /// keeps the local position, so the world position moves with the new parent.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine to its first yield; the game clock resumes it when due.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
                routine.stopped = true;
        }
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        internal bool stopped;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal void Step()
        {
            if (stopped || !owner)
                return;
            if (!routine.MoveNext())
            {
                stopped = true;
                return;
            }

            Time.Schedule(routine.Current is WaitForSeconds wait ? wait.seconds : 0f, Step);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }
}
