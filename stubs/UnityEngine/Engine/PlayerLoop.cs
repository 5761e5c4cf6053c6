// Stand-in for Unity (headless .NET build): not the engine. The frame stages the host program calls in order.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Boucle de jeu pilotée par l'hôte, une image à la fois : AdvanceTime, RunUpdate, (passe de mise
    /// en page de l'UI), RunLateUpdate, EndOfFrame. Shutdown termine l'application.
    /// </summary>
    internal static class PlayerLoop
    {
        static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly List<Object> Pending = new List<Object>();

        /// Every GameObject not yet destroyed, in creation order.
        internal static IReadOnlyList<GameObject> Live => Objects;

        internal static void Register(GameObject go) => Objects.Add(go);

        internal static void Unregister(GameObject go) => Objects.Remove(go);

        /// Kept sorted by execution order, then by the order behaviours were added.
        internal static void Register(MonoBehaviour mb)
        {
            mb._order = mb.ExecutionOrder;
            int i = Behaviours.Count;
            while (i > 0 && Behaviours[i - 1]._order > mb._order) i--;
            Behaviours.Insert(i, mb);
        }

        internal static void Unregister(MonoBehaviour mb) => Behaviours.Remove(mb);

        internal static void Defer(Object obj)
        {
            if (!Pending.Contains(obj)) Pending.Add(obj);
        }

        /// <summary>Avance l'horloge d'une image de dt secondes réelles.</summary>
        internal static void AdvanceTime(float dt)
        {
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            // Comme Unity, le temps de jeu ne saute jamais plus d'un tiers de seconde par image.
            Time.deltaTime = Mathf.Min(dt, Time.maximumDeltaTime);
            Time.time += Time.deltaTime;
            Time.frameCount++;
        }

        internal static void RunUpdate() => Send("Update", true);

        internal static void RunLateUpdate() => Send("LateUpdate", true);

        /// Behaviours added during the phase wait for the next frame.
        static void Send(string message, bool enabledOnly)
        {
            foreach (var mb in Behaviours.ToArray())
                if (!mb._destroyed && mb._awoken && mb._gameObject._activeInHierarchy && (mb._enabled || !enabledOnly)) Messages.Send(mb, message);
        }

        /// <summary>Destructions demandées pendant l'image (et pendant les OnDestroy qu'elles
        /// déclenchent) : après elles, les objets se comparent égaux à null.</summary>
        internal static void EndOfFrame()
        {
            while (Pending.Count > 0)
            {
                var obj = Pending[0];
                Pending.RemoveAt(0);
                Object.DestroyImmediate(obj);
            }
        }

        /// <summary>Fin de l'application : OnApplicationQuit à chaque script d'un objet actif, même
        /// désactivé, puis tout est détruit (OnDestroy) et les PlayerPrefs enregistrées.</summary>
        internal static void Shutdown()
        {
            Send("OnApplicationQuit", false);
            EndOfFrame();
            foreach (var go in Objects.ToArray())
                if (!go._destroyed && go.transform._parent is null) Object.DestroyImmediate(go);
            EndOfFrame();
            PlayerPrefs.Save();
        }
    }
}
