/*
 * Turns Input System actions into per-frame state for gameplay and menus. Each button action ORs
 * its private bit into a pending mask from its performed callback. Sample, called once per frame,
 * drains that mask into the public fields, reads the movement composite and the held keys,
 * collects typed text and projects the cursor onto the aim plane. ApplyKeys rebinds movement and
 * game keys from saved options. Key capture hooks InputSystem.onEvent and stores the first new
 * press, which the next Sample hands to the callback, so the callback runs in the sampling flow
 * and not inside the event hook.
 */
using MySwarm.Core;
using MySwarm.Meta;
using MySwarm.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.LowLevel;

namespace MySwarm.App
{
    /// Reads input through the Input System package.
    public sealed class InputReader : System.IDisposable
    {
        /// <summary>
        /// Clamped in Sample, so an input of (1,1) is scaled down to length 1 and never reaches
        /// about 1.41.
        /// </summary>
        public Vec2 Move;          // movement axes, clamped to length 1
        /// <summary>
        /// Keeps its previous value on any frame where there is no mouse or camera, or where the
        /// view ray does not point down.
        /// </summary>
        public Vec2 AimPoint;      // mouse projected onto the ground plane, world metres
        /// <summary>
        /// Rebuilt from zero on every Sample, so each bit holds for exactly one sample.
        /// </summary>
        public Buttons Pressed;    // bits pressed since the last sample
        public bool ConfirmPressed;
        public bool ToggleHitboxesPressed;
        public bool PausePressed;
        public bool RerollPressed;
        public bool MapHeld;
        public bool StatsTogglePressed;
        /// <summary>
        /// If several pick keys latch in one frame, Sample keeps the lowest number.
        /// </summary>
        public int PickPressed;    // 1-4 this frame, 0 = none
        public bool ClickPressed;  // a left click this frame (menus)
        public bool CancelPressed; // a right click this frame (cancels picks and rebinds)
        /// <summary>
        /// Left and right (or up and down) pressed in the same frame cancel to 0.
        /// </summary>
        public int NavX, NavY;     // menu arrows navigation, one step per keypress
        public Vector2 MousePixel; // raw cursor position in screen pixels
        /// <summary>
        /// Read from the action's live pressed state, not the latch mask; the revive action is
        /// registered with bit 0, so it never latches.
        /// </summary>
        public bool ReviveHeld;    // revive key held
        public bool ErasePressed;  // backspace, for the pseudo field and capture boxes
        public bool PastePressed;  // ctrl+V, for pasting the room code
        /// <summary>
        /// At most 64 characters per frame, the cap applied in OnText.
        /// </summary>
        public string Typed = "";  // printable text typed this frame

        /// <summary>
        /// Private bits in _pending; Sample maps them to the Buttons flags and the bool fields.
        /// </summary>
        const int BitDash = 1 << 0;
        const int BitSpellA = 1 << 1;
        const int BitSpellE = 1 << 2;
        const int BitSpellR = 1 << 3;
        const int BitConfirm = 1 << 4;
        const int BitHitboxes = 1 << 5;
        const int BitClick = 1 << 6;
        /// <summary>
        /// Shifted by 0 to 3, the pick bits fill bits 7 to 10, which is why BitPause starts at 11;
        /// a MaxPick above 4 would overlap BitPause.
        /// </summary>
        const int BitPick1 = 1 << 7; // PICK..PICK+MaxPick-1
        public const int MaxPick = 4;
        const int BitPause = 1 << 11;
        const int BitReroll = 1 << 12;
        const int BitUp = 1 << 13;
        const int BitDown = 1 << 14;
        const int BitLeft = 1 << 15;
        const int BitRight = 1 << 16;
        const int BitErase = 1 << 17;
        const int BitCancel = 1 << 18;
        const int BitStats = 1 << 19;

        readonly InputAction _move;
        /// <summary>
        /// Indexed by (byte)KeyAction; the constructor fills only the Dash to Revive slots, because
        /// the directions live in the _move composite.
        /// </summary>
        readonly InputAction[] _gameKeys = new InputAction[9];
        readonly InputAction _tab;
        /// <summary>
        /// Every action made by Button, kept so Dispose can release them all.
        /// </summary>
        readonly System.Collections.Generic.List<InputAction> _buttons = new System.Collections.Generic.List<InputAction>();
        /// <summary>
        /// Set from performed callbacks; cleared by Sample and by Flush.
        /// </summary>
        int _pending;
        private Keyboard _textKeyboard;
        readonly System.Text.StringBuilder _typed = new System.Text.StringBuilder();

