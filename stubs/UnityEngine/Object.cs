// Stand-in for the engine's object model (UnityEngine): objects that test false once destroyed,
// game objects holding components and a transform tree, and copies made by Instantiate.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        bool destroyed;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy();

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var copy = (GameObject)original.Copy();
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }

        public static void Destroy(Object obj)
        {
            // Marks the object at once, so it tests false immediately. Unity destroys it only
            // after the current update loop, so there it still tests true until then.
            if (obj is not null) obj.destroyed = true;
        }

        protected internal virtual Object Copy() => (Object)MemberwiseClone();

        public override string ToString() => name;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            component.Attached();
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component) where T : class => (component = GetComponent<T>()) != null;

        public T GetComponentInParent<T>() where T : class
        {
            for (var at = transform; at != null; at = at.parent)
                if (at.gameObject.GetComponent<T>() is T found) return found;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            void Walk(Transform at)
            {
                if (!includeInactive && !at.gameObject.activeSelf) return;
                found.AddRange(at.gameObject.components.OfType<T>());
                foreach (var child in at.children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }

        // A copy with a copy of every component and child, as the engine makes it.
        protected internal override Object Copy()
        {
            // A name already ending in (Clone) is kept as it is, whereas Unity appends the suffix
            // again, so a copy of a copy reads (Clone)(Clone).
            var copy = new GameObject(name.EndsWith("(Clone)") ? name : name + "(Clone)") { layer = layer, activeSelf = activeSelf };
            copy.transform.position = transform.position;
            foreach (var component in components.Where(component => component is not Transform))
            {
                var clone = component.CloneFor(copy);
                copy.components.Add(clone);
                clone.Attached();
            }
            foreach (var child in transform.children.ToArray())
            {
                var childCopy = (GameObject)child.gameObject.Copy();
                childCopy.name = child.gameObject.name;
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) where T : class => gameObject.TryGetComponent(out component);
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal Component CloneFor(GameObject owner)
        {
            // A shallow copy: fields pointing at objects inside the copied hierarchy still point
            // at the originals, whereas Unity redirects them to the new copies.
            var clone = (Component)MemberwiseClone();
            clone.gameObject = owner;
            clone.Copied();
            return clone;
        }

        // Where a copied component makes its own copies of what it holds.
        protected virtual void Copied() { }

        // Called as the component joins an object, where the engine would wake it.
        internal virtual void Attached() { }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();

        public Transform parent { get; private set; }
        public Vector3 position { get; set; }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays && newParent != null) position = newParent.position + position;
        }

        // Finds a child by its path of names, such as "A/B".
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (var part in path.Split('/'))
            {
                at = at.children.FirstOrDefault(child => child.gameObject.name == part);
                if (at == null) return null;
            }
            return at;
        }
    }
}
