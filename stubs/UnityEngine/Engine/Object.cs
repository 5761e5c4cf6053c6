// Stand-in for Unity (headless .NET build): not the engine. Base object with Unity's destroyed-equals-null rule.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        HideAndDontSave = 61,
    }

    /// <summary>
    /// Base de tout objet du moteur. Un objet détruit se compare égal à null (== et !=), comme dans
    /// Unity, bien que la référence .NET reste valide.
    /// </summary>
    public class Object
    {
        string _name = "";

        /// Set once the object is torn down (at the end of the frame for Destroy).
        internal bool _destroyed;

        /// A component's name is its GameObject's.
        internal virtual Object NameHolder => this;

        public string name
        {
            get => NameHolder._name;
            set => NameHolder._name = value;
        }

        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return b is null || b._destroyed;
            if (b is null) return a._destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && _destroyed;

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Détruit l'objet à la fin de l'image en cours (PlayerLoop.EndOfFrame).</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null) return;
            PlayerLoop.Defer(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            obj.Teardown();
        }

        /// <summary>
        /// Copie un GameObject avec toute sa hiérarchie et ses composants (ou, pour un composant, son
        /// GameObject, et rend le composant correspondant). Les champs sont copiés comme Unity copie
        /// les données sérialisées : tous pour les composants du moteur, les champs publics pour ceux
        /// du jeu ; les références vers la hiérarchie d'origine pointent vers la copie.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)GameObject.Clone(go, out _);
            if (original is Component component)
            {
                GameObject.Clone(component.gameObject, out var map);
                return (T)map[component];
            }
            var copy = (T)original.MemberwiseClone();
            copy._name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>Démontage effectif : messages, retrait de la hiérarchie, puis faux null.</summary>
        internal virtual void Teardown()
        {
            _destroyed = true;
        }
    }

    /// <summary>Objet de données (assets) ; créé par CreateInstance, sans message.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject =>
            (T)Activator.CreateInstance(typeof(T), nonPublic: true);
    }

    /// <summary>Ordre d'exécution d'un MonoBehaviour dans chaque phase (plus petit d'abord).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }

    /// <summary>Messages de Unity trouvés par leur nom : méthode d'instance sans paramètre,
    /// publique ou privée, déclarée dans la classe ou une classe de base.</summary>
    static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> Found = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string message)
        {
            lock (Found)
            {
                if (Found.TryGetValue((type, message), out var method)) return method;
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (method != null) break;
                }
                Found[(type, message)] = method;
                return method;
            }
        }

        /// <summary>Appelle le message s'il existe ; une exception est écrite au journal, comme dans
        /// Unity, et la boucle continue.</summary>
        internal static void Send(MonoBehaviour target, string message)
        {
            var method = Find(target.GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }
}