        /// <summary>
        /// Creates, binds, enables and registers one button; a bit of 0 gives an action that is
        /// only ever read as held.
        /// </summary>
        InputAction Button(string name, int bit, params string[] bindings)
        {
            var a = new InputAction(name, InputActionType.Button);
            for (var i = 0; i < bindings.Length; i++) a.AddBinding(bindings[i]);
            // OR-ing means several presses between two samples collapse into a single latched
            // press.
            a.performed += _ => _pending |= bit;
            a.Enable();
            _buttons.Add(a);
            return a;
        }

        public InputReader()
        {
            _move = new InputAction("Déplacement", InputActionType.Value);
            // The composite is binding 0 and its parts Up, Down, Left, Right are bindings 1 to 4,
            // the indices ApplyKeys overrides.
            _move.AddCompositeBinding("2DVector")
                .With("Up", KeyMap.Defaults[(byte)KeyAction.Up])
                .With("Down", KeyMap.Defaults[(byte)KeyAction.Down])
                .With("Left", KeyMap.Defaults[(byte)KeyAction.Left])
                .With("Right", KeyMap.Defaults[(byte)KeyAction.Right]);
            _gameKeys[(byte)KeyAction.Dash] = Button("Dash", BitDash, KeyMap.Defaults[(byte)KeyAction.Dash]);
            _gameKeys[(byte)KeyAction.SpellA] = Button("Sort A", BitSpellA, KeyMap.Defaults[(byte)KeyAction.SpellA]);
            _gameKeys[(byte)KeyAction.SpellE] = Button("Sort E", BitSpellE, KeyMap.Defaults[(byte)KeyAction.SpellE]);
            _gameKeys[(byte)KeyAction.SpellR] = Button("Sort R", BitSpellR, KeyMap.Defaults[(byte)KeyAction.SpellR]);
            // Bit 0: revive is read only as held, through IsPressed in Sample.
            _gameKeys[(byte)KeyAction.Revive] = Button("Relever", 0, KeyMap.Defaults[(byte)KeyAction.Revive]);
            Button("Effacer", BitErase, "<Keyboard>/backspace");
            Button("Valider", BitConfirm, "<Keyboard>/enter", "<Keyboard>/numpadEnter");
            Button("Hitbox", BitHitboxes, "<Keyboard>/f3");
            Button("Clic", BitClick, "<Mouse>/leftButton");
            Button("Annuler", BitCancel, "<Mouse>/rightButton");
            Button("Pause", BitPause, "<Keyboard>/escape");
            // Kept so Sample can also read whether tab is held: one key drives both RerollPressed
            // (a tap) and MapHeld (a hold).
            _tab = Button("Relance", BitReroll, "<Keyboard>/tab");
            Button("Stats", BitStats, KeyMap.StatsKey);
            Button("Menu haut", BitUp, "<Keyboard>/upArrow");
            Button("Menu bas", BitDown, "<Keyboard>/downArrow");
            Button("Menu gauche", BitLeft, "<Keyboard>/leftArrow");
            Button("Menu droite", BitRight, "<Keyboard>/rightArrow");
            // Each pick accepts both the top-row digit and the matching numpad key.
            for (var i = 0; i < MaxPick; i++)
                Button("Carte " + (i + 1), BitPick1 << i,
                    "<Keyboard>/" + (i + 1), "<Keyboard>/numpad" + (i + 1));
            _move.Enable();
        }

        /// Game keys come from the saved map; the rest stay fixed for now.
        public void ApplyKeys(Options options)
        {
            // i + 1 skips the composite entry; this relies on KeyAction's first four values being
            // the directions in the order the parts were added above.
            for (var i = 0; i < 4; i++) _move.ApplyBindingOverride(i + 1, KeyMap.PathOf(options, (KeyAction)i));
            // Override index 0, since each game key action was built with exactly one binding.
            for (var a = KeyAction.Dash; a <= KeyAction.Revive; a++)
                _gameKeys[(byte)a].ApplyBindingOverride(0, KeyMap.PathOf(options, a));
        }

        /// Drop anything pressed since the last step (used while waiting on a key rebind).
        public void Flush() => _pending = 0;

