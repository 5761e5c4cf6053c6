using System;
using UnityEngine;

namespace MySwarm.Presentation
{
    // One baked animation clip: its rows on the model's animation atlas.
    [Serializable]
    public struct CrowdClip
    {
        public string Name;
        public int FirstRow;        // its first row on the atlas
        public int Frames;
        public float Length;        // seconds
        public bool Loop;

        // The ground one playback of the clip crosses.
        public float GroundSpeed;

        public float RowAt(float time)
        {
            if (Length <= 0.0f || Frames <= 0) return FirstRow;
            float f = time / Length;
            // Looping wraps, so time 2.5 on a 1 s clip plays at its middle; otherwise the time
            // holds at the end.
            f = Loop ? f - Mathf.Floor(f) : Mathf.Clamp01(f);
            return Loop ? FirstRow + f * Frames : Mathf.Min(FirstRow + f * Frames, FirstRow + Frames - 1);
        }
    }

    // One imported creature: its meshes, animation atlas, material and clips.
    public sealed class CrowdModel : ScriptableObject
    {
        public Mesh Mesh;
        public Mesh Light;                  // the lighter mesh for large crowds
        public int LightTriangles;
        public Texture2D AnimTexture;
        public Material Material;
        /// <summary>
        /// Clip indexes this directly, so it needs an entry for every CrowdAnim value.
        /// </summary>
        public CrowdClip[] Clips = new CrowdClip[6];   // indexed by CrowdAnim
        public int Bones;

        // The model's footprint and height. ScaleForRadius fits FitRadius to the hitbox.
        public float FootprintRadius = 0.4f;
        public float FitRadius = 0.4f;
        public float Height = 2.0f;
        public float BakeError;

        public int Triangles;

        public float AttackHit;
        public bool Flying;

        public CrowdClip Clip(CrowdAnim anim)
        {
            return Clips[(int)anim];
        }

        // The scale that puts this model's footprint at the gameplay hitbox's.
        public float ScaleForRadius(float hitboxRadius)
        {
            // For example, a 0.6 hitbox on a FitRadius of 0.4 scales by 1.5; a near-zero FitRadius
            // gives 1.
            return FitRadius > 1.0e-4f ? hitboxRadius / FitRadius : 1.0f;
        }
    }
}
