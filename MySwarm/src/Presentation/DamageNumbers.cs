using MySwarm.App;
using MySwarm.Core;
using MySwarm.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace MySwarm.Presentation
{
    /// <summary>Un chiffre flottant à chaque coup qui fait mal. Les critiques sont plus gros,
    /// les effets d'état plus petits et teintés selon leur élément.</summary>
    public sealed class DamageNumbers
    {
        /// <summary>
        /// Slot pool size. When every slot is visible, a new status tick is dropped and a hit takes
        /// over the oldest slot.
        /// </summary>
        const int Max = 72;
        /// <summary>
        /// Longest text Format can produce: "99999k", or "100,0k" from 99950 to 99999.
        /// </summary>
        const int MaxChars = 6;     // "99999k"
        const int Copies = 5;       // quatre copies de contour en diagonale, puis les lettres.
        /// <summary>
        /// Lifetimes are in seconds. Fading starts at t = 0.6 of Life (0.48 s) and reaches zero at
        /// 0.8 s.
        /// </summary>
        const float Life = 0.8f;
        const float FadeFrom = 0.6f;
        const float PopTime = 0.12f;
        // Deux coups de même nature, proches dans le temps et dans l'espace, s'additionnent
        // dans un seul chiffre.
        const float MergeAge = 0.18f;
        // Les effets d'état se confondent un peu plus longtemps : leurs ticks arrivent
        // plusieurs fois par seconde.
        const float StatusMergeAge = 0.45f;
        const float MergeRadius = 1.2f;
        const float Height = 1.9f;
        const float Rise = 1.1f;
        const float Size = 0.72f;
        const float CritSize = 0.98f;
        const float StatusSize = 0.54f;
        /// <summary>
        /// Example: a normal number (0.72) has its outline copies shifted 0.04 along both camera
        /// right and camera up.
        /// </summary>
        const float Outline = 0.055f;  // part de la taille, de chaque côté.
        /// <summary>
        /// Glyph metrics are read at this pixel size, and Draw divides by it to get world units.
        /// </summary>
        const int FontSize = 64;
        /// <summary>
        /// Glyph depends on this order: digits at their own value, 'k' at 10, ',' at 11.
        /// </summary>
        const string Chars = "0123456789k,";

        /// <summary>
        /// Indexed by kind, so ElementOf must return 0 to 3 to stay within the six entries.
        /// </summary>
        static readonly Color32[] Colors =
        {
            new Color32(240, 246, 255, 255),   // 0 normal, blanc froid
            new Color32(255, 214, 102, 255),   // 1 critique, jaune chaud
            new Color32(205, 210, 222, 255),   // 2 effet physique, gris d'acier
            new Color32(255, 150, 90, 255),    // 3 effet de feu, orange
            new Color32(150, 212, 255, 255),   // 4 effet plasma, bleu
            new Color32(255, 240, 140, 255),   // 5 effet auto, jaune clair
        };
        static readonly Color32 Dark = new Color32(5, 8, 20, 255);

        readonly Vector2[] _pos = new Vector2[Max];
        readonly float[] _amount = new float[Max];
        readonly float[] _age = new float[Max];
        readonly byte[] _kind = new byte[Max];   // 0 normal, 1 critique, 2..5 effets d'état. Un chiffre
                                                 // n'accepte que des coups de même nature.
        readonly char[] _text = new char[MaxChars];

        // Le glyphe de chaque caractère est constant : on demande les rectangles à la police.
        readonly CharacterInfo[] _glyphs = new CharacterInfo[Chars.Length];

        // Décalages des copies sombres qui forment le contour.
        static readonly Vector2[] OutlineDirs =
        {
            new Vector2(-1, -1), new Vector2(1, -1), new Vector2(-1, 1), new Vector2(1, 1),
        };

        readonly Font _font;
        readonly Material _material;
        readonly Mesh _mesh;
        /// <summary>
        /// 72 × 5 × 6 × 4 = 8640 vertices at most, which stays within 16-bit indices.
        /// </summary>
        readonly Vector3[] _verts = new Vector3[Max * Copies * MaxChars * 4];
        readonly Vector2[] _uvs = new Vector2[Max * Copies * MaxChars * 4];
        readonly Color32[] _colors = new Color32[Max * Copies * MaxChars * 4];
        readonly int[] _tris = new int[Max * Copies * MaxChars * 6];
        bool _glyphsReady;

        public DamageNumbers(Font font, Material material)
        {
            // Without a font or material the instance does nothing, and every public method checks
            // _font.
            if (font == null || material == null) return;
            _font = font;
            _material = new Material(material);
            _mesh = new Mesh { name = "NombresDegats" };
            _mesh.MarkDynamic();
            // Two triangles per quad, matching the vertex order in Draw: bottom-left, top-left,
            // top-right, bottom-right.
            for (int q = 0, v = 0; q < _tris.Length; q += 6, v += 4)
            {
                _tris[q] = v; _tris[q + 1] = v + 1; _tris[q + 2] = v + 2;
                _tris[q + 3] = v; _tris[q + 4] = v + 2; _tris[q + 5] = v + 3;
            }
            // La texture de police peut être reconstruite : les rectangles notés deviennent
            // faux. On les relit au prochain dessin.
            Font.textureRebuilt += OnRebuilt;
            Clear();
        }

        void OnRebuilt(Font f)
        {
            if (f == _font) _glyphsReady = false;
        }

        /// <summary>Détache le signal de la police et détruit le matériau et le mesh créés.</summary>
        public void Dispose()
        {
            if (_font == null) return;
            Font.textureRebuilt -= OnRebuilt;
            Object.Destroy(_material);
            Object.Destroy(_mesh);
        }

        public void Clear()
        {
            // Any age at or above Life marks a free slot, and Draw never advances such ages.
            for (int i = 0; i < Max; i++) _age[i] = float.MaxValue;
        }

        /// <summary>Un coup, ou un tick d'effet qui fait mal.</summary>
        /// <param name="data">Drapeaux du coup : critique, ou effet d'état avec son élément.</param>
        public void Add(Vec2 pos, float amount, int data)
        {
            // Amounts below 0.5 round to 0 in Format and would draw nothing.
            if (_font == null || amount < 0.5f) return;
            // Bit 8 marks a status effect and takes precedence over the critical bit 1.
            bool effect = (data & HitData.Status) != 0;
            byte kind = effect ? (byte)(2 + (int)HitData.ElementOf(data))
                        : (data & HitData.Crit) != 0 ? (byte)1 : (byte)0;
            float merge = effect ? StatusMergeAge : MergeAge;
            var p = new Vector2(pos.X, pos.Y);
            int free = -1, oldest = -1;
            float oldestAge = -1f;
            for (int i = 0; i < Max; i++)
            {
                float age = _age[i];
                if (age >= Life) { if (free < 0) free = i; continue; }
                // Un slot encore visible, de même nature, assez récent et assez proche : le coup
                // s'y additionne au lieu d'empiler un nouveau chiffre.
                if (_kind[i] == kind && age < merge && (_pos[i] - p).sqrMagnitude < MergeRadius * MergeRadius)
                {
                    // The age drops back to at most 0.06, so later hits keep merging and part of
                    // the pop replays (scale × 1.175).
                    _amount[i] += amount; _age[i] = Mathf.Min(age, 0.06f); return;
                }
                // Only visible slots are candidates for replacement.
                if (age > oldestAge) { oldestAge = age; oldest = i; }
            }
            // Tous occupés : un effet d'état est abandonné, un coup remplace le chiffre le plus ancien.
            if (free < 0)
            {
                if (effect) return;
                free = oldest;
            }
            _pos[free] = p; _amount[free] = amount; _age[free] = 0f; _kind[free] = kind;
        }

        public void Draw(Camera camera, float dt)
        {
            if (_font == null) return;
            // Slots are emptied so that turning the option back on shows no stale numbers.
            if (!Comfort.DamageNumbers) { Clear(); return; }
            // This request can rebuild the atlas and fire OnRebuilt, so it must run before glyphs
            // are re-read.
            _font.RequestCharactersInTexture(Chars, FontSize, FontStyle.Normal);
            if (!_glyphsReady)
            {
                // Le rectangle dans l'atlas de chaque caractère.
                for (int g = 0; g < Chars.Length; g++)
                    _font.GetCharacterInfo(Chars[g], out _glyphs[g], FontSize, FontStyle.Normal);
                _glyphsReady = true;
            }
            // Billboard : les chiffres suivent la caméra, lisibles de face.
            Vector3 right = camera.transform.right, up = camera.transform.up;
            int n = 0;
            for (int i = 0; i < Max; i++)
            {
                float age = _age[i];
                if (age >= Life) continue;
                // The age advances here, but this frame uses the age from before the step.
                _age[i] = age + dt;
                float t = age / Life;
                int len = Format(_amount[i]);
                if (len == 0) continue;
                byte kind = _kind[i];
                float s = (kind == 1 ? CritSize : kind >= 2 ? StatusSize : Size)
                        * (1f + 0.35f * Mathf.Clamp01(1f - age / PopTime));  // petite pop au départ
                float scale = s / FontSize;
                // Ease-out: at t = 0.5 the number has risen 75% of Rise.
                float rise = 1f - (1f - t) * (1f - t);   // freine vers la fin
                Vector3 o = GroundMath.ToWorld(new Vec2(_pos[i].x, _pos[i].y), Height + Rise * rise);
                // Example: at t = 0.8, alpha = 1 − 0.2 / 0.4, about 127.
                byte a = (byte)(255f * (t < FadeFrom ? 1f : 1f - (t - FadeFrom) / (1f - FadeFrom)));
                // Largeur totale du nombre, chiffre par chiffre.
                float totalWidth = 0;
                for (int k = 0; k < len; k++) totalWidth += Glyph(_text[k]).advance;
                // Centres the number on its anchor.
                float startX = -0.5f * totalWidth;
                Color32 col = Colors[kind], dk = Dark;
                col.a = a; dk.a = a;
                // Contour : quatre copies sombres décalées en diagonale, puis les lettres.
                for (int copy = 0; copy < Copies; copy++)
                {
                    // The last copy is the coloured fill, written after the outlines so it is
                    // drawn over them.
                    bool isOutline = copy < Copies - 1;
                    Vector3 down = isOutline
                        ? (right * OutlineDirs[copy].x + up * OutlineDirs[copy].y) * (Outline * s)
                        : Vector3.zero;
                    Color32 c = isOutline ? dk : col;
                    float x = startX;
                    for (int k = 0; k < len; k++)
                    {
                        CharacterInfo g = Glyph(_text[k]);
                        Vector3 c0 = o + down;
                        Vector3 lo = c0 + right * ((x + g.minX) * scale);
                        Vector3 hi = c0 + right * ((x + g.maxX) * scale);
                        Vector3 bot = up * (g.minY * scale);
                        Vector3 top = up * (g.maxY * scale);
                        _verts[n] = lo + bot; _uvs[n] = g.uvBottomLeft; _colors[n++] = c;
                        _verts[n] = lo + top; _uvs[n] = g.uvTopLeft; _colors[n++] = c;
                        _verts[n] = hi + top; _uvs[n] = g.uvTopRight; _colors[n++] = c;
                        _verts[n] = hi + bot; _uvs[n] = g.uvBottomRight; _colors[n++] = c;
                        x += g.advance;
                    }
                }
            }
            // With no visible number nothing is rendered, and the mesh keeps its old data.
            if (n == 0) return;
            _mesh.Clear();
            _mesh.SetVertices(_verts, 0, n);
            _mesh.SetUVs(0, _uvs, 0, n);
            _mesh.SetColors(_colors, 0, n);
            _mesh.SetTriangles(_tris, 0, n / 4 * 6, 0, false);
            // Bornes larges autour de la caméra : les chiffres ne sont jamais écartés par le culling.
            _mesh.bounds = new Bounds(camera.transform.position, Vector3.one * 400f);
            // A rebuild can replace the atlas texture, so it is reassigned every frame.
            _material.mainTexture = _font.material.mainTexture;
            var rp = new RenderParams(_material)
            {
                worldBounds = _mesh.bounds,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
            };
            Graphics.RenderMesh(in rp, _mesh, 0, Matrix4x4.identity);
        }

        /// <summary>
        /// Only digits, 'k' and ',' are mapped.
        /// </summary>
        CharacterInfo Glyph(char c) => _glyphs[c == 'k' ? 10 : c == ',' ? 11 : c - '0'];

        /// <summary>Les chiffres dans _text, format compact : 0-9999 brut, 10,5k, 125k.</summary>
        int Format(float amount)
        {
            int v = Mathf.RoundToInt(amount);
            if (v <= 0) return 0;
            if (v < 10000) return Digits(v, 0);
            if (v < 100000)
            {
                // Example: 12345 gives tenths 123, shown as "12,3k".
                int tenths = Mathf.RoundToInt(v / 100f);
                int len = Digits(tenths / 10, 0);
                _text[len++] = ',';
                _text[len++] = (char)('0' + tenths % 10);
                _text[len++] = 'k';
                return len;
            }
            // Example: 125000 gives "125k". The cap keeps Digits within five digits.
            int k = Mathf.Min(Mathf.RoundToInt(v / 1000f), 99999);
            int l = Digits(k, 0);
            _text[l++] = 'k';
            return l;
        }

        /// <summary>Écrit n dans _text à partir de at, renvoie la première case libre.</summary>
        int Digits(int n, int at)
        {
            // Writes at most five digits, so n must stay at or below 99999.
            int start = n >= 10000 ? 5 : n >= 1000 ? 4 : n >= 100 ? 3 : n >= 10 ? 2 : 1;
            for (int j = start - 1; j >= 0; j--) { _text[at + j] = (char)('0' + n % 10); n /= 10; }
            return at + start;
        }
    }
}