        // ---- Key capture (controls menu) ----
        System.Action<string> _rebind;
        /// <summary>
        /// Cached so the same delegate instance is both added to and removed from onEvent.
        /// </summary>
        System.Action<InputEventPtr, InputDevice> _rebindListener;
        /// <summary>
        /// Written by the event hook and consumed, then cleared, by PollRebind.
        /// </summary>
        string _rebindPath;

        public bool Rebinding => _rebind != null;

        /// Captures the next physical control pressed and reports its path to `done`
        /// (null when escape cancels).
        public void BeginRebind(System.Action<string> done)
        {
            // Ends any earlier capture first, so a second BeginRebind neither adds the listener
            // twice nor leaves the old callback pending.
            CancelRebind();
            _rebind = done;
            _rebindPath = null;
            _rebindListener ??= OnRebindEvent;
            InputSystem.onEvent += _rebindListener;
        }

        public void CancelRebind()
        {
            // No capture active: nothing to unhook.
            if (_rebind == null) return;
            _rebind = null;
            InputSystem.onEvent -= _rebindListener;
        }

        void OnRebindEvent(InputEventPtr e, InputDevice device)
        {
            // Keeps only the first captured press until PollRebind has consumed it.
            if (_rebindPath != null) return;
            // Only state events carry button values; other event types are ignored.
            if (!e.IsA<StateEvent>() && !e.IsA<DeltaStateEvent>()) return;
            switch (device)
            {
                case Keyboard kb:
                    // Keys are scanned in order, and the first one newly pressed in this event is
                    // the one captured.
                    for (var i = 0; i < kb.allKeys.Count; i++)
                        // Newly pressed this event (the event still carries the pre-press state).
                        if (NewPress(kb.allKeys[i], e))
                        {
                            _rebindPath = "<Keyboard>/" + kb.allKeys[i].name;
                            return;
                        }
                    break;
                case Mouse m:
                    // When several buttons go down in one event, the first in this order wins.
                    if (NewPress(m.rightButton, e)) _rebindPath = "<Mouse>/rightButton";
                    else if (NewPress(m.middleButton, e)) _rebindPath = "<Mouse>/middleButton";
                    else if (NewPress(m.forwardButton, e)) _rebindPath = "<Mouse>/forwardButton";
                    else if (NewPress(m.backButton, e)) _rebindPath = "<Mouse>/backButton";
                    // Left click stays off limits so the menu remains operable.
                    break;
            }
        }

        /// <summary>
        /// True when the event value crosses 0.5 while the control's current state is still
        /// released, which picks out a new press and not a held key.
        /// </summary>
        static bool NewPress(UnityEngine.InputSystem.Controls.ButtonControl b, InputEventPtr e)
            => b != null && !b.isPressed && b.ReadValueFromEvent(e, out var v) && v >= 0.5f;

        void PollRebind()
        {
            if (_rebindPath == null) return;
            var path = _rebindPath;
            _rebindPath = null;
            // Escape ends the capture and reports null, so the caller keeps the existing binding.
            if (path == "<Keyboard>/escape")
            {
                // Copied before CancelRebind, which sets _rebind to null.
                var done = _rebind;
                CancelRebind();
                // Discards whatever latched before this sample, including the key just captured,
                // so it does not also act as a menu or game input.
                Flush();
                done.Invoke(null); // escape keeps the current binding
            }
            else
            {
                // Returns without ending the capture: the listener stays hooked and the next press
                // is tried instead, since _rebindPath is already cleared.
                if (KeyMap.IsReserved(path)) return; // reserved keys are refused
                var done = _rebind;
                CancelRebind();
                Flush();
                done.Invoke(path);
            }
        }

        /// Control path to screen text, for button labels and "press a key" prompts.
        public static string KeyLabel(string path)
        {
            // Keeps the segment after the last slash: "<Keyboard>/numpad7" gives "numpad7", which
            // the numpad case turns into "PAV 7".
            var slash = path.LastIndexOf('/');
            var name = slash >= 0 ? path.Substring(slash + 1) : path;
            return name switch
            {
                "space" => "ESPACE",
                "leftShift" => "MAJ",
                "rightShift" => "MAJ D",
                "leftCtrl" => "CTRL",
                "rightCtrl" => "CTRL D",
                "leftAlt" => "ALT",
                "rightAlt" => "ALT GR",
                "capsLock" => "VERR MAJ",
                "backspace" => "RETOUR",
                "upArrow" => "HAUT",
                "downArrow" => "BAS",
                "leftArrow" => "GAUCHE",
                "rightArrow" => "DROITE",
                "rightButton" => "CLIC D",
                "middleButton" => "CLIC M",
                "forwardButton" => "SOURIS 5",
                "backButton" => "SOURIS 4",
                _ when name.StartsWith("numpad", System.StringComparison.Ordinal) =>
                    "PAV " + name.Substring(6).ToUpperInvariant(),
                _ => InputSystem.FindControl(path)?.displayName is { Length: > 0 } d ? d.ToUpperInvariant()
                     : name.ToUpperInvariant(),
            };
        }

