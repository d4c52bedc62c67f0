using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObdaNia
{
    // Per-piece rotation and nudge gained from the scroll wheel while placing, a per-category filter
    // for the piece lists, and the patch that swaps vanilla's 22.5 degree spin for the configured step.
    static class PlacementState
    {
        /// <summary>
        /// Tilt and roll are stored as click counts, not angles, so changing a step size rescales a
        /// tilt already set. For example, 2 clicks at 22.5 is 45 degrees, but after the step is set
        /// to 10 the same 2 clicks give 20 degrees.
        /// </summary>
        internal static int TiltSteps;
        internal static int RollSteps;
        /// <summary>
        /// The nudge offsets are in meters. Every change goes through ClampNudge to respect the
        /// per-axis limits.
        /// </summary>
        internal static float NudgeRight;
        internal static float NudgeUp;
        internal static float NudgeForward;
        internal static int? PendingTilt;
        /// <summary>
        /// ModeAvailable needs this flag for tilt and roll. It starts false, so those two modes
        /// stay out of the cycle until it is set.
        /// </summary>
        internal static bool TiltHookWorks;
        internal static bool RotationConflict;

        internal static readonly PieceFilter TiltFilter = new PieceFilter();
        internal static readonly PieceFilter SnapFilter = new PieceFilter();

        // Whether the held piece may tilt.
        internal static bool TiltAllowed = true;

        internal static bool RotationActive // a conflicting mod owns the rotation, leave it alone
        {
            get { return !RotationConflict; }
        }

        // The mode the plain scroll wheel controls. Holding the mode key lets it cycle through the
        // six modes; releasing holds this one and the scroll wheel changes it instead.
        internal const int MoveX = 0, MoveY = 1, MoveZ = 2, RotX = 3, RotY = 4, RotZ = 5;
        /// <summary>
        /// These constants index ModeNames and ModeShort, so the order of the three lists must
        /// match. A new piece starts in RotY, the vanilla spin.
        /// </summary>
        internal static int Mode = RotY;
        private static readonly string[] ModeNames = { "Move left / right", "Move up / down", "Move forward / back",
            "Tilt (rotate X)", "Spin (rotate Y)", "Roll (rotate Z)" };
        private static readonly string[] ModeShort = { "Left/Right", "Up/Down", "Fwd/Back", "Tilt", "Spin", "Roll" };

        internal static string ModeShortName
        {
            get { return ModeShort[Mode]; }
        }

        internal static bool ModeAvailable(int mode)
        {
            // RotY is always available, so CycleMode can always find a mode and a fallback to RotY
            // never fails.
            if (mode == RotY) return true;
            if (mode <= MoveZ) return Plugin.EnableNudge.Value;
            return Plugin.EnableTilt.Value && RotationActive && TiltAllowed && TiltHookWorks;
        }

        internal static void SetMode(int mode, bool announce)
        {
            // Setting the current mode again returns here, with no hint refresh and no on-screen
            // message.
            if (mode == Mode) return;
            Mode = mode;
            SnugKeyHints.Refresh();
            if (announce && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, ModeNames[mode]);
        }

        // Steps to the next available mode in the given direction.
        internal static void CycleMode(int direction)
        {
            int n = ModeNames.Length;
            for (int step = 1; step <= n; step++)
            {
                // The double modulo keeps the index from going negative. From Mode 0 going back
                // one step, (-1 % 6 + 6) % 6 is 5. The last step comes back to Mode itself, and
                // SetMode ignores that.
                int next = ((Mode + (direction > 0 ? step : -step)) % n + n) % n;
                if (!ModeAvailable(next)) continue;
                SetMode(next, true);
                return;
            }
        }

        /// <summary>
        /// RotY has no case. Spin clicks stay in the vanilla rotation counter. For example, 3
        /// clicks at 0.02 m move the piece 0.06 m, before clamping.
        /// </summary>
        internal static void ApplyModeClick(int mode, int clicks)
        {
            float m = clicks * Plugin.NudgeStepMeters.Value;
            switch (mode)
            {
                case MoveX: NudgeRight += m; ClampNudge(); break;
                case MoveY: NudgeUp += m; ClampNudge(); break;
                case MoveZ: NudgeForward += m; ClampNudge(); break;
                case RotX: TiltSteps += clicks; break;
                case RotZ: RollSteps += clicks; break;
            }
        }

        /// <summary>
        /// Clears tilt, roll and nudge only. The mode and the vanilla spin counter are left as they
        /// are.
        /// </summary>
        internal static void Reset()
        {
            TiltSteps = 0;
            RollSteps = 0;
            ResetNudge();
        }

        internal static void ResetNudge()
        {
            NudgeRight = 0f;
            NudgeUp = 0f;
            NudgeForward = 0f;
        }

        // Whether the held ghost is a kind of piece that should be tilted at all. Item stands,
        // the table and the stonecutter by default.
        internal static bool CanTilt(GameObject ghost)
        {
            // With no ghost there is nothing to rule out, so tilting counts as allowed.
            if (ghost == null) return true;
            // Item stands can always tilt, whatever the category list says.
            if (ghost.GetComponent<ItemStand>() != null) return true;
            return TiltFilter.Matches(ghost, Plugin.TiltCategories.Value, Plugin.TiltExtraPieces.Value);
        }

        /// <summary>
        /// For example, "piece_chest_wood(Clone)" becomes "piece_chest_wood". The search is
        /// ordinal, so a different casing of "(Clone)" is not stripped.
        /// </summary>
        internal static string StripClone(string name)
        {
            if (name == null) return null;
            int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
            return (i >= 0 ? name.Substring(0, i) : name).Trim();
        }

        /// <summary>
        /// Each axis has its own limit. A lowered limit only takes effect on the next nudge, when
        /// this runs again.
        /// </summary>
        internal static void ClampNudge()
        {
            float lim = Plugin.UpDownLimitMeters.Value;
            if (lim > 0f) NudgeUp = Mathf.Clamp(NudgeUp, -lim, lim);
            float side = Plugin.LeftRightLimitMeters.Value;
            if (side > 0f) NudgeRight = Mathf.Clamp(NudgeRight, -side, side);
            float fwd = Plugin.ForwardBackLimitMeters.Value;
            if (fwd > 0f) NudgeForward = Mathf.Clamp(NudgeForward, -fwd, fwd);
        }

        internal static void ConfigChanged()
        {
            SnugKeyHints.Refresh();
        }

        // The vanilla code builds the piece orientation and then spins it. We leave it at that when
        // tilt is off or missing, and turn the piece around its own axes when it is on.
        public static Quaternion ApplyTilt(Quaternion yaw)
        {
            // Multiplying yaw by the extra rotation on the right turns the piece around its own
            // spun axes, not the world axes. For example, TiltSteps 2 at 22.5 degrees tilts it 45
            // degrees about its local X axis.
            if (RotationConflict) return yaw;
            if (!TiltAllowed) return yaw;
            if (!Plugin.EnableTilt.Value) return yaw;
            if (TiltSteps == 0 && RollSteps == 0) return yaw;
            return yaw * Quaternion.Euler(TiltSteps * Plugin.TiltStepDegrees.Value, 0f, RollSteps * Plugin.RollStepDegrees.Value);
        }
    }

    // Which hammer categories a feature applies to, plus extra piece names, so mods that add their
    // own categories work too.
    internal sealed class PieceFilter
    {
        private readonly List<Piece.PieceCategory> _catList = new List<Piece.PieceCategory>();
        private readonly HashSet<string> _names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string _categories;
        private string _extras;

        internal bool Matches(GameObject go, string categories, string extraPieces)
        {
            if (go == null) return false;
            // The parsed lists are rebuilt only when either config string changes, so this stays
            // cheap when called every frame.
            if (categories != _categories || extraPieces != _extras)
            {
                _categories = categories;
                _extras = extraPieces;
                _catList.Clear();
                _names.Clear();
                foreach (string part in extraPieces.Split(','))
                {
                    string n = part.Trim();
                    if (n.Length > 0) _names.Add(n);
                }
                foreach (string part in categories.Split(','))
                {
                    string name = part.Trim();
                    Piece.PieceCategory cat;
                    // Enum.TryParse ignores case and also accepts plain numbers, which is how
                    // modded categories are matched. Names it cannot parse are dropped without
                    // notice.
                    if (name.Length > 0 && Enum.TryParse(name, true, out cat)) _catList.Add(cat);
                }
            }

            // Extra names are checked first, so they match even when the category list is empty.
            if (_names.Count > 0 && _names.Contains(PlacementState.StripClone(go.name))) return true;
            if (_catList.Count == 0) return false;
            Piece piece = go.GetComponent<Piece>();
            return piece != null && _catList.Contains(piece.m_category);
        }
    }

    // Sets the configured spin step and, while placing, turns scroll clicks into mode changes,
    // nudges, tilts and rolls.
    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    static class UpdatePlacementPatch
    {
        private static bool _ghostWasActive;
        private static float _nextRepeat;
        private static int _heldDir;
        private static float _nudgeScroll;

        /// <summary>
        /// The rotation counter is saved before vanilla reads the scroll wheel, so Postfix can tell
        /// how far vanilla moved it this frame.
        /// </summary>
        static void Prefix(Player __instance, out int __state)
        {
            GameObject ghost = PlayerFields.Ghost(__instance);
            _ghostWasActive = ghost != null && ghost.activeInHierarchy;
            // The spin step is written every frame, so a config change applies at once. It is left
            // alone when another mod owns the rotation.
            if (PlacementState.RotationActive)
                PlayerFields.RotationDegrees(__instance) = Plugin.YStepDegrees.Value;
            __state = PlayerFields.Rotation(__instance);
        }

        static void Postfix(Player __instance, bool takeInput, int __state)
        {
            GameObject ghost = PlayerFields.Ghost(__instance);
            // Without input or an active ghost, any held stick direction and any partial scroll
            // are dropped, so they cannot carry over to the next placement.
            if (!takeInput || ghost == null || !_ghostWasActive)
            {
                _heldDir = 0;
                _nudgeScroll = 0f;
                return;
            }

            int d = PlayerFields.Rotation(__instance) - __state;
            if (!PlacementState.ModeAvailable(PlacementState.Mode))
                PlacementState.SetMode(PlacementState.RotY, false);

            // The mode key cycles modes when either nudge or tilt is enabled, because each one
            // adds modes to the cycle.
            bool modesOn = Plugin.EnableNudge.Value || Plugin.EnableTilt.Value;
            bool modeKey = modesOn && ModeKeyHeld();
            int mode = PlacementState.Mode;
            if (modeKey || (modesOn && mode != PlacementState.RotY))
            {
                // A small change of the rotation counter is one scroll click; it is taken back and
                // used for the mode. Any larger advance comes from elsewhere and passes unchanged.
                int click = 0;
                if (d != 0)
                {
                    if (Math.Abs(d) <= 2)
                    {
                        PlayerFields.Rotation(__instance) = __state;
                        click = d > 0 ? 1 : -1;
                    }
                    _nudgeScroll = 0f;
                }
                else
                {
                    // No rotation change, so read the scroll wheel directly.
                    _nudgeScroll += ZInput.GetMouseScrollWheel();
                    // Scroll input is summed until it passes 0.1 in either direction, and each
                    // crossing counts as exactly one click.
                    if (_nudgeScroll > 0.1f) { click = 1; _nudgeScroll = 0f; }
                    else if (_nudgeScroll < -0.1f) { click = -1; _nudgeScroll = 0f; }
                }

                if (click != 0)
                {
                    if (modeKey) PlacementState.CycleMode(click); // the same click drives both, so never both
                    else PlacementState.ApplyModeClick(mode, click);
                }
            }
            else
            {
                _nudgeScroll = 0f;
            }

            // The reset key is read in every mode, whether or not the mode key is held.
            if (ZInput.GetKeyDown(Plugin.ResetKey.Value, false))
                PlacementState.Reset();

            if (Plugin.EnableNudge.Value) HandlePadNudge();
        }

        private static bool ModeKeyHeld()
        {
            if (ZInput.GetKey(Plugin.ModeKey.Value, false)) return true;
            return ZInput.IsGamepadActive() && ZInput.GetButton("JoyAltKeys");
        }

        private static void HandlePadNudge()
        {
            // The right stick is the pad's rotate action while the hammer is out. Holding the alt
            // key (the one that shows the piece menu) nudges the piece by a step per push instead.
            bool held = ZInput.IsGamepadActive() && ZInput.GetButton("JoyAltKeys");
            if (!held) { _heldDir = 0; return; }

            float x = ZInput.GetJoyRightStickX();
            float y = -ZInput.GetJoyRightStickY(); // stick up = up
            int dir = 0; // 1 left, 2 right, 3 up, 4 down
            // 0.5 is the dead zone. Horizontal is checked first, so a diagonal push moves left or
            // right. The pad never moves the piece forward or back.
            if (x < -0.5f) dir = 1;
            else if (x > 0.5f) dir = 2;
            else if (y > 0.5f) dir = 3;
            else if (y < -0.5f) dir = 4;

            if (dir == 0) { _heldDir = 0; return; }

            // Unscaled time keeps the repeat timing the same when the game's time scale changes.
            float now = Time.unscaledTime;
            if (dir != _heldDir)
            {
                _heldDir = dir;
                _nextRepeat = now + 0.35f; // a push steps as soon as it leaves the middle, then waits
            }
            else
            {
                if (now < _nextRepeat) return;
                _nextRepeat = now + 0.08f; // held steps about twelve a second
            }

            float step = Plugin.NudgeStepMeters.Value;
            if (dir == 1) PlacementState.NudgeRight -= step;
            else if (dir == 2) PlacementState.NudgeRight += step;
            else if (dir == 3) PlacementState.NudgeUp += step;
            else PlacementState.NudgeUp -= step;
            PlacementState.ClampNudge();
        }
    }

    // The structure color view: while it is on, every piece within reach gets the game's own stability
    // color highlight, refreshed on a short timer.
    [HarmonyPatch(typeof(Player), "Update")]
    static class ShowColorsPatch
    {
        private static readonly KeyCode[] ProbeKeys = {
            KeyCode.End, KeyCode.Insert, KeyCode.Home, KeyCode.Delete, KeyCode.PageUp, KeyCode.PageDown, KeyCode.Backspace };
        private static readonly bool[] _probeDown = new bool[ProbeKeys.Length];
        private static readonly List<Piece> Pieces = new List<Piece>();
        internal static bool Active;
        private static bool _logNextRound;
        private static bool _wasDown;
        private static bool _padWasDown;
        private static bool _loggedReady;
        private static float _next;
        private static readonly MethodInfo TakeInputMethod = AccessTools.Method(typeof(Player), "TakeInput");

        /// <summary>
        /// Harmony skips the whole patch when Prepare returns false.
        /// </summary>
        private static bool Prepare()
        {
            return !Plugin.ColorViewParked;
        }

        static void Postfix(Player __instance)
        {
            // Player.Update runs for every player, and only the local one toggles and lights
            // pieces.
            if (__instance != Player.m_localPlayer) return;
            bool takeInput = true;
            if (TakeInputMethod != null)
            {
                // If the reflected call is missing or throws, input is treated as taken so the key
                // still works.
                try { takeInput = (bool)TakeInputMethod.Invoke(__instance, null); }
                catch { takeInput = true; }
            }
            if (!Plugin.EnableShowColors.Value)
            {
                if (Active) { Active = false; SnugKeyHints.Refresh(); }
                return;
            }

            bool keyDown = takeInput && ZInput.GetKey(Plugin.ShowColorsKey.Value, false);
            bool padDown = takeInput && ZInput.IsGamepadActive() && ZInput.GetButton("JoyAltKeys") && ZInput.GetButton("JoyButtonY");
            // Toggling happens only on the frame a key goes down, so holding the key does not flip
            // the view every frame.
            bool toggled = keyDown && !_wasDown || padDown && !_padWasDown;
            _wasDown = keyDown;
            _padWasDown = padDown;

            if (takeInput)
            {
                for (int i = 0; i < ProbeKeys.Length; i++)
                {
                    bool now = ZInput.GetKey(ProbeKeys[i], false);
                    if (now && !_probeDown[i]) Plugin.Log.LogInfo("Key seen: " + ProbeKeys[i]);
                    _probeDown[i] = now;
                }
            }
            if (!_loggedReady)
            {
                _loggedReady = true;
                Plugin.Log.LogInfo("Structure colors ready: key " + Plugin.ShowColorsKey.Value + ", radius " + Plugin.ShowColorsRadius.Value + " m, takeInput " + takeInput + ".");
            }

            if (toggled)
            {
                Active = !Active;
                _next = 0f;
                _logNextRound = Active;
                Plugin.Log.LogInfo("Structure colors " + (Active ? "on" : "off") + " (key " + Plugin.ShowColorsKey.Value + ").");
                SnugKeyHints.Refresh();
            }
            if (!Active) return;
            if (Time.unscaledTime < _next) return;
            // Pieces are lit again every 0.15 s instead of every frame, which keeps large bases
            // cheap.
            _next = Time.unscaledTime + 0.15f;

            // The shared list is cleared first because GetAllPiecesInRadius adds to it.
            Pieces.Clear();
            Piece.GetAllPiecesInRadius(__instance.transform.position, Plugin.ShowColorsRadius.Value, Pieces);
            int lit = 0;
            foreach (Piece piece in Pieces)
            {
                if (piece == null) continue;
                WearNTear worn = piece.GetComponent<WearNTear>();
                if (worn == null) continue;
                try { worn.Highlight(); lit++; }
                catch (Exception ex)
                {
                    // At most one failure is logged, and only in the first round after the view is
                    // turned on.
                    if (_logNextRound) { Plugin.Log.LogWarning("Structure colors: Highlight failed on " + piece.name + ": " + ex.Message); _logNextRound = false; }
                }
            }
            if (_logNextRound)
            {
                _logNextRound = false;
                Plugin.Log.LogInfo("Structure colors: " + Pieces.Count + " pieces within " + Plugin.ShowColorsRadius.Value + " m, " + lit + " highlighted.");
            }
        }
    }
}
