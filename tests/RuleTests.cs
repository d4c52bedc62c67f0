/*
 * Pins down the edge rules behind the jobs: mode cycling and fallback, nudge clamping, which
 * pieces may tilt, the reset options, the transpiler's count of places, the conflict check's owner
 * list, the rotate relabel, the extra snap point and which HUD elements the reserved strip moves.
 * Tests either drive the host as JobTests do or call PlacementState, ConflictCheck and
 * SnugKeyHints directly on hand-set state. Any Harmony patch or static flag a test changes is put
 * back in finally so it does not leak into later tests.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ObdaNia.Tests
{
    // The rules, branches and error paths the jobs rest on.
    public class RuleTests : HostTest
    {
        [Fact]
        public void ModeCycle_SkipsUnavailableModesWrapsBothWaysAndFallsBackToSpin()
        {
            // The chest cannot tilt, so tilt (RotX) and roll (RotZ) are skipped: +1 from spin
            // lands on MoveX, and -1 from spin wraps past RotX to the last mode, MoveZ.
            Do("select wood_chest", "frame");
            PlacementState.CycleMode(1);
            Assert.Equal(PlacementState.MoveX, PlacementState.Mode);
            PlacementState.CycleMode(-1);
            Assert.Equal(PlacementState.RotY, PlacementState.Mode);
            PlacementState.CycleMode(-1);
            Assert.Equal(PlacementState.MoveZ, PlacementState.Mode);
            // With nudge off the Move mode is no longer available, so the next frame drops back to
            // spin (RotY).
            Set("2 - Nudge/Enable nudge", "false");
            Do("frame");
            Assert.Equal(PlacementState.RotY, PlacementState.Mode);
        }

        [Fact]
        public void Nudge_ClampsEachAxisToItsOwnLimitAndZeroMeansNone()
        {
            // A limit of 0 switches the up limit off, so 1 m stays; right and forward keep their
            // 0.14 limit and are clamped with their sign, 1 to 0.14 and -1 to -0.14.
            Set("2 - Nudge/Up and down limit (meters)", "0");
            PlacementState.NudgeUp = 1f;
            PlacementState.NudgeRight = 1f;
            PlacementState.NudgeForward = -1f;
            PlacementState.ClampNudge();
            Assert.Equal(new[] { 1f, 0.14f, -0.14f }, new[] { PlacementState.NudgeUp, PlacementState.NudgeRight, PlacementState.NudgeForward });
        }

        [Fact]
        public void TiltFilter_ItemStandsCategoriesInAnyCaseNumbersAndExtraNames()
        {
            GameObject floor = Object.Instantiate(World.Kinds["wood_floor"]), chest = Object.Instantiate(World.Kinds["wood_chest"]);
            // Fresh instances from World.Kinds, not the ghost, are checked first against the
            // default categories.
            Assert.True(PlacementState.CanTilt(Object.Instantiate(World.Kinds["item_stand"])));
            Assert.True(PlacementState.CanTilt(floor));
            Assert.False(PlacementState.CanTilt(chest));
            // Category names match in any case and unknown ones such as nope are skipped, so
            // furniture now admits the chest and leaves out the floor.
            Set("1 - Rotation/Tilt piece categories", "nope, furniture");
            Assert.True(PlacementState.CanTilt(chest));
            Assert.False(PlacementState.CanTilt(floor));
            // A category value outside the named ones is matched by its number.
            chest.GetComponent<Piece>().m_category = (Piece.PieceCategory)100;
            Set("1 - Rotation/Tilt piece categories", "100");
            Assert.True(PlacementState.CanTilt(chest));
            Set("1 - Rotation/Tilt piece categories", "");
            // With no categories only the extra names count, and the spaces around wood_floor do
            // not stop it from matching.
            Set("1 - Rotation/Tilt extra pieces", " wood_floor ");
            Assert.True(PlacementState.CanTilt(floor));
            Assert.False(PlacementState.CanTilt(chest));
        }

        [Fact]
        public void ResetOptions_OffKeepNudgeAfterPlacingAndTiltOnPieceChange_ButNotOnAPieceThatCannotTilt()
        {
            Set("1 - Rotation/Reset tilt when the piece changes", "false");
            Set("2 - Nudge/Reset nudge after placing", "false");
            Do("select wood_floor", "frame");
            PlacementState.TiltSteps = 1;
            PlacementState.NudgeUp = 0.1f;
            // With both resets off, placing keeps the 0.1 nudge and changing to stone_block keeps
            // the tilt step.
            Do("place");
            Assert.Equal(0.1f, PlacementState.NudgeUp);
            Do("select stone_block", "frame");
            Assert.Equal(1, PlacementState.TiltSteps);
            // The chest cannot tilt, so its tilt goes to 0 even with the reset off.
            Do("select wood_chest", "frame");
            Assert.Equal(0, PlacementState.TiltSteps);
        }

        [Fact]
        public void TiltHook_SwitchesTiltOffUnlessExactlyOnePlaceIsFound()
        {
            // The transpiler is invoked by reflection on hand-made instruction lists instead of
            // through a patch.
            MethodInfo transpiler = AccessTools.Method(typeof(UpdatePlacementGhostPatch), "Transpiler");
            var field = new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(Player), "m_placeRotationDegrees"));
            var euler = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Quaternion), "Euler", new[] { typeof(float), typeof(float), typeof(float) }));
            try
            {
                // A lone Euler call with no field load before it counts as 0 places and two
                // field-then-Euler pairs count as 2; either way tilt is switched off and the very
                // list passed in is returned.
                foreach (var code in new[] { new List<CodeInstruction> { euler }, new List<CodeInstruction> { field, euler, field, euler } })
                {
                    PlacementState.TiltHookWorks = true;
                    Assert.Same(code, transpiler.Invoke(null, new object[] { code }));
                    Assert.False(PlacementState.TiltHookWorks);
                }
                Assert.Contains("Tilt hook: expected 1 place in Player.UpdatePlacementGhost, found 2.", Output.ToString());
            }
            finally
            {
                // The flag is static and shared, so it is switched back on for other tests.
                PlacementState.TiltHookWorks = true;
            }
        }

        [Fact]
        public void ConflictCheck_ListsSafeOwnersAndOtherPatchesAndHonoursTheOption()
        {
            // A transpiler under an owner on the known-safe list and a prefix from another owner
            // are both listed, yet neither raises the conflict flag.
            Harmony safe = Foreign("dev.ontrigger.vpo"), prefix = new Harmony("test.prefix"), other = null;
            prefix.Patch(AccessTools.Method(typeof(Player), "UpdatePlacement"), prefix: new HarmonyMethod(typeof(RuleTests), nameof(NoPrefix)));
            try
            {
                ConflictCheck.Run();
                Assert.False(PlacementState.RotationConflict);
                Assert.Contains("dev.ontrigger.vpo (transpiler on Player.UpdatePlacementGhost, known safe), test.prefix (prefix on Player.UpdatePlacement)", Output.ToString());
                other = Foreign("test.foreign");
                // With the option off, even an unknown owner's transpiler leaves the conflict flag
                // off.
                Set("3 - Other/Turn off rotation features if another mod changes rotation", "false");
                ConflictCheck.Run();
                Assert.False(PlacementState.RotationConflict);
            }
            finally
            {
                // other stays null if the test stops before creating it, hence the ?.; the check
                // then runs again so its state matches the cleared patches.
                foreach (Harmony h in new[] { safe, prefix, other }) h?.UnpatchAll(h.Id);
                ConflictCheck.Run();
            }
        }

        /// <summary>
        /// The prefix does nothing: only its presence on UpdatePlacement matters to the check.
        /// </summary>
        private static void NoPrefix()
        {
        }

        [Fact]
        public void RotateRelabel_LeavesRelabelledEmptyOrUnshapedTextAndAnEmptyLabelAlone()
        {
            TMPro.TextMeshProUGUI rotate = World.KeyHints.m_buildRotateKey;
            // Refresh leaves alone text already relabelled, empty text, text with no word before
            // the mspace tag and text without the tag.
            foreach (string text in new[] { "Adjust <mspace=0.6em> RB</mspace>", "", "<mspace=0.6em> RB</mspace>", "Rotate RB" })
            {
                rotate.text = text;
                SnugKeyHints.Refresh();
                Assert.Equal(text, rotate.text);
            }
            rotate.text = "Rotate <mspace=0.6em> RB</mspace>";
            // Setting the label applies at once without a Refresh call; an empty label leaves the
            // text as it is, while Turn replaces the word before the mspace tag.
            Set("3 - Other/Rotate hint label", "");
            Assert.Equal("Rotate <mspace=0.6em> RB</mspace>", rotate.text);
            Set("3 - Other/Rotate hint label", "Turn");
            Assert.Equal("Turn <mspace=0.6em> RB</mspace>", rotate.text);
        }

        [Fact]
        public void SnapCenter_NoneAtAutomaticSnapAndOnTargetsOnlyForTheHeldCenter()
        {
            Do("select stone_block", "frame");
            Piece ghost = Ghost.GetComponent<Piece>();
            Piece target = Object.FindObjectsOfType<Piece>().First(p => p != ghost && p.name == "stone_block(Clone)");
            var points = new List<Transform>();
            int Count(Piece piece)
            {
                points.Clear();
                piece.GetSnapPoints(points);
                return points.Count;
            }
            // With the snap choice as the host leaves it, the stone block ghost has only its four
            // own points.
            Assert.Equal(4, Count(ghost));
            // At choice 0 the ghost gains a fifth point and the placed block does not; at 4, one
            // past the four own points, the target gains one too.
            PlayerFields.ManualSnap(World.Player) = 0;
            Assert.Equal(new[] { 5, 4 }, new[] { Count(ghost), Count(target) });
            PlayerFields.ManualSnap(World.Player) = 4;
            Assert.Equal(5, Count(target));
            // A target in the Furniture category gets no extra point even at choice 4.
            target.m_category = Piece.PieceCategory.Furniture;
            Assert.Equal(4, Count(target));
        }

        [Fact]
        public void ReservedStrip_SkipsNamedElementsLooksIntoScreenWideOnesAndLogsOnce()
        {
            // QuickSlots is 40 high and anchored at the bottom middle at y 30; with a middle pivot
            // its bottom edge is at 10, so it must rise 85 - 10 = 75 to clear the strip.
            var slots = (RectTransform)new GameObject("QuickSlots", typeof(RectTransform)).transform;
            slots.SetParent(World.Hud.m_buildHud.transform, false);
            slots.anchorMin = slots.anchorMax = new Vector2(0.5f, 0f);
            slots.sizeDelta = new Vector2(400f, 40f);
            slots.anchoredPosition = new Vector2(0f, 30f);
            // Chat is on the never-move list, so it stays at 130.
            Set("6 - Reserved strip/Never move these", "Chat");
            Set("6 - Reserved strip/Log moved elements", "true");
            Do("select wood_floor", "frame 3");
            Assert.Equal(130f, Element("Chat").anchoredPosition.y);
            Assert.Equal(30f + 75f, slots.anchoredPosition.y);
            // BuildHud itself stays put while the QuickSlots inside it moves, as the logged path
            // Hud/BuildHud/QuickSlots shows.
            Assert.Equal(0f, ((RectTransform)World.Hud.m_buildHud.transform).anchoredPosition.y);
            // Three frames run, yet the move is logged once.
            Assert.Single(Regex.Matches(Output.ToString(), @"moved QuickSlots \(Hud/BuildHud/QuickSlots\) up by 75"));
        }

        [Fact]
        public void HudLayout_SettingsSwitchedOffGiveTheGameLayoutBack()
        {
            // With all four layout options off the HUD keeps the values it has without the
            // plug-in: Stamina at 48, the hint bar at x 110, the build panel at 220 and piece
            // health shown.
            Set("6 - Reserved strip/Reserve bottom strip", "false");
            Set("7 - Hint bar/Center hint bar", "false");
            Set("8 - Build panel/Move build panel above the strip", "false");
            Set("8 - Build panel/Hide piece health while placing", "false");
            Do("look 0 0.5 2", "select wood_floor", "frame 2");
            Assert.Equal(48f, Element("Stamina").anchoredPosition.y);
            Assert.Equal(110f, World.KeyHints.m_buildHints.GetComponent<RectTransform>().anchoredPosition.x);
            Assert.Equal(220f, World.Hud.m_buildSelection.anchoredPosition.y);
            Assert.True(World.Hud.m_pieceHealthRoot.gameObject.activeSelf);
        }
    }
}
