// Stand-in for the Unity player (headless .NET build), not the engine: the game's one scene and its placeholder assets.
using System;
using System.IO;
using MySwarm.App;
using MySwarm.Presentation;
using MySwarm.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Player
{
    /// <summary>
    /// La scène du jeu : un objet avec GameBootstrap et son VisualAssets. L'art manque, donc
    /// matériaux, maillages, modèles, teintes et réglages du panneau sont des substituts vides ; la
    /// feuille de style est celle du jeu (HudStyle.uss, à côté du programme) ; son, musique, décor,
    /// images et post-traitement restent null, là où le code s'en passe.
    /// </summary>
    static class Scene
    {
        /// Seconds of each placeholder animation clip.
        const float ClipLength = 1f;

        /// <summary>Awake de GameBootstrap construit tout le reste.</summary>
        internal static void Load()
        {
            // Inactive while the component is added, so Awake runs once Visuals is set.
            var scene = new GameObject("Jeu");
            scene.SetActive(false);
            scene.AddComponent<GameBootstrap>().Visuals = Assets();
            scene.SetActive(true);
        }

        static VisualAssets Assets()
        {
            var assets = ScriptableObject.CreateInstance<VisualAssets>();
            Fill(assets, () => new Material());
            Fill(assets, () => new Mesh());

            var hero = ScriptableObject.CreateInstance<HeroModel>();
            // The prefab stays active, as an imported one is.
            hero.Prefab = new GameObject("Heros");
            Fill(hero, () => new Material());
            Fill(hero, () => new AnimationClip { length = ClipLength });
            assets.Hero = hero;

            // WorldView indexes both arrays with every enemy type.
            int types = EnemyDefs.All.Length;
            assets.Enemies = new CrowdModel[types];
            for (int t = 0; t < types; t++)
            {
                var model = ScriptableObject.CreateInstance<CrowdModel>();
                Fill(model, () => new Material());
                Fill(model, () => new Mesh());
                assets.Enemies[t] = model;
            }
            assets.EnemyTints = new Color[types];

            assets.HudPanel = ScriptableObject.CreateInstance<PanelSettings>();
            assets.HudStyle = StyleSheet.FromText(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "HudStyle.uss")));
            return assets;
        }

        /// Gives every public field of type T on `asset` its own placeholder.
        static void Fill<T>(object asset, Func<T> make)
        {
            foreach (var field in asset.GetType().GetFields())
                if (field.FieldType == typeof(T)) field.SetValue(asset, make());
        }
    }
}
