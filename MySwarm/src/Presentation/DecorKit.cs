using System;
using UnityEngine;

namespace MySwarm.Presentation
{
    [Serializable]
    public sealed class DecorPart
    {
        public Mesh Mesh;
        /// <summary>
        /// Must stay below 64 for the source key in DecorDrawer.
        /// </summary>
        public int SubMesh;
        public Matrix4x4 Local;
        /// <summary>
        /// Parts whose index is out of range are skipped when meshes are built.
        /// </summary>
        public int Material;           // INDEX dans DecorKit.Materials.
        public DecorNormals Normals;   // comment les normales sont cuites au placement.
    }

    /// <summary>Un objet de décor : les sous-meshes d'un modèle importé, chacun avec son
    /// matériau et sa transformée locale. Le drawer les multiplie par une matrice de placement.</summary>
    [Serializable]
    public sealed class DecorPiece
    {
        public string Id;
        public DecorPart[] Parts;
        public Bounds Bounds;
    }

    /// <summary>Catalogue des objets de décor et de leurs matériaux, stocké en asset.</summary>
    public sealed class DecorKit : ScriptableObject
    {
        public DecorPiece[] Pieces;
        public Material[] Materials;
        /// <summary>
        /// Entries may be missing: a material without one casts shadows.
        /// </summary>
        public bool[] Shadows;         // par matériau : projette une ombre ou non.

        /// <summary>
        /// Linear search that returns the first match, or null when nothing matches.
        /// </summary>
        public DecorPiece Find(string id)
        {
            if (Pieces == null) return null;
            for (int i = 0; i < Pieces.Length; i++)
                if (Pieces[i] != null && Pieces[i].Id == id) return Pieces[i];
            return null;
        }
    }
}
