/*
 * Reads and writes the player profile as hand-built, indented JSON with French keys. Serialize
 * walks the Profile section by section and writes only non-default entries for hero XP, tree
 * ranks, key bindings and seen cards. Parse reads the same keys back, falls back to Profile
 * defaults, and clamps numbers into range before handing keys to KeyMap.Repair and ranks to
 * SkillTree.Repair. Save writes a temp file, moves the current file to the backup name, then
 * renames the temp file into place. Load tries the main file, then the backup, and renames
 * whichever fails to parse so a later Save cannot overwrite it.
 */
using System;
using System.IO;
using System.Text;
using MySwarm.Core;
using MySwarm.Sim;

namespace MySwarm.Meta
{
    /// <summary>
    /// Load sets Ok when the main file parsed and FromBackup when only the backup did. It sets Lost
    /// when at least one of the two existed but neither parsed, and New when neither existed. The
    /// three aliases share these values.
    /// </summary>
    public enum LoadStatus : byte { Ok, New, FromBackup, Lost,
        Missing = New,         // les noms de l'écran titre
        Restored = FromBackup,
        Broken = Lost }

    /// <summary>Sauvegarde du profil : un JSON lisible et indenté, écrit d'abord à côté puis
    /// renommé (jamais un fichier à mi-écriture).</summary>
    public static class SaveFile
    {
        /// <summary>
        /// Parse rejects any file whose version is below this, including a file with no version
        /// key, which reads as 0; a higher version is accepted.
        /// </summary>
        public const int Version = 1;
        public const string BackupSuffix = ".secours"; // l'état d'avant, toujours prêt
        public const string TempSuffix = ".tmp";       // l'écriture en cours
        /// <summary>
        /// Appended to the full name, so an unreadable backup is set aside as the main name plus
        /// ".secours.illisible" and cannot collide with the main file's set-aside copy.
        /// </summary>
        public const string BrokenSuffix = ".illisible"; // la sauvegarde gâtée, gardée au cas où