        /// Sample once per frame: movement, aim and latched buttons.
        public void Sample(Camera cam)
        {
            var m = _move.ReadValue<Vector2>();
            Move = new Vec2(m.x, m.y).ClampLength(1f);
            // Runs before _pending is read, so a Flush during the capture clears this frame's
            // latched presses.
            if (_rebind != null) PollRebind();

            // Buttons latch at any point during the frame and are consumed here once,
            // so taps between samples are never lost.
            var p = _pending;
            _pending = 0;
            Pressed = 0;
            if ((p & BitDash) != 0) Pressed |= Buttons.Dash;
            if ((p & BitSpellA) != 0) Pressed |= Buttons.SpellA;
            if ((p & BitSpellE) != 0) Pressed |= Buttons.SpellE;
            if ((p & BitSpellR) != 0) Pressed |= Buttons.SpellR;
            ConfirmPressed = (p & BitConfirm) != 0;
            ToggleHitboxesPressed = (p & BitHitboxes) != 0;
            ClickPressed = (p & BitClick) != 0;
            CancelPressed = (p & BitCancel) != 0;
            PausePressed = (p & BitPause) != 0;
            RerollPressed = (p & BitReroll) != 0;
            // The held state of the same tab action whose tap latches BitReroll.
            MapHeld = _tab.IsPressed();
            StatsTogglePressed = (p & BitStats) != 0;
            NavX = ((p & BitRight) != 0 ? 1 : 0) - ((p & BitLeft) != 0 ? 1 : 0);
            NavY = ((p & BitUp) != 0 ? 1 : 0) - ((p & BitDown) != 0 ? 1 : 0);
            PickPressed = 0;
            // Stops at the first set bit, so pick 1 wins over pick 3 in the same frame.
            for (var i = 0; i < MaxPick; i++) if ((p & (BitPick1 << i)) != 0) { PickPressed = i + 1; break; }
            ErasePressed = (p & BitErase) != 0;
            ReviveHeld = _gameKeys[(byte)KeyAction.Revive].IsPressed();

            // Moves the text hook onto Keyboard.current if the keyboard changed since the last
            // call.
            ListenText();
            Typed = _typed.ToString();
            // Cleared after copying, so each frame's Typed holds only the text received since the
            // previous Sample.
            _typed.Length = 0;

            var kb = Keyboard.current;
            // Read directly from the keyboard state, not latched, so it relies on
            // wasPressedThisFrame matching the frame Sample runs in.
            PastePressed = kb != null && kb.ctrlKey.isPressed && kb.vKey.wasPressedThisFrame;

            // Mouse aim every frame, onto the plane at aim height.
            var mouse = Mouse.current;
            // MousePixel keeps its last value when no mouse is present.
            if (mouse != null) MousePixel = mouse.position.ReadValue();
            if (mouse != null && cam != null && GroundMath.ScreenToGround(cam, MousePixel, out var g, GroundMath.AimHeight))
                AimPoint = g;
        }

        /// No local listener once the keyboard leaves, so swapping keyboards strands nothing.
        void ListenText()
        {
            var kb = Keyboard.current;
            // Nothing to do while the same keyboard remains current.
            if (kb == _textKeyboard) return;
            if (_textKeyboard != null) _textKeyboard.onTextInput -= OnText;
            _textKeyboard = kb;
            if (kb != null) kb.onTextInput += OnText;
        }

        void OnText(char c)
        {
            // Control characters such as backspace are dropped, since erase goes through its own
            // action bit.
            if (!char.IsControl(c) && _typed.Length < 64) _typed.Append(c);
        }

        public void Dispose()
        {
            // Unhooks the capture and text listeners before disposing the actions, so no callback
            // stays attached to the input system.
            CancelRebind();
            if (_textKeyboard != null) _textKeyboard.onTextInput -= OnText;
            _textKeyboard = null;
            _move.Dispose();
            for (var i = 0; i < _buttons.Count; i++) _buttons[i].Dispose();
            _buttons.Clear();
        }
    }
}
