// Stand-in for Unity (headless .NET build): not the engine. Components, behaviours and their messages.
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Partie d'un GameObject ; créée par AddComponent.</summary>
    public class Component : Object
    {
        internal GameObject _gameObject;

        internal override Object NameHolder => _gameObject ?? (Object)this;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject.transform;

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        /// Retiré de son GameObject ; un MonoBehaviour reçoit d'abord OnDisable puis OnDestroy.
        internal override void Teardown()
        {
            if (this is MonoBehaviour mb)
            {
                mb.Deactivate();
                if (mb._awoken) Messages.Send(mb, "OnDestroy");
                PlayerLoop.Unregister(mb);
            }
            _gameObject?._components.Remove(this);
            base.Teardown();
        }
    }

    /// <summary>Composant qui peut être activé ou désactivé.</summary>
    public class Behaviour : Component
    {
        internal bool _enabled = true;

        /// On an active GameObject, a MonoBehaviour gets OnEnable or OnDisable at once.
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                var mb = this as MonoBehaviour;
                bool live = mb != null && mb._awoken && _gameObject != null && _gameObject._activeInHierarchy;
                if (live && !value) Messages.Send(mb, "OnDisable");
                _enabled = value;
                if (live && value) Messages.Send(mb, "OnEnable");
            }
        }
    }

    /// <summary>
    /// Script du jeu. Ses messages (Awake, OnEnable, OnDisable, Update, LateUpdate, OnDestroy,
    /// OnApplicationQuit) sont trouvés par leur nom et appelés par PlayerLoop et la hiérarchie.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken;

        /// Place in each phase: [DefaultExecutionOrder], then the order components were added.
        internal int _order;

        internal int ExecutionOrder => GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

        /// Awake the first time the GameObject is active, then OnEnable when enabled.
        internal void Activate()
        {
            if (!_awoken)
            {
                _awoken = true;
                Messages.Send(this, "Awake");
            }
            if (_enabled && !_destroyed && _gameObject._activeInHierarchy) Messages.Send(this, "OnEnable");
        }

        internal void Deactivate()
        {
            if (_awoken && _enabled && !_destroyed && _gameObject != null && _gameObject._activeInHierarchy) Messages.Send(this, "OnDisable");
        }
    }
}