        /// <summary>
        /// The keys written here are the ones Parse looks up; a key renamed on one side only makes
        /// that value load as its default.
        /// </summary>
        public static string Serialize(Profile p)
        {
            var b = new StringBuilder(1024);
            b.Append("{\n \"version\": ").Append(Version);
            b.Append(",\n \"eclats_gagnes\": ").Append(p.ShardsEarned);
            b.Append(",\n \"heros\": ");
            Json.WriteString(b, HeroKits.Of(p.Hero).Id);
            b.Append(",\n \"heros_xp\": {");
            // Each entry after the first gets a leading comma, and an object that stayed empty
            // closes on the same line, e.g. "heros_xp": {} when no hero has XP.
            bool first = true;
            // The loop covers eight heroes, indexing both HeroXp and HeroKits.All; a hero with
            // zero XP is omitted, and Parse reads its absence back as 0.
            for (int i = 0; i < 8; i++)
            {
                if (p.HeroXp[i] <= 0) continue;
                b.Append(first ? "" : ",").Append("\n  ");
                Json.WriteString(b, HeroKits.All[i].Id);
                b.Append(": ").Append(p.HeroXp[i]);
                first = false;
            }
            b.Append(first ? "}" : "\n }");

            b.Append(",\n \"arbre\": {");
            first = true;
            // Only ranked nodes are written, keyed by node id rather than position, so Parse maps
            // them back through SkillTree.All by id.
            for (int i = 0; i < SkillTree.All.Length; i++)
            {
                if (p.Ranks[i] <= 0) continue;
                b.Append(first ? "" : ",").Append("\n  ");
                Json.WriteString(b, SkillTree.All[i].Id);
                b.Append(": ").Append(p.Ranks[i]);
                first = false;
            }
            b.Append(first ? "}" : "\n }");

            b.Append(",\n \"records\": {");
            b.Append("\n  \"runs\": ").Append(p.Runs);
            b.Append(",\n  \"meilleure_vague\": ").Append(p.BestWave);
            b.Append(",\n  \"meilleurs_elimines\": ").Append(p.BestKills);
            b.Append(",\n  \"elimines\": ").Append(p.TotalKills);
            b.Append(",\n  \"boss\": ").Append(p.BossKills);
            b.Append("\n }");

            Options o = p.Options;
            b.Append(",\n \"options\": {");
            b.Append("\n  \"synchro_verticale\": ").Append(o.VSync ? "true" : "false");
            b.Append(",\n  \"limite_images\": ").Append(o.FpsCap);
            b.Append(",\n  \"mode_ecran\": ").Append(o.ScreenMode);
            b.Append(",\n  \"largeur\": ").Append(o.Width);
            b.Append(",\n  \"hauteur\": ").Append(o.Height);
            b.Append(",\n  \"echelle_rendu\": ").Append(o.RenderScale);
            b.Append(",\n  \"volume\": ").Append(o.Volume);
            b.Append(",\n  \"effets\": ").Append(o.Effects);
            b.Append(",\n  \"musique\": ").Append(o.Music);
            b.Append(",\n  \"secousses\": ").Append(o.Shake ? "true" : "false");
            b.Append(",\n  \"flashs\": ").Append(o.Flashes ? "true" : "false");
            b.Append(",\n  \"nombres_degats\": ").Append(o.DamageNumbers ? "true" : "false");
            b.Append(",\n  \"palette\": ").Append(o.Palette);
            b.Append(",\n  \"qualite\": ").Append(o.Quality);
            b.Append(",\n  \"touches\": {");
            first = true;
            // Une touche nulle ou vide n'est pas écrite.
            for (int i = 0; i < o.Keys.Length; i++)
            {
                if (string.IsNullOrEmpty(o.Keys[i])) continue;
                b.Append(first ? "" : ",").Append("\n   ");
                // Options.KeyIds[i] names slot i of Keys, so the two arrays share one order, and
                // KeyIds must have at least as many entries as Keys.
                Json.WriteString(b, Options.KeyIds[i]);
                b.Append(": ");
                Json.WriteString(b, o.Keys[i]);
                first = false;
            }
            b.Append(first ? "}" : "\n  }");
            b.Append("\n }");

            b.Append(",\n \"cartes_vues\": [");
            first = true;
            // Ids are written in Cards.All order, not in the set's order. An id in Seen that
            // Cards.All does not hold is not written.
            for (int i = 0; i < Cards.All.Length; i++)
            {
                if (!p.Seen.Contains(Cards.All[i].Id)) continue;
                b.Append(first ? "\n  " : ",\n  ");
                Json.WriteString(b, Cards.All[i].Id);
                first = false;
            }
            b.Append(first ? "]" : "\n ]");

            // L'adresse du relais d'une partie privée, et le pseudo gardé d'une fois à l'autre.
            b.Append(",\n \"multijoueur\": {\n  \"pseudo\": ");
            // A null pseudo or relay is written as an empty string, and Parse reads it back as
            // empty, not null.
            Json.WriteString(b, p.Pseudo ?? "");
            b.Append(",\n  \"relais\": ");
            Json.WriteString(b, p.Relay ?? "");
            b.Append("\n }");

            // Les missions du jour. Les objectifs, eux, ne sont pas dans la sauvegarde : ils se
            // retirent du jour à la lecture.
            DailyMissions d = p.Daily;
            // Three progress values and three claimed flags are written, one per slot that
            // ReadMissions restores.
            b.Append(",\n \"missions\": {\n  \"jour\": ").Append(d.Day);
            b.Append(",\n  \"progres\": [");
            for (int i = 0; i < 3; i++) b.Append(i > 0 ? ", " : "").Append(d.Progress[i]);
            b.Append("],\n  \"recuperees\": [");
            for (int i = 0; i < 3; i++) b.Append(i > 0 ? ", " : "").Append(d.Claimed[i] ? "true" : "false");
            b.Append("]\n }");

            // Les notes de version déjà lues.
            b.Append(",\n \"notes_vues\": ");
            Json.WriteString(b, p.PatchSeen ?? "");
            b.Append("\n}\n");
            return b.ToString();
        }

        /// <summary>
        /// Rebuilds the day's objectives from the saved day number with Missions.ForDay, then
        /// restores progress and claimed flags against those objectives. A missing or negative day
        /// returns before p.Daily is touched.
        /// </summary>
        private static void ReadMissions(System.Collections.Generic.Dictionary<string, object> root, Profile p)
        {
            var m = Json.Object(root, "missions");
            DailyMissions d = p.Daily;
            int day = Json.Int(m, "jour", -1);
            if (day < 0) return; // une sauvegarde sans missions : rien à reprendre.
            d.Day = day;
            Missions.ForDay(day, d.List);

            object osRaw, cRaw;
            var os = m.TryGetValue("progres", out osRaw) ? osRaw as System.Collections.Generic.List<object> : null;
            var cs = m.TryGetValue("recuperees", out cRaw) ? cRaw as System.Collections.Generic.List<object> : null;
            for (int i = 0; i < 3; i++)
            {
                // JSON numbers arrive as double. Any other value or a missing entry counts as 0,
                // and the cast truncates, e.g. 7.9 becomes 7. The clamp then turns a saved 12
                // against a target of 10 into 10.
                double progress = os != null && i < os.Count && os[i] is double ? (double)os[i] : 0;
                // L'avancement sauvegardé doit tenir dans l'objectif du jour.
                d.Progress[i] = Clamp((int)progress, 0, d.List[i].Target);
                // A saved true survives only if the restored progress still completes the mission,
                // so a claimed flag on a mission below its target loads as false.
                d.Claimed[i] = cs != null && i < cs.Count && cs[i] is bool && (bool)cs[i] && d.IsDone(i);
            }
        }

