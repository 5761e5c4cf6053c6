/*
 * Drives the title screen and the hero-select screen of the menu UI. The Build methods create the
 * title page's elements: backdrop art, two generated shade textures, the button column, a stat
 * footer, the daily-mission card and the patch-notes button. Each frame RefreshTitle then runs a
 * once-per-second mission clock, redraws mission rows only when their stamp changes, updates stats
 * and save notices, and calls AnimateHome. Every animation is computed from time since a stored
 * moment (page opened, hero changed, lock, claim), using Slide and Ease, with Approach for
 * smoothing across frames. ShowHome resets the clock and stamp so the next refresh redraws
 * everything.
 */
using System;
using System.Collections.Generic;
using MySwarm.App;
using MySwarm.Meta;
using MySwarm.Net;
using MySwarm.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace MySwarm.Presentation
{
    public sealed partial class Menus : MonoBehaviour
    {
        /// <summary>
        /// Recomputes every hero-screen element each frame from three clocks: bt since the hero
        /// changed, lt since the page opened, and locked since the lock.
        /// </summary>
        void AnimateHeroes(Page page, float now)
        {
            float dt = Time.unscaledDeltaTime;
            float bt = now - _heroChangeAt, lt = now - _heroOpenAt;
            // A _heroLockAt of zero or less gives locked = -1, and then every lock effect
            // (lockAbout, Flash, _heroFlash, _heroFade) reads 0.
            float locked = _heroLockAt > 0 ? now - _heroLockAt : -1f;
            // Ease clamps, so once bt reaches SumXpDelay the tint sits exactly on _heroTintTo.
            _heroTint = Color.Lerp(_heroTintFrom, _heroTintTo, Ease(bt / SumXpDelay));
            Color focus = _heroTint;
            _heroGlow.Tint = focus;
            _heroMotes.Tint = focus;
            // Driven by unscaled delta, so the motes keep moving whatever Time.timeScale is.
            _heroMotes.Tick(dt);
            _heroSlab.SetFill(focus);
            _heroStreak.SetFill(focus);
            Slide(_heroArtZone, lt, 0, 0.5f, -120, 0); // the portrait slides in from the left
            Slide(_heroHead, lt, 0.05f, 0.4f, 0, -30);
            Slide(_heroStreak, lt, 0.12f, 0.4f, -80, 0);
            float lockAbout = locked >= 0 ? Ease(locked / HeroLockSeconds) : 0f;
            // The front art lands from the right while the one it replaces fades off to the
            // left; the front one runs its fill sweep and flashes on a lock.
            {
                // _heroFront must be 0 or 1: it picks the incoming panel, and 1 - _heroFront picks
                // the outgoing one.
                ArtPanel front = _heroArt[_heroFront], back = _heroArt[1 - _heroFront];
                float lt01 = Ease(bt / 0.42f);
                front.style.opacity = lt01;
                // At bt = 0 the front art is invisible and 80 px to the right; by bt = 0.42 it is
                // opaque and in place.
                front.style.translate = new StyleTranslate(new Translate(80f * (1f - lt01), 0f));
                // Scale starts at 1.04 and settles to 1.0; a full lock adds 0.05 on top, for 1.05.
                float ls = 1.04f - 0.04f * lt01 + 0.05f * lockAbout;
                front.style.scale = new StyleScale(new Scale(new Vector2(ls, ls)));
                // Sweep progress starts 0.08 s after the change, and from 0.8 s on the sweep is
                // set to -1, the value used here when no sweep runs.
                front.Sweep = bt < 0.8f ? Mathf.Clamp01((bt - 0.08f) / SumXpFill) : -1f;
                front.SweepColor = Color.Lerp(focus, Color.white, SumXpFill);
                // The flash starts at SumXpFill at the moment of the lock and falls linearly to 0
                // over 0.4 s.
                front.Flash = locked >= 0 ? SumXpFill * (1f - Mathf.Clamp01(locked / 0.4f)) : 0f;
                float out01 = Mathf.Clamp01(bt / 0.28f);
                // The outgoing panel fades from _heroOutFrom rather than from 1, reaching 0 after
                // 0.28 s.
                back.style.opacity = _heroOutFrom * (1f - out01);
                back.style.translate = new StyleTranslate(new Translate(-60f * out01, 0f));
                back.Sweep = -1f;
                back.Flash = 0f;
                // The two full backgrounds cross-fade linearly over 0.5 s, on the same front index
                // as the art panels.
                float blend = Mathf.Clamp01(bt / 0.5f);
                _heroBack[_heroFront].style.opacity = blend;
                _heroBack[1 - _heroFront].style.opacity = _heroOutFrom * (1f - blend);
            }
            // Held back 0.05 s; a negative input clamps to 0 inside Ease, so the name stays hidden
            // until then.
            float namt = Ease((bt - 0.05f) / 0.3f);
            _heroName.style.opacity = namt;
            _heroName.style.translate = new StyleTranslate(new Translate(-60f * (1f - namt), 0f));
            // Starts at 1.2 and falls off quadratically to 1. For example namt = 0.5 gives 1 + 0.2
            // * 0.25 = 1.05; a lock adds up to 0.04.
            float ns = 1f + 0.2f * (1f - namt) * (1f - namt) + 0.04f * lockAbout;
            _heroName.style.scale = new StyleScale(new Scale(new Vector2(ns, ns)));
            Slide(_heroRole, bt, 0, 0.3f, -40, 0);
            Slide(_heroNameUnder, bt, 0.14f, 0.32f, -30, 0);
            Slide(_heroProgress, bt, 0.2f, 0.34f, -30, 0);
            // Each slide is staggered 0.04 s after the previous one.
            for (int i = 0; i < _heroSlides.Length; i++)
                Slide(_heroSlides[i], bt, 0.04f + 0.04f * i, 0.3f, 40, 0);
            for (int i = 0; i < _abilityRows.Length; i++)
                Slide(_abilityRows[i], bt, 0.18f + 0.06f * i, 0.34f, 70, 0);
            {
                // A frame-rate-independent share: at 60 fps, dt ≈ 0.0167 gives share ≈ 0.125, and
                // longer frames take a larger step.
                float share = 1f - Mathf.Exp(-8f * dt);
                for (int i = 0; i < _heroStatFills.Length; i++)
                {
                    // The stats count up to the new hero's values rather than jump.
                    if (bt > 0.12f) _heroStatShown[i] = Approach(_heroStatShown[i], _heroStatTarget[i], share);
                    // Width is written every frame, even during the first 0.12 s, so bars keep
                    // showing the previous hero's values until the count starts.
                    _heroStatFills[i].style.width = new StyleLength(Length.Percent(_heroStatShown[i] * 100f));
                }

                // The tree level restarts from empty and counts up once the hero line is in.
                if (bt < 0.05f) _heroLevelShown = 0f;
                else if (bt > 0.2f) _heroLevelShown = Approach(_heroLevelShown, _heroLevelTarget, share);
                _heroLevelFill.style.width = new StyleLength(Length.Percent(_heroLevelShown * 100f));
                // A faster rate than the stats, so card lift follows focus changes quickly.
                float card = 1f - Mathf.Exp(-14f * dt);
                for (int i = 0; i < HeroKits.Count; i++)
                {
                    bool picked = i == (int)_heroPicked;
                    // Focus lift applies only to an unpicked card, and only while the page is
                    // shown.
                    bool focusing = !picked && page.Shown && page.Focus == i;
                    // Lift targets are 1 for the picked card, 0.45 for the focused one and 0
                    // otherwise; the lift drives the card's raise, tint and line together.
                    _heroCardLift[i] = Approach(_heroCardLift[i], picked ? 1f : focusing ? 0.45f : 0f, card);
                    float l = _heroCardLift[i];
                    // Cards enter 0.04 s apart, starting 0.12 s after opening. Each rises from 130
                    // px below, and a fully lifted card sits 16 px above its slot.
                    float alpha = Ease((lt - 0.12f - 0.04f * i) / 0.42f);
                    var root = _heroItems[i].Root;
                    root.style.opacity = alpha;
                    root.style.translate = new StyleTranslate(new Translate(0f, 130f * (1f - alpha) - 16f * l));
                    _heroCards[i].Tint = Color.Lerp(CardRest, Color.white, l);
                    _heroCards[i].SetLine(
                        picked ? focus : focusing ? new Color(1f, 1f, 1f, 0.85f) : new Color(1f, 1f, 1f, 0.18f),
                        picked ? 3f : 2f);
                    _heroCardStrips[i].SetFill(picked ? focus : StripRest);
                    root.EnableInClassList("hs-card--picked", picked);
                }

                Slide(_heroButtons, lt, 0.3f, 0.4f, 0, 60);
                // This assumes page.Focus is a valid index into page.Items whenever the page is
                // shown.
                bool playFocus = page.Shown && page.Items[page.Focus] == _heroPlay;
                ((Plate)_heroPlay.Root).SetFill(playFocus ? Color.Lerp(focus, Color.white, SumXpDelay) : focus);
            }
            // A pulse between 0 and 1 that drives the play glow. A lock adds up to 0.4 alpha on
            // top of it.
            float pulse = 0.5f + 0.5f * Mathf.Sin(now * 3.6f);
            _heroPlayGlow.SetFill(new Color(focus.r, focus.g, focus.b, 0.16f + 0.24f * pulse + 0.4f * lockAbout));
            // The screen flash peaks at 0.55 when the lock happens and is gone by 0.28 s. The
            // fade-out starts at 0.30 s and is full at 0.60 s.
            _heroFlash.style.opacity = locked >= 0 ? 0.55f * (1f - Mathf.Clamp01(locked / 0.28f)) : 0f;
            _heroFade.style.opacity = locked >= 0 ? Mathf.Clamp01((locked - 0.30f) / 0.30f) : 0f;
        }

        /// <summary>
        /// Opacity and offset both follow one eased k. Before the delay the element is hidden at
        /// (dx, dy); after delay + duration it is opaque at rest. Example: dx = -120, duration 0.5,
        /// t = 0.25 gives k = 0.875 and x = -15.
        /// </summary>
        static void Slide(VisualElement e, float t, float delay, float duration, float dx, float dy)
        {
            float k = Ease((t - delay) / duration);
            e.style.opacity = k;
            e.style.translate = new StyleTranslate(new Translate(dx * (1f - k), dy * (1f - k)));
        }

        /// <summary>
        /// A cubic ease-out clamped to [0, 1]: fast at first, slow at the end; for example t = 0.5
        /// gives 0.875.
        /// </summary>
        static float Ease(float t)
        {
            t = Mathf.Clamp01(t);
            float u = 1 - t;
            return 1 - u * u * u;
        }

        /// <summary>
        /// One exponential step per call. It snaps to the target once within 0.002, so the value
        /// ends exactly on the target instead of creeping toward it forever.
        /// </summary>
        static float Approach(float from, float to, float share)
        {
            float next = Mathf.Lerp(from, to, share);
            return Mathf.Abs(next - to) < 0.002f ? to : next;
        }

        static Color Alpha(Color c, float a) => new Color(c.r, c.g, c.b, a);
        /// <summary>
        /// Scales red and green to 42% and blue to 52%, fully opaque.
        /// </summary>
        static Color Deep(Color c) => new Color(c.r * 0.42f, c.g * 0.42f, c.b * 0.52f, 1f);

        /// <summary>The stage behind the title: a full-bleed picture, hidden until there is
        /// art to show.</summary>
        void BuildHomeBackdrop()
        {
            // Starts hidden; RefreshHomeArt removes the hidden class only when there is a texture
            // to show.
            _homeArt = new ArtPanel();
            _homeArt.AddToClassList("fill");
            _homeArt.AddToClassList("hidden");
            _container.Add(_homeArt);
        }

        void BuildTitle()
        {
            var p = NewPage(View.Title, "menu--title");
            var root = p.Root;
            // The shade behind the left column, darkest at the left edge and gone at its far
            // side, and a second one rising from the bottom, both in generated textures.
            // Hidden so a stray reimport or project save cannot leave it on disk.
            _shade = new Texture2D(64, 1, TextureFormat.RGBA32, false) {wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave};
            _homeShadeLow = new Texture2D(1, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            // Both 64-texel ramps use fade²(3 - 2·fade), a smoothstep: alpha is 0.82 (or 0.90 for
            // the bottom one) at index 0 and reaches 0 at index 63.
            for (int i = 0; i < 64; i++)
            {
                float fade = 1 - i / 63f;
                Color c = new Color(0.016f, 0.027f, 0.063f, 0.82f * fade * fade * (3 - 2 * fade));
                _shade.SetPixel(i, 0, c);
                _homeShadeLow.SetPixel(0, i, new Color(c.r, c.g, c.b, 0.90f * fade * fade * (3 - 2 * fade)));
            }
            // Without Apply the SetPixel writes would never reach the GPU, and the shades would
            // draw blank.
            _shade.Apply();
            _homeShadeLow.Apply();
            _homeShade = Box(root, "home-shade");
            _homeShade.style.backgroundImage = new StyleBackground(_shade);
            _homeShadeBottom = Box(root, "home-shade-bottom");
            _homeShadeBottom.style.backgroundImage = new StyleBackground(_homeShadeLow);

            _homeLeft = Box(root, "home-left");
            Text(_homeLeft, "menu-logo display", "MYSWARM");
            Panel(_homeLeft, "logo-streak");
            var col = Box(_homeLeft, "menu-col menu-col--title");
            // The order of these calls sets the items' indices in p.Items, which the stagger loop
            // below relies on.
            AddButton(p, col, "Jouer", OpenHeroes);
            AddButton(p, col, "Multijoueur", () => Open(View.Multi));
            AddButton(p, col, "Arbre de compétences", () => Open(View.Tree));
            AddButton(p, col, "Bibliothèque", () => Open(View.Library));
            AddButton(p, col, "Options", () => Open(View.Options));
            AddButton(p, col, "Quitter", () => _loop.Quit());
            // The list steps left going down the page.
            for (int i = 0; i < HomeButtons; i++)
                p.Items[i].Root.style.marginLeft = (StyleLength)((5 - i) * TitleStagger);
            _titleNotice = Text(_homeLeft, "menu-notice hidden", "");
            _homeFoot = Box(root, "menu-foot");
            _titleShards = Stat(_homeFoot, "ÉCLATS", "menu-stat--gold");
            _titleBest = Stat(_homeFoot, "VAGUE MAX", "");
            _titleRuns = Stat(_homeFoot, "RUNS", "");
            // Mission rows join p.Items after the title buttons, and the patch button comes after
            // them.
            BuildMissionCard(p, root);
            _homePatch = Box(root, "home-patch");
            _patchItem = AddButton(p, _homePatch, "Notes de patch", OpenPatchNotes, out _, "patch-button");
            Text(Panel(_patchItem.Root, "key-tag patch-version"), "key-tag-text bold-i", PatchNotes.Latest.Version);
            _patchNew = Panel(_homePatch, "patch-new");
            Text(_patchNew, "patch-new-text bold-i", "NOUVEAU");
            _missionFloat = Text(root, "mission-float display", "");

            // Re-runs the layout whenever the page is resized; LayoutHome drops changes that are
            // too small to matter.
            root.RegisterCallback<GeometryChangedEvent>(e => LayoutHome(e.newRect.width));
        }

        void BuildMissionCard(Page page, VisualElement root)
        {
            _missionCard = Panel(root, "missions");
            var head = Box(_missionCard, "missions-head");
            Text(head, "missions-title bold-i", "MISSIONS DU JOUR");
            Box(head, "missions-space");
            _missionTimer = Text(head, "missions-timer semi-i", "");
            Panel(_missionCard, "missions-streak");
            // One row per mission slot. Each row is an Item that starts Off until FillMission
            // finds it claimable.
            _missionRows = new MissionRow[Missions.Count];
            for (int i = 0; i < Missions.Count; i++)
            {
                var m = new MissionRow();
                m.Root = Panel(_missionCard, "mission");
                m.Icon = Panel(m.Root, "mission-icon");
                m.Glyph = new GlyphElement(GlyphKind.Flag);
                m.Glyph.AddToClassList("mission-glyph");
                m.Icon.Add(m.Glyph);
                m.Face = new ArtPanel();
                m.Face.AddToClassList("mission-face");
                m.Face.Slant = 8f;
                m.Face.SetShade(Color.clear, 0f, new Color(0.016f, 0.024f, 0.060f, 0.55f), 0.7f);
                m.Icon.Add(m.Face);
                var body = Box(m.Root, "mission-body");
                m.Text = Text(body, "mission-text bold-i", "");
                var bar = Box(body, "mission-bar-row");
                m.Bar = new Meter();
                m.Bar.AddToClassList("mission-bar");
                bar.Add(m.Bar);
                m.Count = Text(bar, "mission-count bold-i", "");
                var foot = Box(body, "mission-foot");
                m.Scope = Text(foot, "mission-scope semi-i", "");
                Box(foot, "missions-space");
                m.Reward = Panel(foot, "mission-reward");
                m.RewardText = Text(m.Reward, "mission-reward-text bold-i", "");
                Panel(m.Reward, "mission-shard");
                // Copying i gives each closure its own slot instead of the final loop value.
                int slot = i;
                m.Item = new Item { Root = m.Root, Quiet = true, Off = true, Activate = () => ClaimMission(slot) };
                page.Items.Add(m.Item);
                _missionRows[i] = m;
            }
        }

        void LayoutHome(float width)
        {
            // Skips NaN widths from before the first layout, widths under 100 px, and changes
            // under half a pixel from the last applied width.
            if (float.IsNaN(width) || width < 100f || Mathf.Abs(width - _homeWidth) < 0.5f) return;
            _homeWidth = width;
            // Past the composed width the page is centred; under it the column keeps the
            // small inset it had at the first design size.
            bool compact = width < HomeCompactBelow;
            // Drift is half the width beyond HomeSpanMax. For example, 200 px over gives drift 100
            // and a left inset of 220 in the wide layout.
            float drift = Mathf.Max(0f, (width - HomeSpanMax) * 0.5f);
            float left = drift + (compact ? 64f : 120f), right = drift + (compact ? 40f : 64f);
            _homeLeft.style.left = left;
            _homeFoot.style.left = left;
            // The left shade always reaches 820 px past the column's inset.
            _homeShade.style.width = left + 820f;
            _missionCard.style.right = right;
            _missionCard.style.width = compact ? 452f : 500f;
            _homePatch.style.right = right;
        }

        void RefreshHomeArt()
        {
            Texture2D tex = null;
            Vector2 focus = ArtFocus;
            // Art is used only in the menu phase with assets loaded; otherwise tex stays null, the
            // art is hidden and the world is shown.
            if (_assets != null && _loop.Phase == GamePhase.Menu)
            {
                // The screen counts as wide only when its aspect ratio reaches WideArtFrom and
                // wide art exists. Max(1, ...) keeps the division safe when the height is zero.
                bool wide = Screen.width / (float)Mathf.Max(1, Screen.height) >= WideArtFrom
                            && _assets.MenuArtWide != null;
                // When there is no regular art this falls back to the wide art, which may itself
                // be null.
                tex = wide || _assets.MenuArt == null ? _assets.MenuArtWide : _assets.MenuArt;
                if (wide) focus = WideArtFocus;
            }
            bool show = tex != null;
            // The world stays hidden for as long as the art covers it.
            _loop.WorldHidden = show;
            _homeArt.EnableInClassList("hidden", !show);
            if (!show) return;
            _homeArt.Show(tex, focus, 1f, 0.5f);
            // A slow, barely-there swell.
            float breath = 1f + ArtBreath * (0.5f - 0.5f * Mathf.Cos(Time.unscaledTime * 0.17453294f));
            _homeArt.style.scale = new StyleScale(new Scale(new Vector2(breath, breath)));
        }

        void ShowHome(bool back)
        {
            // On a return, the old open time is kept, so elapsed time is already large and the
            // entrance slides are not replayed.
            if (!back) _homeOpenAt = Time.unscaledTime;
            // Zeroing the clock forces the timer block to run on the next refresh, and
            // int.MinValue forces the mission rows to be redrawn.
            _homeClockAt = 0; _missionStamp = int.MinValue;
        }

        void RefreshTitle(Page page)
        {
            var prof = _loop.Profile;
            float now = Time.unscaledTime;
            // Runs at most once a second: rolls today's missions, saves only when Roll reports a
            // change, and updates the countdown.
            if (now >= _homeClockAt)
            {
                _homeClockAt = now + 1f;
                DateTime today = DateTime.Now;
                if (Missions.Roll(prof, Missions.DayOf(today))) _loop.Save();
                SetText(_missionTimer, "Nouvelles dans " + Wait(Missions.UntilNext(today)));
            }

            RefreshMissions(page, prof.Daily, now);
            // The shard counter pops only on an increase; a negative _shardsShown skips the first
            // reading.
            if (prof.Shards > _shardsShown && _shardsShown >= 0) _shardsPopAt = now;
            _shardsShown = prof.Shards;
            SetText(_titleShards, prof.Shards.ToString());
            SetText(_titleBest, prof.BestWave > 0 ? prof.BestWave.ToString() : "0");
            SetText(_titleRuns, prof.Runs.ToString());
            // A failed, repaired or unreadable save is told on the title.
            string notice = _loop.SaveFailed
                ? "Enregistrement impossible : la progression de cette session sera perdue."
                : _loop.SaveStatus == LoadStatus.Restored
                    ? "Sauvegarde abîmée : la copie de secours a été reprise."
                    : _loop.SaveStatus == LoadStatus.Broken
                        ? "Sauvegarde illisible : nouveau profil. L'ancien fichier est gardé à côté."
                        : "";
            SetText(_titleNotice, notice);
            _titleNotice.EnableInClassList("hidden", notice.Length == 0);
            // The NOUVEAU badge hides once the profile's PatchSeen equals the latest version.
            _patchNew.EnableInClassList("hidden", prof.PatchSeen == PatchNotes.Latest.Version);
            AnimateHome(page, now);
        }

        static string Wait(TimeSpan left)
        {
            // Rounds up to whole minutes, with a minimum of 1. For example, 0.3 min gives "1 min",
            // 59.2 gives "1 h 00" and 125 gives "2 h 05".
            int minutes = Mathf.Max(1, (int)Math.Ceiling(left.TotalMinutes));
            if (minutes < 60) return minutes + " min";
            return minutes / 60 + " h " + (minutes % 60).ToString("00");
        }

        void RefreshMissions(Page page, DailyMissions d, float now)
        {
            int stamp = d.Day;
            // Folds the day, each slot's progress and its claimed flag into one int. Progress * 2
            // + claimed makes a claim alone change the stamp, so rows are only refilled when one
            // of these changes.
            for (int i = 0; i < Missions.Count; i++) stamp = stamp * 131 + d.Progress[i] * 2 + (d.Claimed[i] ? 1 : 0);
            if (stamp != _missionStamp)
            {
                _missionStamp = stamp;
                for (int i = 0; i < Missions.Count; i++) FillMission(i, d);
            }

            // The claimable cards pulse their reward and the focused one is lit.
            float pulse = 0.5f + 0.5f * Mathf.Sin(now * 4f);
            for (int i = 0; i < Missions.Count; i++)
            {
                var r = _missionRows[i];
                // Only done-but-unclaimed rows (state 1) are tinted here; FillMission clears the
                // tint on every other row.
                if (r.State != 1) continue;
                bool f = page.Shown && page.Items[page.Focus] == r.Item;
                r.Root.SetTint(Color.Lerp(Gold, Color.white, f ? 0.75f : SumXpDelay * pulse));
                r.Reward.SetFill(Color.Lerp(Gold, Color.white, f ? 0.45f : 0.2f * pulse));
            }
        }

        void FillMission(int i, DailyMissions d)
        {
            var r = _missionRows[i];
            var m = d.List[i];
            // State is 0 for in progress, 1 for done but unclaimed, and 2 for claimed.
            int state = d.Claimed[i] ? 2 : d.IsDone(i) ? 1 : 0;
            var tier = TierColors[(int)m.Tier];
            // Hero missions colour the hero's name and show the hero's face in place of the glyph.
            bool hero = m.Kind == MissionKind.Hero;
            string story = Missions.Text(m);
            if (hero)
            {
                // The text after " avec " (6 characters) is wrapped in the hero's colour; if that
                // text is absent, the story stays plain.
                int split = story.IndexOf(" avec ", StringComparison.Ordinal);
                if (split >= 0) story = story.Substring(0, split + 6)
                    + "<color=#" + ColorUtility.ToHtmlStringRGB(HeroColors[(int)m.Hero]) + ">" + story.Substring(split + 6) + "</color>";
            }
            SetText(r.Text, story);
            r.Glyph.Kind = state == 2 ? GlyphKind.Check : GlyphOf(m.Kind);
            r.Glyph.Tint = state == 2 ? Gold : tier;
            // A face appears only on an unclaimed hero mission; claimed rows show the check glyph
            // instead.
            var face = hero && state != 2 ? HeroArtOf((byte)m.Hero) : null;
            r.Face.EnableInClassList("hidden", face == null);
            r.Glyph.EnableInClassList("hidden", face != null);
            if (face != null) r.Face.Show(face, HeroFaces[(int)(byte)m.Hero], 2.7f, 0.42f);
            r.Icon.SetTint(state == 2 ? Gold : hero ? HeroColors[(int)(byte)m.Hero] : tier);
            for (int t = 0; t < TierClasses.Length; t++)
                r.Root.EnableInClassList(TierClasses[t], t == (int)m.Tier);
            // A target of zero or less shows a full bar.
            r.Bar.Snap(m.Target > 0 ? Mathf.Clamp01(d.Progress[i] / (float)m.Target) : 1f);
            SetText(r.Count, StatText.Big(d.Progress[i]) + " / " + StatText.Big(m.Target));
            SetText(r.Scope, state == 2 ? "RÉCUPÉRÉE" : state == 1 ? "ACCOMPLIE" : Missions.Scope(m));
            SetText(r.RewardText, (state == 1 ? "RÉCUPÉRER  +" : "+") + m.Reward);
            r.Root.EnableInClassList("mission--ready", state == 1);
            r.Root.EnableInClassList("mission--claimed", state == 2);
            if (state != 1) { r.Root.ClearTint(); r.Reward.ClearTint(); }
            // Turning the item Off when a row is not claimable keeps in-progress and claimed rows
            // from being activated.
            r.Item.Off = state != 1;
            r.State = state;
        }

        static GlyphKind GlyphOf(MissionKind kind)
        {
            switch (kind)
            {
                case MissionKind.SurviveWave: return GlyphKind.Crown;
                case MissionKind.ReachTier2: return GlyphKind.Elite;
                case MissionKind.LootKeywords: return GlyphKind.Swords;
                case MissionKind.Opals: return GlyphKind.LevelUp;
                case MissionKind.Kills: return GlyphKind.Blade;
                case MissionKind.DailyRun: return GlyphKind.Hourglass;
                // Any other kind shows the flag glyph.
                default: return GlyphKind.Flag;
            }
        }

        void ClaimMission(int slot)
        {
            var prof = _loop.Profile;
            // When Missions.Claim refuses, nothing is saved and no effects play.
            if (!Missions.Claim(prof, slot)) return;
            _loop.Save();
            var r = _missionRows[slot];
            if (_sounds != null) _sounds.Play(Sfx.CardChosen, volume: 1f);
            if (_sparks != null) _sparks.Burst(r.Root.worldBound, Gold, slant: 0f, cut: r.Root.Cut);
            // The amount the reward pays out flies up and away from where it was.
            var at = r.Reward.worldBound;
            // The floating reward starts 10 px above the top-left corner of the reward badge.
            _missionFloatFrom = new Vector2(at.xMin, at.yMin - 10f);
            _missionFloatAt = Time.unscaledTime;
            SetText(_missionFloat, "+" + prof.Daily.List[slot].Reward);
            var page = _pages[(int)View.Title];
            // The claimed row is now Off, so focus is hidden and moved back to the first item.
            HideFocus(page); page.Focus = 0; // the row leaves the page
        }

        void OpenPatchNotes() => _sub = View.Patch;

        void AnimateHome(Page page, float now)
        {
            float lt = now - _homeOpenAt;
            Slide(_homeLeft, lt, 0, 0.45f, -90, 0);
            Slide(_homeFoot, lt, 0.2f, 0.4f, 0, 40);
            Slide(_missionCard, lt, 0.12f, 0.45f, 90, 0);
            Slide(_homePatch, lt, 0.3f, 0.4f, 0, 50);
            for (int i = 0; i < _missionRows.Length; i++)
                Slide(_missionRows[i].Root, lt, 0.2f + 0.07f * i, 0.35f, 60, 0);

            // At the moment shards increase the counter scales to 1.35, then eases back to 1 over
            // 0.45 s.
            float pop = 1f - Ease((now - _shardsPopAt) / 0.45f);
            float s = 1f + 0.35f * pop;
            _titleShards.style.scale = new StyleScale(new Scale(new Vector2(s, s)));

            // The float lasts 1.1 s. It rises 70 px eased, stays opaque for the first 60%, then
            // fades linearly to 0.
            float f = (now - _missionFloatAt) / 1.1f;
            bool floating = f >= 0f && f < 1f;
            _missionFloat.EnableInClassList("hidden", !floating);
            if (!floating) return;
            _missionFloat.style.left = _missionFloatFrom.x;
            _missionFloat.style.top = _missionFloatFrom.y - 70f * Ease(f);
            _missionFloat.style.opacity = f < 0.6f ? 1f : 1f - (f - 0.6f) / 0.4f;
        }

        /// <summary>
        /// Yields the fixed strings the home page shows plus every mission text; the clock line
        /// holds every digit and unit any countdown can print.
        /// </summary>
        static IEnumerable<string> HomeTexts()
        {
            yield return "MISSIONS DU JOUR";
            yield return "Nouvelles dans 0123456789 h min"; // the widest the clock reads
            yield return "ACCOMPLIE";
            yield return "RÉCUPÉRÉE";
            yield return "RÉCUPÉRER +";
            yield return "Notes de patch";
            yield return "NOUVEAU";
            foreach (string text in Missions.AllTexts()) yield return text;
        }
    }
}
