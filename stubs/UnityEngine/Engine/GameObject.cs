// Stand-in for Unity (headless .NET build): not the engine. GameObject: components, activation, cloning.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Objet de la scène : un Transform et des composants. AddComponent sur un objet actif appelle
    /// Awake puis OnEnable tout de suite ; SetActive envoie OnEnable / OnDisable à la hiérarchie.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        bool _activeSelf = true;

        /// The state the messages were sent for: active itself and under active parents.
        internal bool _activeInHierarchy = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            PlayerLoop.Register(this);
        }

        public Transform transform { get; }

        public string tag { get; set; } = "Untagged";

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeInHierarchy;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            RefreshActive();
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            Attach(component);
            if (component is MonoBehaviour mb && _activeInHierarchy) mb.Activate();
            return component;
        }

        /// The first component of type T, or null.
        public T GetComponent<T>()
        {
            foreach (var c in _components)
                if (c is T found) return found;
            return default;
        }

        /// This object's and its descendants' components of type T, depth first; inactive objects
        /// are skipped unless includeInactive.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !_activeInHierarchy) return;
            foreach (var c in _components)
                if (c is T t) found.Add(t);
            foreach (var child in transform._children) child._gameObject.Collect(found, includeInactive);
        }

        void Attach(Component component)
        {
            component._gameObject = this;
            _components.Add(component);
            if (component is MonoBehaviour mb) PlayerLoop.Register(mb);
        }

        /// <summary>Recalcule l'état actif après SetActive ou SetParent et envoie les messages
        /// à la sous-hiérarchie dont l'état change.</summary>
        internal void RefreshActive()
        {
            var parent = transform._parent;
            bool now = _activeSelf && (parent is null || parent._gameObject._activeInHierarchy);
            if (now == _activeInHierarchy) return;
            if (now)
            {
                _activeInHierarchy = true;
                foreach (var c in _components.ToArray())
                    if (c is MonoBehaviour mb && !mb._destroyed) mb.Activate();
            }
            else
            {
                foreach (var c in _components.ToArray())
                    if (c is MonoBehaviour mb) mb.Deactivate();
                _activeInHierarchy = false;
            }
            foreach (var child in transform._children.ToArray()) child._gameObject.RefreshActive();
        }

        /// OnDisable to the active part of the hierarchy, then OnDestroy and removal of everything.
        internal override void Teardown()
        {
            Deactivate();
            DestroyTree();
            transform._parent?._children.Remove(transform);
        }

        void Deactivate()
        {
            if (!_activeInHierarchy) return;
            foreach (var c in _components.ToArray())
                if (c is MonoBehaviour mb) mb.Deactivate();
            _activeInHierarchy = false;
            foreach (var child in transform._children.ToArray()) child._gameObject.Deactivate();
        }

        void DestroyTree()
        {
            foreach (var c in _components.ToArray())
                if (!(c is Transform) && !c._destroyed) c.Teardown();
            foreach (var child in transform._children.ToArray()) child._gameObject.DestroyTree();
            transform._destroyed = true;
            _destroyed = true;
            PlayerLoop.Unregister(this);
        }

        /// <summary>Copie de Instantiate : la hiérarchie est construite inactive, les champs copiés
        /// puis remappés, et seulement alors la copie s'active (Awake, OnEnable).</summary>
        internal static GameObject Clone(GameObject original, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            var root = CloneTree(original, map, pairs);
            root.name = original.name + "(Clone)";
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            // A root copy: the original's world pose becomes its own.
            root.transform.SetPositionAndRotation(original.transform.position, original.transform.rotation);
            root.RefreshActive();
            return root;
        }

        static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(original.name) { tag = original.tag, hideFlags = original.hideFlags };
            copy._activeSelf = original._activeSelf;
            copy._activeInHierarchy = false;
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.SetLocalPositionAndRotation(original.transform.localPosition, original.transform.localRotation);
            copy.transform.localScale = original.transform.localScale;
            foreach (var c in original._components)
            {
                if (c is Transform) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), nonPublic: true);
                copy.Attach(cc);
                map[c] = cc;
                pairs.Add((c, cc));
            }
            foreach (var child in original.transform._children)
            {
                var cc = CloneTree(child._gameObject, map, pairs);
                cc.transform._parent = copy.transform;
                copy.transform._children.Add(cc.transform);
            }
            return copy;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour b) ((Behaviour)to)._enabled = b._enabled;
            for (var t = from.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || !engine && !f.IsPublic) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        /// References into the original hierarchy point into the copy; arrays are copied.
        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o && map.TryGetValue(o, out var mapped)) return mapped;
            if (value is Array array && array.Rank == 1)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                    if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var m)) copy.SetValue(m, i);
                return copy;
            }
            return value;
        }
    }
}