        /// <summary>
        /// Throws FormatException only when the text is not a JSON object or its version is too
        /// old. Other sections fall back to the values a new Profile holds.
        /// </summary>
        public static Profile Parse(string json)
        {
            var root = Json.Parse(json) as System.Collections.Generic.Dictionary<string, object>;
            if (root == null) throw new FormatException("Sauvegarde : objet attendu");
            if (Json.Int(root, "version", 0) < Version) throw new FormatException("Sauvegarde : version absente");

            // A negative count from an edited file becomes 0.
            var p = new Profile { ShardsEarned = Math.Max(0, Json.Int(root, "eclats_gagnes", 0)) };
            string hero = Json.String(root, "heros", "");
            // An unknown hero id leaves p.Hero at the value a new Profile gives it.
            for (int i = 0; i < 8; i++) if (HeroKits.All[i].Id == hero) p.Hero = (HeroKind)i;
            var xps = Json.Object(root, "heros_xp");
            for (int i = 0; i < 8; i++)
                p.HeroXp[i] = Clamp(Json.Int(xps, HeroKits.All[i].Id, 0), 0, HeroLevels.MaxXp); // une valeur gâtée : revenue dans la règle
            var ranks = Json.Object(root, "arbre");
            // Ranks are taken as written, even negative or past a node's cap. SkillTree.Repair
            // clamps them at the end, after ShardsEarned has been read.
            for (int i = 0; i < SkillTree.All.Length; i++) p.Ranks[i] = Json.Int(ranks, SkillTree.All[i].Id, 0);

            var rec = Json.Object(root, "records");
            p.Runs = Math.Max(0, Json.Int(rec, "runs", 0));
            p.BestWave = Math.Max(0, Json.Int(rec, "meilleure_vague", 0));
            p.BestKills = Math.Max(0, Json.Int(rec, "meilleurs_elimines", 0));
            p.TotalKills = Math.Max(0, Json.Int(rec, "elimines", 0));
            p.BossKills = Math.Max(0, Json.Int(rec, "boss", 0));

            var optJson = Json.Object(root, "options");
            Options o = p.Options;
            o.VSync = Json.Bool(optJson, "synchro_verticale", o.VSync);
            // Each option falls back to the value the new Profile already holds, except width and
            // height, which fall back to 0.
            o.FpsCap = Math.Max(0, Json.Int(optJson, "limite_images", o.FpsCap));
            o.ScreenMode = Clamp(Json.Int(optJson, "mode_ecran", o.ScreenMode), 0, 2);
            o.Width = Math.Max(0, Json.Int(optJson, "largeur", 0));
            o.Height = Math.Max(0, Json.Int(optJson, "hauteur", 0));
            int scale = Json.Int(optJson, "echelle_rendu", o.RenderScale);
            // A saved scale outside Options.RenderScales, say 73, loads as 100.
            o.RenderScale = Array.IndexOf(Options.RenderScales, scale) >= 0 ? scale : 100; // hors des paliers : 100 %
            o.Volume = Clamp(Json.Int(optJson, "volume", o.Volume), 0, 10);
            o.Effects = Clamp(Json.Int(optJson, "effets", o.Effects), 0, 10);
            o.Music = Clamp(Json.Int(optJson, "musique", o.Music), 0, 10);
            o.Shake = Json.Bool(optJson, "secousses", o.Shake);
            o.Flashes = Json.Bool(optJson, "flashs", o.Flashes);
            o.DamageNumbers = Json.Bool(optJson, "nombres_degats", o.DamageNumbers);
            o.Palette = Clamp(Json.Int(optJson, "palette", o.Palette), 0, 1);
            o.Quality = Clamp(Json.Int(optJson, "qualite", o.Quality), 0, 1);
            var keys = Json.Object(optJson, "touches");
            // Une touche absente ou gâtée reste nulle ; la réparation s'en charge ensuite.
            for (int i = 0; i < o.Keys.Length; i++) o.Keys[i] = Json.String(keys, Options.KeyIds[i], null);
            KeyMap.Repair(o);

            var mp = Json.Object(root, "multijoueur");
            // Example: "  name  " becomes "name", then is cut to at most 16 characters.
            p.Pseudo = Trim(Json.String(mp, "pseudo", ""), 16);
            p.Relay = Trim(Json.String(mp, "relais", ""), 64);
            p.PatchSeen = Trim(Json.String(root, "notes_vues", ""), 16); // une date aaaa-MM-jj
            ReadMissions(root, p);

            object seenRaw;
            if (root.TryGetValue("cartes_vues", out seenRaw) && seenRaw is System.Collections.Generic.List<object> seen)
                foreach (var it in seen) if (it is string id && Cards.IndexOf(id) >= 0) p.Seen.Add(id);

            // Runs last, once ShardsEarned and Ranks are both in, so it can refund a tree that
            // costs more than the shards earned.
            SkillTree.Repair(p);
            return p;
        }

