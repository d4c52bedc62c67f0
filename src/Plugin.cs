/*
 * Binds every setting into the BepInEx config, then applies all Harmony patches in the assembly,
 * whose placement and HUD code read those settings. The static config entries are the state shared
 * between this class and the patches. Awake must bind before it patches, because a patch such as
 * the placement prefix dereferences these entries as soon as the game calls it. Any setting change
 * triggers a key hint refresh. Start then calls the conflict check, and OnDestroy removes the
 * patches again.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ObdaNia
{
    /// <summary>
    /// The GUID below also names the Harmony instance, so UnpatchAll with its id in OnDestroy removes only the
    /// patches made under this id.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "DallaNo.ObdaNia";
        public const string PluginName = "Snug Fit";
        public const string PluginVersion = "0.2.0";

        /// <summary>
        /// Assigned first in Awake. ShowColorsPatch and other code log through it, so it is null
        /// until this plugin has woken.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static Plugin Instance;

        /// <summary>
        /// The placement prefix writes this into the player's degrees per rotation step on every
        /// UpdatePlacement while no rotation conflict is flagged, so a changed value applies from
        /// the next frame. At 15 degrees a full turn takes 24 clicks, against 16 at 22.5.
        /// </summary>
        internal static ConfigEntry<float> YStepDegrees;
        /// <summary>
        /// ApplyTilt multiplies this by the tilt step count and applies the result after the yaw,
        /// so the piece turns about its own X axis: two clicks at 22.5 give 45 degrees. Roll works
        /// the same way about Z.
        /// </summary>
        internal static ConfigEntry<float> TiltStepDegrees;
        /// <summary>
        /// When off, ApplyTilt returns the yaw unchanged and the tilt and roll modes are skipped by
        /// the mode cycle. Together with nudge, it also decides whether the scroll wheel is taken
        /// over for modes at all.
        /// </summary>
        internal static ConfigEntry<bool> EnableTilt;
        /// <summary>
        /// Read with ZInput.GetKey on each placement frame. While it is held, scroll clicks cycle
        /// the mode instead of acting on it. A gamepad's JoyAltKeys button does the same.
        /// </summary>
        internal static ConfigEntry<KeyCode> ModeKey;
        internal static ConfigEntry<float> RollStepDegrees;
        internal static ConfigEntry<string> RotateHintLabel;
        internal static ConfigEntry<bool> ResetTiltOnPieceChange;
        /// <summary>
        /// A PieceFilter parses both lists, and only when their text changes. Category names match
        /// case-insensitively and also accept numbers, because Enum.TryParse takes numeric strings.
        /// Unknown names are dropped without a message. Piece names lose a (Clone) suffix before
        /// the case-insensitive lookup.
        /// </summary>
        internal static ConfigEntry<string> TiltCategories;
        internal static ConfigEntry<string> TiltExtraPieces;
        internal static ConfigEntry<bool> CopyTilt;

        // "2 - Nudge" section
        internal static ConfigEntry<bool> EnableNudge;
        /// <summary>
        /// Each scroll click in a move mode adds clicks times this value to the matching nudge
        /// axis. A gamepad push adds one step.
        /// </summary>
        internal static ConfigEntry<float> NudgeStepMeters;
        /// <summary>
        /// The three limits clamp the nudge only when they are above zero, right after each nudge
        /// change. With the 0.02 step and the 0.14 limit, a piece moves at most seven clicks each
        /// way. A lowered limit takes hold at the next nudge, because a setting change only
        /// refreshes the hints.
        /// </summary>
        internal static ConfigEntry<float> ForwardBackLimitMeters;
        internal static ConfigEntry<bool> ResetNudgeAfterPlacing;
        internal static ConfigEntry<float> UpDownLimitMeters;
        internal static ConfigEntry<float> LeftRightLimitMeters;
        internal static ConfigEntry<bool> EnableSnapCenter;
        internal static ConfigEntry<string> SnapCenterCategories;
        internal static ConfigEntry<string> SnapCenterExtraPieces;

        // "3 - Other" section
        internal static ConfigEntry<KeyCode> ResetKey;
        internal static ConfigEntry<bool> ShowKeyHints;
        internal static ConfigEntry<bool> ReserveStrip;
        internal static ConfigEntry<float> StripHeight;
        internal static ConfigEntry<string> StripSkip;
        internal static ConfigEntry<bool> StripLog;
        internal static ConfigEntry<float> HintScale;
        internal static ConfigEntry<bool> CenterHints;
        internal static ConfigEntry<float> HintOffset;
        internal static ConfigEntry<bool> MoveBuildPanel;
        internal static ConfigEntry<float> BuildPanelGap;
        internal static ConfigEntry<bool> HidePieceHealth;
        internal static ConfigEntry<bool> EnableShowColors;
        internal static ConfigEntry<KeyCode> ShowColorsKey;
        internal static ConfigEntry<float> ShowColorsRadius;
        /// <summary>
        /// While this is true, the structure color entries are never bound and stay null.
        /// ShowColorsPatch's Prepare returns false, so Harmony skips that patch and never reads
        /// them.
        /// </summary>
        internal static readonly bool ColorViewParked = true;
        internal static ConfigEntry<bool> ConflictCheckEnabled;

        /// <summary>
        /// Kept for OnDestroy. It stays null if Awake throws before creating it, which is why the
        /// unpatch checks it.
        /// </summary>
        private Harmony _harmony;

        void Awake()
        {
            Log = Logger;
            Instance = this;
            // Config comes before patching because the patches applied next read these entries.
            // Log and Instance are set before either, so both can use them.
            BindConfig();

            _harmony = new Harmony(PluginGuid);
            // PatchAll finds every HarmonyPatch class in this assembly, including those in other
            // source files, and calls each class's Prepare where there is one.
            _harmony.PatchAll();
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        void BindConfig()
        {
            // Each AcceptableValueRange makes BepInEx clamp values that fall outside it, so code
            // that reads these steps can rely on 1 to 90 degrees.
            YStepDegrees = Config.Bind("1 - Rotation", "Spin step (degrees)", 22.5f,
                new ConfigDescription("Degrees per scroll click when spinning a piece around the vertical axis. Vanilla is 22.5.",
                    new AcceptableValueRange<float>(1f, 90f)));
            EnableTilt = Config.Bind("1 - Rotation", "Enable tilt", true,
                "Allows the tilt (rotate X) and roll (rotate Z) modes of the mode cycle: hold the mode key and scroll to pick the mode, then scroll to turn the piece around its own X or Z axis (controller: hold the alt-keys button while rotating to pick the mode).");
            TiltStepDegrees = Config.Bind("1 - Rotation", "Tilt step (degrees)", 22.5f,
                new ConfigDescription("Degrees per scroll click while tilting.",
                    new AcceptableValueRange<float>(1f, 90f)));
            RotateHintLabel = Config.Bind("3 - Other", "Rotate hint label", "Adjust",
                "The build hint bar's vanilla \"Rotate\" row also moves, tilts and rolls the piece now, so it is renamed. Type another word, or leave empty to keep the vanilla text.");
            RollStepDegrees = Config.Bind("1 - Rotation", "Roll step (degrees)", 22.5f,
                new ConfigDescription("Degrees per scroll click in the roll (rotate Z) mode.",
                    new AcceptableValueRange<float>(1f, 90f)));
            ModeKey = Config.Bind("1 - Rotation", "Mode key", KeyCode.LeftShift,
                "Hold this and scroll to cycle the mode: move left/right, move up/down, move forward/back, tilt (rotate X), spin (rotate Y), roll (rotate Z). Let go and the plain scroll wheel works the mode you stopped on. A new piece starts in spin, the vanilla way.");
            ResetTiltOnPieceChange = Config.Bind("1 - Rotation", "Reset tilt when the piece changes", true,
                "Clears the tilt when you pick a different piece (the spin angle is kept, like vanilla).");
            // The defaults allow the workbench and stonecutter categories. CanTilt also lets any
            // ghost with an ItemStand tilt, and treats a null ghost as tiltable.
            TiltCategories = Config.Bind("1 - Rotation", "Tilt piece categories", "BuildingWorkbench,BuildingStonecutter",
                "Which hammer categories can tilt, comma separated (Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, DeepNorth, Feasts, Food, Meads, or a number for modded categories). Item stands can always tilt. Other pieces only spin, like vanilla.");
            TiltExtraPieces = Config.Bind("1 - Rotation", "Tilt extra pieces", "",
                "Extra piece names that can tilt even if their category is not listed, comma separated (prefab names, for example piece_chest_wood). Leave empty for none.");
            CopyTilt = Config.Bind("1 - Rotation", "Copy tilt with copy-rotation", true,
                "When you copy a placed piece the vanilla way (middle mouse by default), also copy its tilt.");

            EnableNudge = Config.Bind("2 - Nudge", "Enable nudge", true,
                "Allows the move modes of the mode cycle (hold the mode key and scroll to pick one, then scroll to move the piece after snapping). Left and right follow the piece, up and down are world up and down, forward and back follow the piece's front. Controller: hold the alt-keys button and push the right stick (up, down, left, right only).");
            // At the 0.005 minimum, reaching the default 0.14 limit takes 28 clicks.
            NudgeStepMeters = Config.Bind("2 - Nudge", "Nudge step (meters)", 0.02f,
                new ConfigDescription("Distance per scroll click. 0.02 is 2 cm.",
                    new AcceptableValueRange<float>(0.005f, 1f)));
            ForwardBackLimitMeters = Config.Bind("2 - Nudge", "Forward and back limit (meters)", 0.14f,
                new ConfigDescription("How far forward or back a piece can be nudged, in meters. 0.14 is 14 cm. 0 means no limit.",
                    new AcceptableValueRange<float>(0f, 5f)));
            ResetNudgeAfterPlacing = Config.Bind("2 - Nudge", "Reset nudge after placing", true,
                "Clears the nudge after each placed piece so the next one does not start sunken or shifted.");
            UpDownLimitMeters = Config.Bind("2 - Nudge", "Up and down limit (meters)", 0.14f,
                new ConfigDescription("How far up or down a piece can be nudged, in meters. 0.14 is 14 cm. 0 means no limit.",
                    new AcceptableValueRange<float>(0f, 5f)));
            LeftRightLimitMeters = Config.Bind("2 - Nudge", "Left and right limit (meters)", 0.14f,
                new ConfigDescription("How far left or right a piece can be nudged, in meters. 0.14 is 14 cm. 0 means no limit.",
                    new AcceptableValueRange<float>(0f, 5f)));
            // After BindConfig, EnableShowColors, ShowColorsKey and ShowColorsRadius are the only
            // entries that can be left null.
            if (!ColorViewParked)
            {
                EnableShowColors = Config.Bind("4 - Structure colors", "Enable structure color view", true,
                    "Press the key while the hammer is out to show the stability color (blue, green, yellow, red) on every piece around you, using the game's own highlight. Press again to turn it off. It also turns off when you put the hammer away. Controller: hold the alt-keys button and press Y.");
                ShowColorsKey = Config.Bind("4 - Structure colors", "Structure color key", KeyCode.Insert,
                    "Turns the structure color view on and off.");
                ShowColorsRadius = Config.Bind("4 - Structure colors", "Structure color radius (meters)", 20f,
                    new ConfigDescription("How far around you pieces are colored. Bigger values cost more on large bases.",
                        new AcceptableValueRange<float>(5f, 60f)));
            }
            // The snap center lists use the same comma-separated category and piece-name format as
            // the tilt lists.
            EnableSnapCenter = Config.Bind("5 - Snap center", "Enable snap center", true,
                "Adds a Center point to the snap cycle (Tab, or the controller's snap buttons) for building pieces. While Center is picked, the middle of the piece you hold snaps onto the snap points and the middle of nearby building pieces. Normal snapping is not changed.");
            SnapCenterCategories = Config.Bind("5 - Snap center", "Snap center piece categories", "BuildingWorkbench,BuildingStonecutter",
                "Which hammer categories get the Center point, comma separated (Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, DeepNorth, Feasts, Food, Meads, or a number for modded categories). The held piece and the pieces it snaps to both have to be in this list.");
            SnapCenterExtraPieces = Config.Bind("5 - Snap center", "Snap center extra pieces", "",
                "Extra piece names that get the Center point even if their category is not listed, comma separated (prefab names). Leave empty for none.");

            // The placement postfix checks this with GetKeyDown, and only while a ghost is active
            // and input is taken. It clears tilt, roll and all three nudges but leaves the vanilla
            // spin counter alone.
            ResetKey = Config.Bind("3 - Other", "Reset key", KeyCode.Backspace,
                "Clears the tilt, roll and nudge on the current piece.");
            ShowKeyHints = Config.Bind("3 - Other", "Show key hints", true,
                "Adds Tilt and Nudge lines to the build key hints on screen (follows the game's own key hints setting).");
            ReserveStrip = Config.Bind("6 - Reserved strip", "Reserve bottom strip", true,
                "Keeps an empty strip along the bottom of the screen for the key hints, whether the hammer is out or not. Other on-screen elements that reach into the strip are moved up out of it.");
            StripHeight = Config.Bind("6 - Reserved strip", "Strip height", 85f,
                new ConfigDescription("Height of the reserved strip in screen units (the game's HUD is about 1080 units tall). Raise it if something still overlaps the hints.",
                    new AcceptableValueRange<float>(0f, 300f)));
            StripSkip = Config.Bind("6 - Reserved strip", "Never move these", "",
                "Names of on-screen elements to leave where they are, comma separated. The log lists every element that was moved (see Log moved elements).");
            StripLog = Config.Bind("6 - Reserved strip", "Log moved elements", false,
                "Writes the name and path of every element moved out of the strip to the BepInEx log, once each. Useful for filling the list above.");
            HintScale = Config.Bind("7 - Hint bar", "Hint bar scale", 0.95f,
                new ConfigDescription("Size of the build key hint bar (1 = the game's size). Slightly smaller gives the long hint line more room.",
                    new AcceptableValueRange<float>(0.5f, 1.2f)));
            CenterHints = Config.Bind("7 - Hint bar", "Center hint bar", true,
                "Centers the build key hints on the screen (the game's bar leaves a gap on the left and runs to the right edge).");
            HintOffset = Config.Bind("7 - Hint bar", "Hint bar offset", 0f,
                new ConfigDescription("Extra sideways shift of the hint bar in screen units after centering (negative = left).",
                    new AcceptableValueRange<float>(-200f, 200f)));
            MoveBuildPanel = Config.Bind("8 - Build panel", "Move build panel above the strip", true,
                "Moves the box that shows the selected piece (name, description, costs, or Repair) down so it sits just above the reserved strip.");
            BuildPanelGap = Config.Bind("8 - Build panel", "Gap above the strip", 6f,
                new ConfigDescription("Space between the build panel and the strip, in screen units.",
                    new AcceptableValueRange<float>(-50f, 200f)));
            HidePieceHealth = Config.Bind("8 - Build panel", "Hide piece health while placing", true,
                "Hides the health bar of the piece under the crosshair while a piece is selected for placing. It still shows with the hammer's Repair.");

            ConflictCheckEnabled = Config.Bind("3 - Other", "Turn off rotation features if another mod changes rotation", true,
                "Snug Fit looks for other mods that rewrite the game's placement rotation code (Gizmo and similar). If it finds one, spin step and tilt switch themselves off so the two do not fight. Nudge keeps working. Set to false to force Snug Fit on anyway.");

            // Any setting change, in any section, only refreshes the key hints. Other values are
            // read fresh where they are used, for example the spin step on the next placement
            // frame.
            Config.SettingChanged += (s, e) => PlacementState.ConfigChanged();
        }

        /// <summary>
        /// Runs once, after Awake has bound the config and applied the patches.
        /// </summary>
        void Start()
        {
            ConflictCheck.Run();
        }

        void OnDestroy()
        {
            if (_harmony != null) _harmony.UnpatchAll(_harmony.Id);
        }
    }
}
