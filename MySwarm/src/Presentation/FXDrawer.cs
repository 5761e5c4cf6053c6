/*
 * Keeps a fixed pool of 2048 short-lived effect particles in parallel arrays, and draws them as
 * instanced quads together with effects requested for the current frame only. Spawner methods fill
 * a pool slot that Draw then ages, moves and expires, while the *Now methods build a matrix
 * straight into one of two per-frame lists. Each frame needs Begin first, to capture the camera
 * basis and empty both lists, then any immediate calls, then Draw. Draw appends the live
 * particles, uploads the tint tables and renders the covering list before the additive one. Every
 * quad's matrix carries its axes and position, plus age, seed and a packed mode/tint/param value
 * in cells the flat quad leaves unused.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace MySwarm.Presentation
{
    /// Dessine les effets en billboards instanciés : quads tournés vers la caméra, posés au sol
    /// ou orientés selon leur vitesse. Deux passes : d'abord ce qui couvre (fumée, papier, encre),
    /// puis les lueurs additives.
    public sealed class FxDrawer
    {
        /// <summary>
        /// Pool capacity, which also caps each per-frame matrix list; once a list holds 2048
        /// matrices, further ones that frame are dropped without notice.
        /// </summary>
        const int Max = 2048;
        /// <summary>
        /// Largest slice that Render copies into the scratch array per call; 2048 matrices go out
        /// as 1023, 1023 and 2.
        /// </summary>
        const int Chunk = 1023;
        /// <summary>
        /// How Draw orients a particle: in the camera plane, along its velocity, flat on the XZ
        /// plane, or in the camera plane turned by a per-slot spin.
        /// </summary>
        const byte FaceCamera = 0, FaceVelocity = 1, FaceGround = 2, FaceSpin = 3;

        /// <summary>
        /// Next slot that Spawn writes. It wraps at Max, so a full pool overwrites the oldest slot
        /// whether or not it is still alive.
        /// </summary>
        int _next;

        /// <summary>
        /// Mode ids, stored as a byte in _mode and packed into the matrix as mode * Tints.
        /// </summary>
        public const int Glint = 0, Streak = 1, Impact = 2, Ring = 3, Bolt = 5, Orb = 6, Smoke = 7,
            Beam = 8, Flare = 9, SlashArc = 10, StarShot = 11, FanShot = 12, Vortex = 13, Sigil = 14,
            Flame = 15, Astrolabe = 16, StarField = 17, Talisman = 18, Staff = 19, Pulse = 20,
            Reticle = 21, Enso = 22, Web = 23, Thorns = 24, IceBurst = 25, InkSwirl = 26,
            SoundWave = 27, BrushStroke = 28, Chakram = 29, OrbitBlade = 30, Needle = 31, Note = 32,
            Leaf = 33, Paper = 34, Funnel = 35;

        /// <summary>
        /// Tint ids index _core and _edge. They must stay below Tints so that the packed value
        /// stays unique.
        /// </summary>
        public const int TintPlayer = 0, TintFire = 1, TintFrost = 2, TintShock = 3,
            TintGold = 4, TintBoss = 5, TintHeal = 6, TintWhite = 7, TintEnemy = 8,
            TintSmoke = 9, TintDust = 10, TintSteel = 11, TintWind = 12, TintSpirit = 13,
            TintAstral = 14, TintInk = 15, TintSong = 16, TintEmber = 17, TintThread = 18,
            TintPaper = 19, TintThorn = 20, TintSun = 21, TintVermilion = 22;
        /// <summary>
        /// Size of both tint tables and the multiplier for mode in Make; with tint below 32, mode 7
        /// and tint 9 pack to the integer part 233.
        /// </summary>
        const int Tints = 32;

        /// <summary>
        /// Used three ways: a motif's diameter fills this fraction of its quad side, spawn seeds
        /// span 0.1 up to just under 1.0, and param is scaled by it into the fraction of the packed
        /// cell.
        /// </summary>
        public const float MotifEdge = 0.9f;

        /// <summary>
        /// Parallel per-slot arrays that share one slot index; a slot is live only while its _life
        /// is above zero.
        /// </summary>
        readonly Vector3[] _pos = new Vector3[Max], _vel = new Vector3[Max];
        readonly float[] _age = new float[Max], _life = new float[Max], _size = new float[Max];
        readonly float[] _drag = new float[Max], _gravity = new float[Max];
        readonly float[] _seed = new float[Max], _param = new float[Max];
        readonly float[] _spin = new float[Max];     // vitesse de rotation du billboard
        readonly byte[] _mode = new byte[Max], _tint = new byte[Max], _face = new byte[Max];
        readonly Vector3[] _dir = new Vector3[Max];  // certains traits arrivent orientés ; d'autres gardent le quad plat
        readonly bool[] _flip = new bool[Max];
        /// <summary>
        /// Per-frame matrix lists with the counts below. Begin empties them, and so does the end of
        /// Draw.
        /// </summary>
        readonly Matrix4x4[] _cover = new Matrix4x4[Max], _light = new Matrix4x4[Max];
        /// <summary>
        /// Scratch buffer that receives each slice, since the instanced call reads from index 0.
        /// </summary>
        readonly Matrix4x4[] _chunk = new Matrix4x4[Chunk];
        /// <summary>
        /// Per-tint colors in linear space; the w component of _edge holds the tint's cover value.
        /// </summary>
        readonly Vector4[] _core = new Vector4[Tints], _edge = new Vector4[Tints];
        int _coverCount, _lightCount;

        /// <summary>
        /// Camera basis captured by Begin; until Begin runs, the world axes stand in.
        /// </summary>
        Vector3 _right = Vector3.right, _up = Vector3.up, _fwd = Vector3.forward;
        /// <summary>
        /// xorshift state shared by every spawner, so the random results depend on the order of
        /// calls.
        /// </summary>
        uint _rng = 0x9E3779B9u;
        Vector3 _eye;

        readonly Mesh _quad;
        readonly Material _material;
        readonly Material _coverMaterial;   // dessiné avant les lueurs
        readonly bool _instancing;
        Bounds _bounds;

        public FxDrawer(Material source)
        {
            // Two instancing copies of the source material; the cover copy sits one queue step
            // lower, so it renders before the glows.
            _material = new Material(source) { enableInstancing = true, renderQueue = 2995 };
            _coverMaterial = new Material(source) { enableInstancing = true, renderQueue = 2994 };
            // Read once; when false, Render issues one RenderMesh call per matrix.
            _instancing = SystemInfo.supportsInstancing;   // sinon boucle RenderMesh
            _quad = BuildQuad();
            // L'intérieur et le contour de chaque teinte sortent de tables CPU.
            float cover = 0.6f;
            // Gives all 32 tints a default pair first so that unnamed indices still have colors,
            // then the lines below override the named ones.
            for (int i = 0; i < Tints; i++) Set(_core, _edge, i, Color.white, new Color(0.78f, 0.88f, 1f), cover);
            Set(_core, _edge, TintPlayer, new Color(0.92f, 1f, 1f), new Color(0.25f, 0.82f, 1f), cover);
            Set(_core, _edge, TintFire, new Color(1f, 0.96f, 0.70f), new Color(1f, 0.52f, 0.06f), cover);
            Set(_core, _edge, TintFrost, new Color(0.92f, 0.98f, 1f), new Color(0.42f, 0.72f, 1f), cover);
            Set(_core, _edge, TintShock, new Color(1f, 1f, 0.86f), new Color(1f, 0.82f, 0.22f), cover);
            Set(_core, _edge, TintGold, new Color(1f, 0.97f, 0.80f), new Color(1f, 0.70f, 0.16f), cover);
            Set(_core, _edge, TintBoss, new Color(0.97f, 0.88f, 1f), new Color(0.68f, 0.36f, 1f), cover);
            Set(_core, _edge, TintHeal, new Color(0.9f, 1f, 0.9f), new Color(0.30f, 1f, 0.45f), cover);
            Set(_core, _edge, TintWhite, Color.white, new Color(0.78f, 0.88f, 1f), cover);
            Set(_core, _edge, TintEnemy, new Color(1f, 0.86f, 0.74f), new Color(0.95f, 0.06f, 0.10f), 0.88f);
            Set(_core, _edge, TintSmoke, new Color(0.95f, 0.96f, 1f), new Color(0.66f, 0.70f, 0.86f));
            Set(_core, _edge, TintDust, new Color(0.9f, 0.84f, 0.74f), new Color(0.62f, 0.54f, 0.50f));
            Set(_core, _edge, TintSteel, new Color(0.95f, 0.97f, 1f), new Color(0.42f, 0.48f, 1f), cover);
            Set(_core, _edge, TintWind, new Color(0.95f, 1f, 0.97f), new Color(0.36f, 0.9f, 0.72f), cover);
            Set(_core, _edge, TintSpirit, new Color(0.9f, 1f, 0.97f), new Color(0.10f, 0.88f, 0.74f), cover);
            Set(_core, _edge, TintAstral, new Color(0.98f, 0.95f, 1f), new Color(0.62f, 0.55f, 1f), cover);
            Set(_core, _edge, TintInk, new Color(0.30f, 0.32f, 0.47f), new Color(0.04f, 0.04f, 0.08f), 0.92f);
            Set(_core, _edge, TintSong, new Color(0.94f, 1f, 0.96f), new Color(0.22f, 0.86f, 0.62f), cover);
            Set(_core, _edge, TintEmber, new Color(1f, 0.86f, 0.50f), new Color(1f, 0.30f, 0.04f));
            Set(_core, _edge, TintThread, new Color(1f, 0.98f, 1f), new Color(0.74f, 0.64f, 1f), cover);
            Set(_core, _edge, TintPaper, new Color(1f, 0.97f, 0.88f), new Color(0.62f, 0.50f, 0.36f), MotifEdge);
            Set(_core, _edge, TintThorn, new Color(0.96f, 1f, 0.86f), new Color(0.50f, 0.88f, 0.24f), cover);
            Set(_core, _edge, TintSun, new Color(1f, 1f, 0.9f), new Color(1f, 0.78f, 0.30f), cover);
            Set(_core, _edge, TintVermilion, new Color(1f, 0.9f, 0.78f), new Color(0.95f, 0.32f, 0.16f), 0.85f);
            Clear();
        }

        // Couleurs rendues d'une teinte, reconverties en gamma.
        public Color EdgeColor(int tint) { var v = _edge[Mathf.Clamp(tint, 0, Needle)]; return new Color(v.x, v.y, v.z, 1f).gamma; }
        public Color CoreColor(int tint) { var v = _core[Mathf.Clamp(tint, 0, Needle)]; return new Color(v.x, v.y, v.z, 1f).gamma; }

        /// <summary>
        /// Stores both colors converted to linear and puts cover into the edge's fourth component;
        /// tints that rely on the default also get 0.6.
        /// </summary>
        static void Set(Vector4[] core, Vector4[] edge, int i, Color c, Color e, float cover = 0.6f)
        {
            core[i] = c.linear;
            var l = e.linear;
            edge[i] = new Vector4(l.r, l.g, l.b, cover);
        }

        public void Clear()
        {
            // Frees every slot; _next is left where it was.
            for (int i = 0; i < Max; i++) _life[i] = 0;
            _coverCount = _lightCount = 0;
        }

        // Le matériau et le maillage appartiennent à FxDrawer.
        public void Dispose()
        {
            // Destroy is deferred and meant for play mode, so outside play mode DestroyImmediate
            // is used; the owner must call this once.
            if (Application.isPlaying) { UnityEngine.Object.Destroy(_quad); UnityEngine.Object.Destroy(_material); UnityEngine.Object.Destroy(_coverMaterial); }
            else { UnityEngine.Object.DestroyImmediate(_quad); UnityEngine.Object.DestroyImmediate(_material); UnityEngine.Object.DestroyImmediate(_coverMaterial); }
        }

        // Hasard propre aux effets : xorshift32.
        public float Chance()
        {
            // xorshift32 with shifts 13, 17 and 5; a nonzero state never turns zero.
            _rng ^= _rng << 13;
            _rng ^= _rng >> 17;
            _rng ^= _rng << 5;
            // Keeps the low 24 bits and divides by 2^24, which gives a value in [0, 1).
            return (_rng & 0xFFFFFF) / 16777216f;
        }

        public void Begin(Camera camera, Bounds bounds)
        {
            // Along, Lift and the billboard axes use the basis taken here; anything added between
            // the last Draw and this call is discarded.
            var t = camera.transform;
            _right = t.right; _up = t.up; _fwd = t.forward;
            _eye = t.position;
            _bounds = bounds;
            _coverCount = _lightCount = 0;
        }

        // Ce qui couvre se dessine dans la passe du couvercle, avant les lueurs.
        static bool Covers(int mode, int tint)
        {
            // Smoke and paper cover, and so does any mode with the ink tint; everything else goes
            // to the glow list.
            if (mode == Smoke || mode == Paper) return true;
            return tint == TintInk;
        }


        // === Spawners ===

        int Spawn(int mode, Vector3 pos, Vector3 vel, float size, float life, int tint, byte face,
                  float drag = 0f, float gravity = 0f)
        {
            int s = _next;
            _next = (_next + 1) % Max;
            // Life is at least 0.01, so the age / life division in Draw never divides by zero.
            _pos[s] = pos; _vel[s] = vel; _age[s] = 0f; _life[s] = Mathf.Max(0.01f, life);
            _size[s] = size; _drag[s] = drag; _gravity[s] = gravity;
            // Seed lands in [0.1, 1.0). Param, spin, direction and flip are reset so that the
            // slot's previous occupant leaves nothing behind.
            _seed[s] = 0.1f + MotifEdge * Chance(); _param[s] = 0f; _spin[s] = 0f;
            _mode[s] = (byte)mode; _tint[s] = (byte)tint; _face[s] = face;
            _dir[s] = Vector3.zero; _flip[s] = false;
            return s;
        }

        public void AddGlint(Vector3 pos, float size, float life, int tint)
        { Spawn(Glint, pos, Vector3.zero, size, life, tint, FaceCamera); }

        public void AddStreak(Vector3 pos, Vector3 vel, float size, float life, int tint,
                              float drag = 5f, float gravity = 0f)
        { Spawn(Streak, pos, vel, size, life, tint, FaceVelocity, drag, gravity); }

        public void AddImpact(Vector3 pos, float size, float life, int tint)
        { Spawn(Impact, pos, Vector3.zero, size, life, tint, FaceCamera); }

        public void AddRing(Vector3 pos, float diameter, float life, int tint, bool ground)
        { Spawn(Ring, pos, Vector3.zero, diameter, life, tint, ground ? FaceGround : FaceCamera); }

        /// <summary>
        /// Drag 2.5 and a negative gravity of 0.6, so smoke accelerates upward as it slows
        /// sideways.
        /// </summary>
        public void AddSmoke(Vector3 pos, Vector3 vel, float size, float life, int tint = TintSmoke)
        { Spawn(Smoke, pos, vel, size, life, tint, FaceCamera, 2.5f, -0.6f); }

        public void AddFlare(Vector3 pos, float size, float life, int tint)
        { Spawn(Flare, pos, Vector3.zero, size, life, tint, FaceCamera); }

        /// <summary>
        /// Size holds the height; Draw anchors the quad at the foot and lets it drift up by 0.12
        /// per second.
        /// </summary>
        public void AddFlame(Vector3 foot, float height, float life, int tint)
        { Spawn(Flame, foot, Vector3.up * 0.12f, height, life, tint, FaceCamera); }

        public void AddMotif(int mode, Vector3 pos, float radius, float life, int tint, float param = 0f)
        {
            // Quad side is 2 * radius / MotifEdge: radius 1 gives about 2.22, so the motif's
            // diameter covers 90% of the side.
            int s = Spawn(mode, pos, Vector3.zero, radius * 2f / MotifEdge, life, tint, FaceGround);
            _param[s] = param;
        }

        // Un souffle orienté dans le plan, ouvert d'un demi-angle autour de sa direction.
        public void AddWave(Vector3 pos, Vector3 dir, float radius, float halfAngle, float life, int tint)
        {
            int s = Spawn(SoundWave, pos, Vector3.zero, radius, life, tint, FaceGround);
            // The seed slot carries halfAngle / π clamped to 0.05..1, so a half angle of π/2 gives
            // 0.5.
            _seed[s] = Mathf.Clamp(halfAngle / Mathf.PI, 0.05f, 1f);
            // Flattened onto XZ. A vertical or zero dir normalizes to zero, and Draw then falls
            // back to the plain ground quad.
            _dir[s] = new Vector3(dir.x, 0f, dir.z).normalized;
        }

        public void AddBit(int mode, Vector3 pos, Vector3 vel, float size, float life, int tint,
                           float spin, float drag = 2f, float gravity = 0f)
        {
            // FaceSpin makes Draw turn the quad in the camera plane at spin radians per second and
            // fade its size in and out.
            int s = Spawn(mode, pos, vel, size, life, tint, FaceSpin, drag, gravity);
            _spin[s] = spin;
        }

        public void Spray(Vector3 pos, int count, float speed, float size, float life, int tint, float up = 0.35f)
        {
            for (int i = 0; i < count; i++)
            {
                // Each streak gets its own 2π/count sector, jittered up to 80% across it; a count
                // of 0 spawns nothing.
                float a = (i + Chance() * 0.8f) * Mathf.PI * 2 / count;
                // Vertical part before normalizing is up * (0.3..1.3); with the default 0.35 that
                // is 0.105 to 0.455.
                Vector3 dir = new Vector3(Mathf.Cos(a), up * (0.3f + Chance()), Mathf.Sin(a)).normalized;
                // Speed is scaled by 0.7 to 1.3, size and life each by 0.8 to 1.2.
                AddStreak(pos, dir * speed * (0.7f + 0.6f * Chance()), size * (0.8f + 0.4f * Chance()), life * (0.8f + 0.4f * Chance()), tint, 5f, 0f);
            }
        }

        public void Explosion(Vector3 pos, float radius, int tint, float smoke = 1f)
        {
            AddImpact(pos, radius * 1.5f, 0.24f, tint);
            AddFlare(pos, radius * 2.2f, 0.25f, tint);
            // Ground ring at the fixed height 0.07, whatever pos.y is.
            AddRing(new Vector3(pos.x, 0.07f, pos.z), radius * 2.1f, 0.32f, tint, true);
            Spray(pos, 10, radius * 7f, 0.3f + radius * 0.12f, 0.3f, tint);
            // smoke 1 gives 4 puffs, 0.5 gives 2, and 0 gives none.
            int puffs = Mathf.RoundToInt(4 * smoke);
            for (int i = 0; i < puffs; i++)
            {
                float a = Chance() * Mathf.PI * 2;
                // Taking the square root of a uniform value spreads offsets evenly over a disk of
                // radius 0.45 * radius.
                float r = radius * 0.45f * Mathf.Sqrt(Chance());
                var off = new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                // Each puff moves outward at 1.6 times its offset and rises at 1.2 to 2.2.
                AddSmoke(pos + off, off * 1.6f + Vector3.up * (1.2f + Chance()), radius * (0.45f + 0.20f * Chance()), 0.5f + 0.25f * Chance());
            }
        }

        // === Immédiats ===

        public void BoltNow(Vector3 head, Vector3 dir, float length, float width, int tint, float seed)
        {
            // head is the leading end, so the center sits half a length back along dir.
            Vector3 c = head - dir * (length * 0.5f);
            AddLight(Along(c, dir, length, width, 0, seed, Bolt, tint));
        }

        public void NeedleNow(Vector3 head, Vector3 dir, float length, float width, int tint, float seed)
        {
            Vector3 c = head - dir * (length * 0.5f);
            AddLight(Along(c, dir, length, width, 0, seed, Needle, tint));
        }

        public void BeamNow(Vector3 from, Vector3 to, float width, float age, int tint, float seed)
        {
            Vector3 v = to - from;
            float d = v.magnitude; if (d < 1e-4f) return;
            // Length is d + width / 2: with ends 4 apart and width 1 the quad is 4.5 long,
            // centered between them. Ends closer than 1e-4 draw nothing.
            AddLight(Along((from + to) * 0.5f, v / d, d + width * 0.5f, width, age, seed, Beam, tint));
        }

        public void OrbNow(Vector3 pos, Vector3 dir, float diameter, int tint, float seed)
        {
            // Quad side is diameter / 0.6, so a diameter of 0.6 gives a side of 1.
            float m = diameter / 0.6f;
            // Always goes to the cover list without asking Covers; a zero dir falls back to camera
            // right.
            if (_coverCount < Max) _cover[_coverCount++] = Along(pos, dir.sqrMagnitude > 1e-8f ? dir : _right, m, m, 0, seed, Orb, tint);
        }

        public void FlareNow(Vector3 pos, float size, int tint, float age = 0)
        {
            // Fixed seed of 0.5; age defaults to 0.
            AddLight(Make(_right * size, _up * size, pos, age, 0.5f, Flare, tint));
        }

        /// <summary>Un seul quad en billboard caméra, mode 0.</summary>
        public void GlintNow(Vector3 pos, float size, int tint, float age, float seed)
        {
            AddLight(Make(_right * size, _up * size, pos, age, seed, Glint, tint));
        }

        public void BitNow(int mode, Vector3 pos, float size, int tint, float angle, float seed, float age = 0)
        {
            float ca = Mathf.Cos(angle), sa = Mathf.Sin(angle);
            // Turns the camera right/up pair by angle; Add then routes the quad by Covers.
            var x = (_right * ca + _up * sa) * size;
            var y = (_up * ca - _right * sa) * size;
            Add(mode, tint, Make(x, y, pos, age, seed, mode, tint));
        }

        public void AddSlash(Vector3 pos, Vector3 dir, float radius, float halfAngle, float life, int tint, bool mirror)
        {
            int s = Spawn(SlashArc, pos, Vector3.zero, radius, life, tint, FaceGround);
            // Same half-angle ratio as AddWave; mirror negates the lateral axis in Draw.
            _seed[s] = Mathf.Clamp(halfAngle / Mathf.PI, 0.05f, 1f);
            _dir[s] = new Vector3(dir.x, 0f, dir.z).normalized;
            _flip[s] = mirror;
        }

        public void SlashNow(Vector3 pos, Vector3 dir, float radius, float halfAngle, float age, int tint)
        {
            var d = new Vector3(dir.x, 0f, dir.z).normalized;
            var x = new Vector3(-d.z, 0f, d.x);
            // x runs along the flattened dir and y across it on the ground, both 2 * radius long;
            // age is held at 0.2 or more.
            AddLight(Make(d * radius * 2f, x * radius * 2f, pos, Mathf.Max(0.2f, age),
                Mathf.Clamp(halfAngle / Mathf.PI, 0.05f, 1f), SlashArc, tint));
        }

        public void StarNow(Vector3 pos, float size, int tint, float seed)
        {
            AddLight(Make(_right * size, _up * size, pos, 0f, seed, StarShot, tint));
        }

        public void FanNow(Vector3 pos, float size, int tint, float seed)
        {
            // World X and Z axes, so the fan lies flat and does not turn with the camera.
            AddLight(Make(new Vector3(size, 0, 0), new Vector3(0, 0, size), pos, 0f, seed, FanShot, tint));
        }

        public void SpinnerNow(int mode, Vector3 pos, float radius, int tint, float angle, float fade, float seed)
        {
            float ca = Mathf.Cos(angle), sa = Mathf.Sin(angle);
            float d = radius * 2f;
            // Ground axes turned by angle around Y with side 2 * radius; fade is clamped into the
            // age cell.
            Add(mode, tint, Make(new Vector3(ca, 0, sa) * d, new Vector3(-sa, 0, ca) * d, pos, Mathf.Clamp01(fade), seed, mode, tint));
        }

        public void GroundNow(int mode, Vector3 pos, float diameter, float fade, int tint, float seed, float param = 0f)
        {
            // World axes with no Lift, so the quad sits exactly at pos.
            Add(mode, tint, Make(new Vector3(diameter, 0, 0), new Vector3(0, 0, diameter), pos, Mathf.Clamp01(fade), seed, mode, tint, param));
        }

        public void MotifNow(int mode, Vector3 pos, float radius, float fade, int tint, float seed, float param = 0f)
        {
            // Same sizing as AddMotif.
            GroundNow(mode, pos, radius * 2f / MotifEdge, fade, tint, seed, param);
        }

        /// <summary>Trait posé à plat au sol entre deux points.</summary>
        public void StrokeNow(int mode, Vector3 from, Vector3 to, float width, float fade, int tint, float seed, float param = 0f)
        {
            Vector3 v = to - from;
            v.y = 0;
            float length = v.magnitude;
            if (length < 1e-4f) return;
            v /= length;
            var side = new Vector3(-v.z, 0f, v.x);
            // Length grows by width, so each end overshoots its point by width / 2: from (0,0,0)
            // to (3,0,0) with width 1 gives 4 by 1 centered at (1.5,0,0).
            Add(mode, tint, Make(v * (length + width), side * width, (from + to) * 0.5f, Mathf.Clamp01(fade), seed, mode, tint, param));
        }

        // Une colonne debout : l'axe part du pied et monte de toute sa hauteur, tournée vers la caméra.
        public void ColumnNow(int mode, Vector3 foot, float height, float width, float fade, int tint, float seed)
        {
            // World up minus its component along camera forward keeps the column in the view plane
            // while it leans with the camera.
            var up = Vector3.up - _fwd * Vector3.Dot(Vector3.up, _fwd);
            up.Normalize();
            // Centered at half height, then pulled 0.5 toward the camera.
            Add(mode, tint, Make(_right * width, up * height, Lift(foot + Vector3.up * (height * 0.5f), 0.5f), Mathf.Clamp01(fade), seed, mode, tint));
        }

        void Add(int mode, int tint, Matrix4x4 m)
        {
            if (Covers(mode, tint))
            {
                // When the list is full, the matrix is dropped.
                if (_coverCount < Max) _cover[_coverCount++] = m;
            }
            else AddLight(m);
        }

        void AddLight(Matrix4x4 m)
        {
            if (_lightCount < Max) _light[_lightCount++] = m;
        }

        // Rapproche le point de la caméra de la distance d, s'il en est assez loin.
        Vector3 Lift(Vector3 p, float d)
        {
            var e = p - _eye;
            float m = e.magnitude;
            // At distance 10 with d = 1.2 the point moves 1.2 toward the eye; points within d +
            // 0.5 stay put, so nothing is pulled past the camera.
            return m > d + 0.5f ? p - e * (d / m) : p;
        }

        Matrix4x4 Along(Vector3 center, Vector3 dir, float length, float width, float age, float seed, int mode, int tint)
        {
            // Projects dir onto the view plane; if dir nearly matches forward, camera right stands
            // in.
            Vector3 d = dir - _fwd * Vector3.Dot(dir, _fwd);
            if (d.sqrMagnitude < 1e-6f) d = _right;
            d.Normalize();
            // The side axis lies in the view plane perpendicular to d, so the quad faces the
            // camera, length along d and width across it.
            var side = Vector3.Cross(_fwd, d);
            return Make(d * length, side * width, center, age, seed, mode, tint);
        }

        static Matrix4x4 Make(Vector3 ax, Vector3 ay, Vector3 pos, float age, float seed, int mode, int tint, float param = 0f)
        {
            // Columns 0 and 1 scale and turn the unit quad, and column 3 places it. Quad vertices
            // have z = 0, so m02, m12 and m22 never move a vertex and can carry age, seed and the
            // packed value (mode 7, tint 9, param 0 gives 233.05; param 1 gives 233.95).
            return new Matrix4x4
            {
                m00 = ax.x, m10 = ax.y, m20 = ax.z,
                m01 = ay.x, m11 = ay.y, m21 = ay.z,
                m02 = age, m12 = seed, m22 = mode * Tints + tint + 0.05f + MotifEdge * Mathf.Clamp01(param), m33 = 1f,
                m03 = pos.x, m13 = pos.y, m23 = pos.z
            };
        }

        public void Draw(float dt, float flash)
        {
            for (int i = 0; i < Max; i++)
            {
                if (_life[i] <= 0f) continue;
                _age[i] += dt;
                // Expired slots are freed before they are drawn.
                if (_age[i] >= _life[i]) { _life[i] = 0f; continue; }
                // Drag damps as 1 / (1 + drag * dt): drag 5 at dt 0.02 gives about 0.909, and the
                // factor never flips the sign, even for a large dt.
                float f = 1f / (1f + _drag[i] * dt);
                _vel[i] *= f;
                _vel[i].y -= _gravity[i] * dt;
                _pos[i] += _vel[i] * dt;
                // Normalized age from 0 to 1, passed to the matrix in place of absolute age.
                float t = _age[i] / _life[i];

                // Ground-facing quads keep their raw position; the rest are pulled toward the eye,
                // by 0.4 for smoke and 1.2 otherwise.
                var c = _face[i] == FaceGround ? _pos[i] : Lift(_pos[i], _mode[i] == Smoke ? 0.4f : 1.2f);

                Matrix4x4 m;
                switch (_mode[i])
                {
                    case Streak:   // streak : allongé le long de sa vitesse
                        float s = _vel[i].magnitude, la = 1f - t;
                        // Size 0.3 at speed 10 gives max(0.42, 0.7) = 0.7, then 0.35 at t = 0.5; a
                        // streak with no speed points up.
                        float len = Mathf.Max(_size[i] * 1.4f, s * 0.07f) * la;
                        Vector3 dir = s > 1e-3f ? _vel[i] / s : Vector3.up;
                        m = Along(c, dir, len, _size[i] * 0.42f * la, t, _seed[i], Streak, _tint[i]);
                        break;
                    case Glint:   // glint
                    case Flare:   // flare
                        // Shrinks by 1 - t², so a flare is at 75% size halfway through its life.
                        float g = _size[i] * (1f - t * t);
                        m = Make(_right * g, _up * g, c, t, _seed[i], _mode[i], _tint[i]);
                        break;
                    case Flame:  // flamme : un rectangle ancré à ses pieds
                        float fh = _size[i];
                        // Width is 0.62 of the height, centered half a height up along camera up
                        // and pulled 0.8 toward the eye.
                        m = Make(_right * (fh * 0.62f), _up * fh, Lift(_pos[i] + _up * (fh * 0.5f), 0.8f), t, _seed[i], Flame, _tint[i]);
                        break;
                    case Smoke:   // fumée : s'élargit en vieillissant
                        // Grows from 0.65 to 1.2 times its size as t goes from 0 to 1.
                        float h = _size[i] * (0.65f + 0.55f * Mathf.Sqrt(t));
                        m = Make(_right * h, _up * h, c, t, _seed[i], Smoke, _tint[i]);
                        break;
                    default:
                        float sz = _size[i];
                        if (_face[i] == FaceSpin)
                        {
                            // Fades in from 30% to full by t = 0.0875 and out linearly from t =
                            // 0.7 to 0.
                            float fade = sz * Mathf.Min(1f, 0.3f + t * 8f) * (t > 0.7f ? 1f - (t - 0.7f) / 0.3f : 1f);
                            // Seed sets the starting angle and spin adds radians per second of
                            // age.
                            float a = _seed[i] * 6.2832f + _age[i] * _spin[i];
                            float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                            m = Make((_right * ca + _up * sa) * fade, (_up * ca - _right * sa) * fade, c, t, _seed[i], _mode[i], _tint[i], _param[i]);
                        }
                        else if (_dir[i].sqrMagnitude > 1e-6f)
                        {
                            // Used by slashes and waves: x along the stored direction, y across
                            // it, both twice the size.
                            Vector3 a = _dir[i], b = new Vector3(-a.z, 0f, a.x) * (_flip[i] ? -1f : 1f);  // au sol : x le long de la direction, y latéral
                            m = Make(a * (sz * 2f), b * (sz * 2f), _pos[i], t, _seed[i], _mode[i], _tint[i], _param[i]);
                        }
                        else if (_face[i] == FaceGround)
                            m = Make(new Vector3(sz, 0, 0), new Vector3(0, 0, sz), _pos[i], t, _seed[i], _mode[i], _tint[i], _param[i]);
                        else
                            m = Make(_right * sz, _up * sz, c, t, _seed[i], _mode[i], _tint[i], _param[i]);
                        break;
                }
                if (Covers(_mode[i], _tint[i]))
                {
                    if (_coverCount < Max) _cover[_coverCount++] = m;
                }
                else AddLight(m);
            }

            // Both materials get flash and the tint tables; the cover list renders first, and both
            // lists are emptied afterwards.
            Prepare(_coverMaterial, flash);
            Prepare(_material, flash);
            Render(_coverMaterial, _cover, _coverCount);
            Render(_material, _light, _lightCount);
            _lightCount = _coverCount = 0;
        }

        void Prepare(Material m, float flash)
        {
            m.SetFloat("_Flash", flash);
            m.SetVectorArray("_FxCore", _core);
            m.SetVectorArray("_FxEdge", _edge);
        }

        void Render(Material material, Matrix4x4[] list, int count)
        {
            if (count == 0) return;
            // The frame's bounds from Begin serve for culling; shadows are off.
            var rp = new RenderParams(material) { worldBounds = _bounds, shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false };
            for (int i = 0; i < count; i += Chunk)
            {
                int n = Mathf.Min(Chunk, count - i);
                Array.Copy(list, i, _chunk, 0, n);
                // Each slice of up to 1023 matrices becomes one instanced call, or one call per
                // matrix without instancing.
                if (_instancing) Graphics.RenderMeshInstanced(rp, _quad, 0, _chunk, n);
                else for (int k = 0; k < n; k++) Graphics.RenderMesh(rp, _quad, 0, _chunk[k]);
            }
        }

        static Mesh BuildQuad()
        {
            var m = new Mesh { name = "QuadEffet" };
            // Unit quad centered on the origin in the XY plane with z = 0, which the matrix
            // packing in Make depends on.
            m.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
            m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            // Bounds are wider than the quad itself.
            m.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
            return m;
        }
    }
}