        private static int Clamp(int v, int min, int max) { return v < min ? min : (v > max ? max : v); }

        /// <summary>
        /// Null counts as empty, and whitespace at both ends is removed before the length cut.
        /// </summary>
        private static string Trim(string s, int max)
        {
            s = (s ?? "").Trim();
            return s.Length > max ? s.Substring(0, max) : s;
        }

        /// <summary>Charge le profil ; à défaut, repart de la sauvegarde d'avant ; à défaut, neuf.
        /// Les deux mauvais sont gardés sous un autre nom plutôt qu'écrasés.</summary>
        public static Profile Load(string path, out LoadStatus status)
        {
            // Both existence checks happen before any read, so the status can tell a missing file
            // (New) from one that failed to parse (Lost).
            bool had = File.Exists(path);
            bool hadBackup = File.Exists(path + BackupSuffix);
            if (had && TryRead(path, out Profile p)) { status = LoadStatus.Ok; return p; }
            // The unreadable main file is renamed away before the backup is tried. A later Save
            // then finds no main file, and does not move the broken one over the backup.
            if (had) SetAside(path);
            if (hadBackup && TryRead(path + BackupSuffix, out p)) { status = LoadStatus.FromBackup; return p; }
            if (hadBackup) SetAside(path + BackupSuffix);
            // Main unreadable and no backup gives Lost; neither file present gives New.
            status = had || hadBackup ? LoadStatus.Lost : LoadStatus.New;
            return new Profile();
        }

        private static bool TryRead(string path, out Profile p)
        {
            // Only these three exception types count as a failed read. Any other exception from
            // Parse or the file read reaches Load's caller.
            try { p = Parse(File.ReadAllText(path, Encoding.UTF8)); return true; }
            // FormatException, IOException et UnauthorizedAccessException : les lectures refusées.
            catch (Exception e) when (e is FormatException || e is IOException || e is UnauthorizedAccessException) { p = null; return false; }
        }

        /// <summary>
        /// Replaces any earlier set-aside copy with this file. If the delete or the move fails, the
        /// error is swallowed and the file keeps its own name.
        /// </summary>
        private static void SetAside(string path)
        {
            try
            {
                string broken = path + BrokenSuffix;
                if (File.Exists(broken)) File.Delete(broken);
                File.Move(path, broken);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }

        /// <summary>Écrit le profil : le fichier est d'abord composé tout entier, puis renommé
        /// à la place de l'ancien. L'interruption avant le renommage laisse la sauvegarde
        /// d'avant ; après, elle laisse le fichier tout neuf. Faux si tout a échoué.</summary>
        public static bool Save(string path, Profile p)
        {
            try
            {
                // GetDirectoryName gives an empty string for a bare file name, and then no
                // directory is created.
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                string tmp = path + TempSuffix, backup = path + BackupSuffix;
                // The whole text goes to the temp file first, UTF-8 without a byte-order mark.
                // WriteAllText overwrites a temp file left by an earlier attempt.
                File.WriteAllText(tmp, Serialize(p), new UTF8Encoding(false));
                // Le secours d'abord : le fichier du tour d'avant, lui-même complet.
                if (File.Exists(path)) { if (File.Exists(backup)) File.Delete(backup); File.Move(path, backup); }
                // Between the move to backup and this rename, the main name does not exist. A Load
                // in that window finds no main file and restores the backup, which holds the
                // previous complete save.
                File.Move(tmp, path);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return false; }
        }
    }
}
