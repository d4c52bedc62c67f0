/*
 * Checks each user-facing job of the plug-in end to end. Each test drives the host through Do with
 * scripted steps such as select, look, scroll, key, button, stick, frame and place, changes
 * options with Set, and then reads the ghost, the static PlacementState, HUD rect transforms or
 * the captured log. PlacementState and the Harmony patches are shared by every test, so a test
 * that adds a foreign patch removes it and rebuilds in finally.
 */
using System.IO;
using HarmonyLib;
using ObdaNia.Example;
using UnityEngine;
using Xunit;

namespace ObdaNia.Tests
{
    // One test a job of the plug-in, driven through the host's input and frames.
    public class JobTests : HostTest
    {
        [Fact]
        public void Load_BindsTheConfigPatchesAndLogs()
        {
            // Nothing is driven here, so the log, the written config file and the patch owners
            // reflect start-up alone.
            Assert.Contains("[Info   :Snug Fit] Snug Fit 0.2.0 loaded.", LoadLog);
            Assert.Contains("Spin step (degrees) = 22.5", File.ReadAllText(ConfigPath));
            Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "UpdatePlacement")).Owners);
        }

        [Fact]
        public void SpinStep_TurnsTheGhostByTheSetStep()
        {
            // With a 15 degree step, two scroll notches give 2 × 15 = 30 degrees about world Y.
            Set("1 - Rotation/Spin step (degrees)", "15");
            Do("select wood_floor", "frame", "scroll 2", "frame");
            Near(30f, World.Angles(Ghost.transform.rotation).y);
        }

        [Fact]
        public void ModeCycle_StepsWithTheModeKeyAndNamesTheMode()
        {
            // Shift with one notch moves the mode from spin (RotY) to roll (RotZ) and posts the
            // mode's name; choosing another kind then puts the mode back to RotY.
            Do("select wood_floor", "frame", "key LeftShift down", "scroll 1", "key LeftShift up");
            Assert.Equal(PlacementState.RotZ, PlacementState.Mode);
            Assert.Contains("[Message Center] Roll (rotate Z)", Output.ToString());
            Do("select stone_block", "frame");
            Assert.Equal(PlacementState.RotY, PlacementState.Mode);
        }

        [Fact]
        public void Nudge_MovesAlongThePieceAxesWithinTheLimits()
        {
            // Spun 90 degrees: right is world -Z, the flattened front is world +X.
            Do("select wood_floor", "frame", "scroll 4", "key LeftShift down", "scroll -4", "key LeftShift up", "scroll 3",
                "key LeftShift down", "scroll 1", "key LeftShift up", "scroll 10",
                "key LeftShift down", "scroll 1", "key LeftShift up", "scroll -2", "frame");
            // Each nudge step is 0.02 m: three steps right give -0.06 in world Z and two steps
            // back give -0.04 in world X, while the ten notches of the middle mode end at the 0.14
            // expected in Y.
            Near(new Vector3(-0.04f, 0.14f, -0.06f), Ghost.transform.position);
        }

        [Fact]
        public void TiltAndRoll_TurnTheGhostAboutItsOwnAxes()
        {
            // Shift with -1 goes from spin back to tilt (RotX), where two notches give 2 × 22.5 =
            // 45; Shift with +2 passes spin on to roll (RotZ), where one notch gives 22.5.
            Do("select wood_floor", "frame", "key LeftShift down", "scroll -1", "key LeftShift up", "scroll 2",
                "key LeftShift down", "scroll 2", "key LeftShift up", "scroll 1", "frame");
            Near(new Vector3(45f, 0f, 22.5f), World.Angles(Ghost.transform.rotation));
        }

        [Fact]
        public void ResetKey_ClearsTiltRollAndNudge()
        {
            Do("select wood_floor", "frame");
            // The values are set directly instead of through input, so only the reset key's effect
            // is under test.
            PlacementState.TiltSteps = 2;
            PlacementState.RollSteps = 1;
            PlacementState.NudgeUp = 0.1f;
            Do("key Backspace down", "frame");
            // Boxing into object arrays lets the int steps and the float nudge be checked in one
            // assertion, each compared by its own type.
            Assert.Equal(new object[] { 0, 0, 0f }, new object[] { PlacementState.TiltSteps, PlacementState.RollSteps, PlacementState.NudgeUp });
        }

        [Fact]
        public void PieceChangeAndPlacing_ResetNudgeModeAndTilt()
        {
            // Shift with -3 from spin wraps past tilt into the nudge modes, so the two notches
            // nudge the ghost before its position is kept.
            Do("select wood_floor", "frame", "key LeftShift down", "scroll -3", "key LeftShift up", "scroll 2");
            Vector3 at = Ghost.transform.position;
            Do("place");
            Assert.Equal(0f, PlacementState.NudgeUp);
            // The placed piece is any piece other than the ghost within 1 mm (squared distance
            // 1e-6) of where the ghost stood.
            Assert.Contains(Object.FindObjectsOfType<Piece>(), p => p.gameObject != Ghost && (p.transform.position - at).sqrMagnitude < 1e-6f);
            // Tilt is set by hand so that the piece change, not placing, is what clears it.
            PlacementState.TiltSteps = 1;
            Do("select stone_block", "frame");
            Assert.Equal(PlacementState.RotY, PlacementState.Mode);
            Assert.Equal(0, PlacementState.TiltSteps);
        }

        [Fact]
        public void CopyTilt_TakesYawAndPitchOfTheCopiedPiece()
        {
            // Another kind in hand: the tilt comes with the next ghost.
            Do("select wood_chest", "frame", "look 3 0.3 3", "copy", "frame 2");
            // With another kind in hand, the ghost read after two frames is the copied floor, at
            // pitch 45, yaw 90 and no roll.
            Assert.Equal("wood_floor(Clone)", Ghost.name);
            Near(new Vector3(45f, 90f, 0f), World.Angles(Ghost.transform.rotation));
            // The same kind in hand: at once.
            PlacementState.TiltSteps = 3;
            // The copied pitch of 45 degrees is 45 / 22.5 = 2 steps, which replaces the 3 set here
            // at once, with no frame run.
            Do("copy");
            Assert.Equal(2, PlacementState.TiltSteps);
        }

        [Fact]
        public void Gamepad_AltKeysCycleWithRotateAndNudgeWithTheStickOnRepeat()
        {
            // While the Alt keys button is held, the rotate button steps the mode instead of
            // turning the ghost, here from spin to roll.
            Do("select wood_floor", "frame", "pad on", "button JoyAltKeys down", "button JoyRotate down", "frame", "button JoyRotate up");
            Assert.Equal(PlacementState.RotZ, PlacementState.Mode);
            // Steps at once, after 0.35 s, then after 0.08 s: frames 1, 8 and 10 at 0.05 s.
            Do("stick -1 0", "frame 7");
            // Stick left moves NudgeRight by -0.02 on each step, and of these seven frames only
            // frame 1 has stepped.
            Near(-0.02f, PlacementState.NudgeRight);
            Do("frame 3");
            // Frames 8 and 10 add two more steps: 3 × -0.02 = -0.06.
            Near(-0.06f, PlacementState.NudgeRight);
        }

        [Fact]
        public void ConflictCheck_ForeignTranspilerSwitchesSpinStepAndTiltOff()
        {
            // A transpiler from an unknown owner counts as a conflict; finally removes it and
            // rebuilds, so later tests start without it.
            Harmony foreign = Foreign("test.foreign");
            try
            {
                Rebuild();
                Assert.Contains("[Warning:Snug Fit] Another mod rewrites the placement rotation code: test.foreign (transpiler on Player.UpdatePlacementGhost)", Output.ToString());
                Set("1 - Rotation/Spin step (degrees)", "45");
                Do("select wood_floor", "frame", "scroll 1", "frame");
                // The 45 setting is ignored and one notch turns the 22.5 degrees of the default
                // step, and tilt (RotX) is no longer offered.
                Near(22.5f, World.Angles(Ghost.transform.rotation).y);
                Assert.False(PlacementState.ModeAvailable(PlacementState.RotX));
            }
            finally
            {
                foreign.UnpatchAll(foreign.Id);
                Rebuild();
            }
        }

        [Fact]
        public void SnapCenter_PutsTheHeldMiddleOnTheTargetMiddle()
        {
            Do("select wood_floor", "look 0 1 2", "frame", "snap", "snap", "snap", "snap", "snap", "frame");
            Near(new Vector3(0f, 0.4f, 2f), Ghost.transform.position);
        }

        [Fact]
        public void KeyHints_AddModeAndNudgeLinesAndRelabelRotate()
        {
            // The added gamepad rows are found by name under the rotate hint's parent, and the
            // keyboard row under the parent of the first keyboard build hint.
            Transform pad = World.KeyHints.m_buildRotateKey.transform.parent;
            Assert.Equal("Mode <mspace=0.6em> Alt + Rotate</mspace>", pad.Find("EP_SnugTiltHint").GetComponent<TMPro.TextMeshProUGUI>().text);
            Assert.Equal("Nudge <mspace=0.6em> Alt + R Stick</mspace>", pad.Find("EP_SnugNudgeHint").GetComponent<TMPro.TextMeshProUGUI>().text);
            Assert.Equal("Adjust <mspace=0.6em> RB</mspace>", World.KeyHints.m_buildRotateKey.text);
            Transform mode = World.KeyHints.m_buildMenuHintsKB[0].transform.parent.Find("EP_SnugKbMode");
            Assert.Equal("Shift + Scroll", mode.Find("Key").GetComponent<TMPro.TextMeshProUGUI>().text);
            // Switching hints off deactivates the added rows instead of removing them, so Find
            // still reaches them.
            Set("3 - Other/Show key hints", "false");
            Assert.False(mode.gameObject.activeSelf);
            Assert.False(pad.Find("EP_SnugTiltHint").gameObject.activeSelf);
        }

        /// <summary>
        /// Checks the layout right after load: Stamina rises 85 - 40 = 45 above the 48 it has with
        /// the strip off, so its bottom edge meets the strip's top, and the minimap is expected at
        /// -150.
        /// </summary>
        [Fact]
        public void ReservedStrip_MovesElementsUpOutOfTheStrip()
        {
            // Stamina's bottom edge was at 40 of the strip's 85.
            Assert.Equal(48f + 45f, Element("Stamina").anchoredPosition.y);
            Assert.Equal(-150f, Element("Minimap").anchoredPosition.y);
        }

        [Fact]
        public void HintBar_IsScaledCenteredAndShifted()
        {
            RectTransform bar = World.KeyHints.m_buildHints.GetComponent<RectTransform>();
            // The hint bar is scaled to 0.95 and centred at x 0, where it sits at 110 with
            // centring off; the offset setting takes effect after the next frame.
            Near(0.95f, bar.localScale.x);
            Near(0f, bar.anchoredPosition.x);
            Set("7 - Hint bar/Hint bar offset", "-30");
            Do("frame");
            Near(-30f, bar.anchoredPosition.x);
        }

        /// <summary>
        /// With the option off the panel stays at 220; here it sits at 91 + 80 = 171.
        /// </summary>
        [Fact]
        public void BuildPanel_SitsTheGapAboveTheStrip()
        {
            // Its bottom edge at 85 + 6, its pivot 80 above that.
            Assert.Equal(91f + 80f, World.Hud.m_buildSelection.anchoredPosition.y);
        }

        [Fact]
        public void PieceHealth_HidesWhileAGhostIsHeldButNotWithRepair()
        {
            // With a look target set and a floor ghost held, the piece health readout is hidden;
            // choosing the repair tool shows it again.
            Do("look 0 0.5 2", "select wood_floor", "frame 2");
            Assert.False(World.Hud.m_pieceHealthRoot.gameObject.activeSelf);
            Do("select repair", "frame");
            Assert.True(World.Hud.m_pieceHealthRoot.gameObject.activeSelf);
        }
    }
}
