/*
 * Harmony patches on the game's Player placement code add tilt, nudge and snap-to-center to the
 * building ghost, and extra lines to the key hint panel. SetupPlacementGhost resets per-piece
 * state when the ghost changes kind. The UpdatePlacementGhost transpiler splices
 * PlacementState.ApplyTilt in after the rotation is built, and its postfix shifts the finished
 * ghost by the nudge offsets. CopyPiece reads yaw and tilt back from the piece under the camera,
 * and PlacePiece can clear the nudge. On each Player.Awake, ConflictCheck looks at other mods'
 * patches on the placement methods and sets PlacementState.RotationConflict. SnapCenter and
 * SnugKeyHints read the Plugin config and the shared PlacementState, and the hint lines are
 * refreshed whenever that state changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObdaNia
{
    /// <summary>
    /// The patch targets the private UpdatePlacementGhost by name, so Harmony resolves it at patch
    /// time.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class UpdatePlacementGhostPatch
    {
        // after the Quaternion.Euler call that reads the rotation degrees: tilt the ghost
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // The instructions are copied into a list so the loop can insert into them, while the
            // untouched enumerable stays available to return on a mismatch.
            var code = new List<CodeInstruction>(instructions);
            var field = AccessTools.Field(typeof(Player), "m_placeRotationDegrees");
            // The three-float overload is asked for explicitly, because Quaternion.Euler also has
            // a Vector3 overload.
            var euler = AccessTools.Method(typeof(Quaternion), nameof(Quaternion.Euler), new[] { typeof(float), typeof(float), typeof(float) });
            // The call is emitted right after Euler with no extra loads, so for the following IL
            // to stay valid ApplyTilt must take the Quaternion on the stack and leave a Quaternion
            // in its place.
            var apply = AccessTools.Method(typeof(PlacementState), nameof(PlacementState.ApplyTilt));
            var patched = 0;
            for (var i = 0; i < code.Count; i++)
            {
                if (!code[i].Calls(euler))
                {
                    continue;
                }
                var touchesTheField = false;
                // Only the ten instructions before the call are searched, clamped at index 0, so
                // Euler at index 4 scans 0 to 3 and Euler at index 30 scans 20 to 29; this
                // separates the rotation-building Euler from any other Euler call in the method.
                for (var k = Math.Max(0, i - 10); k < i; k++)
                {
                    if (code[k].LoadsField(field))
                    {
                        touchesTheField = true;
                        break;
                    }
                }
                if (!touchesTheField)
                {
                    continue;
                }
                code.Insert(i + 1, new CodeInstruction(OpCodes.Call, apply));
                patched++;
                // Skips over the call just inserted so the loop does not examine it again.
                i++;
            }
            // Tilt counts as working only when exactly one site matched; zero or several matches
            // both leave it off.
            PlacementState.TiltHookWorks = patched == 1;
            if (patched != 1)
            {
                Plugin.Log.LogWarning(
                    "Tilt hook: expected 1 place in Player.UpdatePlacementGhost, found " +
                    patched +
                    ". Tilt is switched off (spin step and nudge still work). The game or another mod may have changed that method.");
                // Returning the original sequence means the game method runs wholly unmodified,
                // not half-patched.
                return instructions;
            }
            return code;
        }

        // runs after the vanilla method, so the ghost position is final: nudge it
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(Player __instance)
        {
            // Skips all work when nudge is off or all three offsets are zero, so an unnudged ghost
            // is left exactly where the game put it.
            if (!Plugin.EnableNudge.Value || (PlacementState.NudgeRight == 0f && PlacementState.NudgeUp == 0f && PlacementState.NudgeForward == 0f))
            {
                return;
            }
            var ghost = PlayerFields.Ghost(__instance);
            if (ghost == null || !ghost.activeInHierarchy)
            {
                return;
            }
            var ghostTransform = ghost.transform;
            // Forward is flattened onto the horizontal plane, so a forward nudge moves level even
            // on a tilted ghost; when the ghost points nearly straight up or down the projection
            // is shorter than 0.1 (squared under 0.01), and the ghost's up axis is projected
            // instead.
            var forward = Vector3.ProjectOnPlane(ghostTransform.forward, Vector3.up);
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = Vector3.ProjectOnPlane(ghostTransform.up, Vector3.up);
            }
            forward = forward.normalized;
            // Right uses the ghost's own right axis, up uses world up and forward the flattened
            // axis; for example NudgeUp 0.5 always lifts the ghost by 0.5 world units, whatever
            // its tilt.
            ghostTransform.position += ghostTransform.right * PlacementState.NudgeRight
                                     + Vector3.up * PlacementState.NudgeUp
                                     + forward * PlacementState.NudgeForward;
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class PlacePiecePatch
    {
        private static void Postfix()
        {
            // Clears the nudge after every placement only when the config option asks for it.
            if (Plugin.ResetNudgeAfterPlacing.Value)
            {
                PlacementState.ResetNudge();
            }
        }
    }

    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    internal static class SetupPlacementGhostPatch
    {
        /// <summary>
        /// Holds the name of the last ghost seen; it starts null, so the first named ghost counts
        /// as a change.
        /// </summary>
        private static string _lastName;

        private static void Postfix(Player __instance)
        {
            var ghost = PlayerFields.Ghost(__instance);
            var name = ghost != null ? ghost.name : null;
            // Comparing names means repeated setup calls for the same piece keep their nudge and
            // tilt, while switching pieces resets them; having no ghost twice in a row (null
            // equals null) changes nothing.
            if (name != _lastName)
            {
                _lastName = name;
                PlacementState.ResetNudge();
                // every fresh ghost starts in the same mode
                PlacementState.SetMode(PlacementState.RotY, false);
                if (Plugin.ResetTiltOnPieceChange.Value)
                {
                    PlacementState.TiltSteps = 0;
                    PlacementState.RollSteps = 0;
                }
            }
            // TiltAllowed is re-evaluated on every setup call, not only when the piece changes.
            PlacementState.TiltAllowed = PlacementState.CanTilt(ghost);
            if (PlacementState.PendingTilt.HasValue)
            {
                // frame after Copy-tilt: adopt the tilt once the picked piece is in hand (0 if it can't tilt)
                PlacementState.TiltSteps = PlacementState.TiltAllowed ? PlacementState.PendingTilt.Value : 0;
                PlacementState.PendingTilt = null;
            }
            else if (!PlacementState.TiltAllowed)
            {
                // A ghost that cannot tilt has both tilt and roll cleared even when the piece kind
                // did not change.
                PlacementState.TiltSteps = 0;
                PlacementState.RollSteps = 0;
            }
            // The hint lines depend on the mode and tilt state just set, so they are refreshed
            // here.
            SnugKeyHints.Refresh();
        }

        /// <summary>
        /// Exposes the stored ghost name through StripClone, for comparison against placed pieces.
        /// </summary>
        internal static string LastGhostName => PlacementState.StripClone(_lastName);
    }

    [HarmonyPatch(typeof(Player), "CopyPiece")]
    internal static class CopyPiecePatch
    {
        private static void Postfix(Player __instance, bool __result)
        {
            // the game already applied its rotation logic: what remains is ours
            if (!__result || !PlacementState.RotationActive || !Plugin.EnableTilt.Value || !Plugin.CopyTilt.Value)
            {
                return;
            }
            try
            {
                // The camera ray below needs the game camera, so copying tilt is skipped while it
                // does not exist.
                if (GameCamera.instance == null)
                {
                    return;
                }
                var camera = GameCamera.instance.transform;
                RaycastHit hit;
                // Casts 50 units along the camera's forward axis with the player's remove-ray mask
                // to find the placed piece being copied.
                if (!Physics.Raycast(camera.position, camera.forward, out hit, 50f, (int)RemoveMask.GetValue(__instance)))
                {
                    return;
                }
                var piece = hit.collider.GetComponentInParent<Piece>();
                if (piece == null)
                {
                    return;
                }
                var rot = piece.transform.rotation;
                // yaw
                var yaw = Mathf.Atan2(-(rot * Vector3.right).z, (rot * Vector3.right).x) * Mathf.Rad2Deg;
                // tilt: the piece's up axis after removing its yaw
                var up = Quaternion.Euler(0f, -yaw, 0f) * (rot * Vector3.up);
                // Pitch is the lean of the unyawed up axis toward +Z; an upright piece gives
                // atan2(0, 1) = 0, and one leaning 30 degrees toward +Z gives 30.
                var pitch = Mathf.Atan2(up.z, up.y) * Mathf.Rad2Deg;
                var stepDegrees = Plugin.YStepDegrees.Value;
                // The rotation field holds whole steps, not degrees: yaw 90 with a 22.5 degree
                // step gives 4; Math.Round rounds halves to even, so 2.5 steps becomes 2.
                var snappedYaw = (int)Math.Round(yaw / stepDegrees);
                RotationField.SetValue(__instance, snappedYaw);
                // Roll is not read from the copied piece; it is always cleared.
                PlacementState.RollSteps = 0;
                var snappedPitch = (int)Math.Round(pitch / Plugin.TiltStepDegrees.Value);
                // Pieces are compared by their StripClone names, so a placed copy matches the
                // ghost of its own kind.
                if (PlacementState.StripClone(piece.gameObject.name) == SetupPlacementGhostPatch.LastGhostName)
                {
                    // placed piece of the same kind: the ghost is already in hand
                    PlacementState.TiltSteps = PlacementState.TiltAllowed ? snappedPitch : 0;
                }
                else
                {
                    // different piece kind, not loaded yet: keep the pointed-at values, the ghost
                    // setup adopts them once the new piece is in hand
                    PlacementState.PendingTilt = snappedPitch;
                }
            }
            catch (Exception exc)
            {
                // Any failure only logs a warning; the game's own copy result stands.
                Plugin.Log.LogWarning("Copy tilt failed: " + exc.Message);
            }
        }

        /// <summary>
        /// The player's private fields are looked up by name once, when the class is first used.
        /// </summary>
        private static readonly FieldInfo RemoveMask = AccessTools.Field(typeof(Player), "m_removeRayMask");
        private static readonly FieldInfo EyeField = AccessTools.Field(typeof(Player), "m_eye");
        private static readonly FieldInfo MaxDistField = AccessTools.Field(typeof(Player), "m_maxPlaceDistance");
        private static readonly FieldInfo RotationField = AccessTools.Field(typeof(Player), "m_placeRotation");
    }

    internal static class ConflictCheck
    {
        /// <summary>
        /// Both placement methods are checked, because either can rewrite the rotation.
        /// </summary>
        private static readonly string[] Methods = { "UpdatePlacementGhost", "UpdatePlacement" };

        // transpilers we know never write the placement rotation
        private static readonly string[] SafeTranspilerOwners =
        {
            "dev.ontrigger.vpo",
            "radamanto.Plantations"
        };

        /// <summary>
        /// Starts empty, and no report is ever empty, so the first report is always logged.
        /// </summary>
        private static string _lastReport = "";

        internal static void Run()
        {
            try
            {
                var writers = new List<string>();
                var watchers = new List<string>();
                foreach (var name in Methods)
                {
                    var method = AccessTools.Method(typeof(Player), name);
                    // A method that is not found, or has no patches, gives null here and is
                    // skipped.
                    var info = method == null ? null : Harmony.GetPatchInfo(method);
                    if (info == null)
                    {
                        continue;
                    }
                    foreach (var p in info.Transpilers)
                    {
                        // Patches with this plugin's own id are ignored.
                        if (p.owner == Plugin.PluginGuid)
                        {
                            continue;
                        }
                        // Any foreign transpiler not on the known list counts as a writer;
                        // prefixes and postfixes below are only ever listed as watchers, never as
                        // a conflict.
                        if (Array.IndexOf(SafeTranspilerOwners, p.owner) >= 0)
                        {
                            watchers.Add(p.owner + " (transpiler on Player." + name + ", known safe)");
                        }
                        else
                        {
                            writers.Add(p.owner + " (transpiler on Player." + name + ")");
                        }
                    }
                    foreach (var p in info.Prefixes)
                    {
                        if (p.owner != Plugin.PluginGuid)
                        {
                            watchers.Add(p.owner + " (prefix on Player." + name + ")");
                        }
                    }
                    foreach (var p in info.Postfixes)
                    {
                        if (p.owner != Plugin.PluginGuid)
                        {
                            watchers.Add(p.owner + " (postfix on Player." + name + ")");
                        }
                    }
                }
                // With the option off, writers are ignored and RotationConflict is forced to
                // false.
                var conflict = Plugin.ConflictCheckEnabled.Value && writers.Count > 0;
                PlacementState.RotationConflict = conflict;
                var report = conflict
                    ? "Another mod rewrites the placement rotation code: " + string.Join(", ", writers.ToArray()) +
                      ". Spin step and tilt are switched off; nudge still works. Remove one of the mods, or set the conflict option in the config to false to force Snug Fit on."
                    : watchers.Count > 0
                        ? "Other mods also patch placement (no rotation rewrite, so no conflict assumed): " + string.Join(", ", watchers.ToArray())
                        : "No other mod patches the placement code.";
                // Logs only when the text changes, so the check rerunning on every Player.Awake
                // does not repeat the same line.
                if (report != _lastReport)
                {
                    _lastReport = report;
                    if (conflict)
                    {
                        Plugin.Log.LogWarning(report);
                    }
                    else
                    {
                        Plugin.Log.LogInfo(report);
                    }
                }
                // The conflict flag changes which features are active, so the hint lines are
                // refreshed.
                SnugKeyHints.Refresh();
            }
            catch (Exception exc)
            {
                Plugin.Log.LogWarning("Conflict check failed: " + exc.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class PlayerAwakeConflictPatch
    {
        /// <summary>
        /// Reruns the conflict check each time a Player wakes.
        /// </summary>
        private static void Postfix() => ConflictCheck.Run();
    }

    internal static class SnapCenter
    {
        internal static readonly FieldInfo GhostField = AccessTools.Field(typeof(Player), "m_placementGhost");
        internal static readonly FieldInfo ManualField = AccessTools.Field(typeof(Player), "m_manualSnapPoint");
        /// <summary>
        /// Caches the center point created for each piece or ghost, keyed by its GameObject
        /// instance id.
        /// </summary>
        private static readonly Dictionary<int, Transform> Points = new Dictionary<int, Transform>();

        internal static bool Applies(GameObject go)
        {
            // A piece takes the center point only when the feature is on and it matches the
            // configured categories or extra piece list.
            return Plugin.EnableSnapCenter.Value && go != null &&
                PlacementState.SnapFilter.Matches(go, Plugin.SnapCenterCategories.Value, Plugin.SnapCenterExtraPieces.Value);
        }

        // the game's own walk only lists points directly under the piece, like the vanilla one
        internal static int RealPointCount(GameObject go)
        {
            // Only direct children tagged snappoint are counted; deeper ones are not, which keeps
            // the count equal to the ghost's real list length.
            var count = 0;
            var t = go.transform;
            for (var i = 0; i < t.childCount; i++)
            {
                if (t.GetChild(i).CompareTag("snappoint"))
                {
                    count++;
                }
            }
            return count;
        }

        internal static Transform GetPoint(Piece piece, bool forGhost)
        {
            var id = piece.gameObject.GetInstanceID();
            Transform t;
            // Unity reports a destroyed Transform as equal to null, so a stale cache entry falls
            // through and is rebuilt.
            if (Points.TryGetValue(id, out t) && t != null)
            {
                return t;
            }
            // pieces (and ghosts) are destroyed under the game without telling us
            if (Points.Count > 3000)
            {
                var gone = new List<int>();
                foreach (var kv in Points)
                {
                    if (kv.Value == null)
                    {
                        gone.Add(kv.Key);
                    }
                }
                foreach (var id2 in gone)
                {
                    Points.Remove(id2);
                }
            }
            Bounds bounds;
            if (!LocalBounds(piece.transform, out bounds))
            {
                // A piece with no rendered mesh gets no center point, and the caller adds nothing.
                return null;
            }
            var go = new GameObject(forGhost ? "Center" : "EP_Center");
            // Parenting with worldPositionStays false lets the root-space bounds center be used
            // directly as local position, and the point is destroyed along with the piece.
            go.transform.SetParent(piece.transform, false);
            go.transform.localPosition = bounds.center;
            Points[id] = go.transform;
            return go.transform;
        }

        // union of the piece's visible meshes in its root space, so the same code works for pieces and ghosts
        private static bool LocalBounds(Transform root, out Bounds bounds)
        {
            // Starts as an empty box; the first corner replaces it below so the local origin is
            // not pulled into the union.
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            var any = false;
            // Passing false leaves out inactive children, so hidden meshes do not widen the
            // bounds.
            var filters = root.GetComponentsInChildren<MeshFilter>(false);
            foreach (var f in filters)
            {
                // A mesh counts only when it has a mesh and a MeshRenderer on the same object.
                if (f == null || f.sharedMesh == null || f.GetComponent<MeshRenderer>() == null)
                {
                    continue;
                }
                var mb = f.sharedMesh.bounds;
                var c = mb.center;
                var e = mb.extents;
                for (var i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z, covering all 8 box
                    // corners; i = 5 (binary 101) gives (+x, -y, +z).
                    var v = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    // Each corner goes through world space into root space, so child scales and
                    // rotations are folded in.
                    var p = root.InverseTransformPoint(f.transform.TransformPoint(v));
                    if (!any)
                    {
                        bounds = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        bounds.Encapsulate(p);
                    }
                }
            }
            return any;
        }
    }

    // the game builds this list for the current target piece; the ghost's list gets the center,
    // and only when every real snap point was accepted (lists stay aligned, nothing runs short)
    [HarmonyPatch]
    internal static class PieceGetSnapPointsPatch
    {
        private static MethodBase TargetMethod()
        {
            // Selects the overload that fills a caller-supplied list, which the postfix then
            // appends to.
            return AccessTools.Method(typeof(Piece), "GetSnapPoints", new[] { typeof(List<Transform>) });
        }

        private static bool Prepare()
        {
            // Returning false makes Harmony skip this patch, so a missing method only switches the
            // feature off.
            if (TargetMethod() == null)
            {
                Plugin.Log.LogWarning("Snap center: Piece.GetSnapPoints(List<Transform>) not found, snap center is switched off.");
                return false;
            }
            return true;
        }

        private static void Postfix(Piece __instance, List<Transform> points)
        {
            if (!Plugin.EnableSnapCenter.Value || __instance == null || points == null)
            {
                return;
            }
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            var ghost = PlayerFields.Ghost(player);
            if (ghost == null)
            {
                return;
            }
            var snapIndex = PlayerFields.ManualSnap(player);
            // Nothing is added when the player's manual snap index is -1.
            if (snapIndex == -1)
            {
                return;
            }
            // The ghost's own list always gets its center appended after its real points, whenever
            // the ghost qualifies.
            if (ReferenceEquals(__instance.gameObject, ghost))
            {
                if (!SnapCenter.Applies(ghost))
                {
                    return;
                }
                var gp = SnapCenter.GetPoint(__instance, true);
                if (gp != null)
                {
                    points.Add(gp);
                }
            }
            else
            {
                // The target gets a center only when the manual index equals the ghost's real
                // point count, which is the slot of the ghost's appended center; a ghost with 4
                // real points has its center at index 4. Both pieces must qualify.
                if (!SnapCenter.Applies(ghost) || snapIndex != SnapCenter.RealPointCount(ghost) ||
                    !SnapCenter.Applies(__instance.gameObject))
                {
                    return;
                }
                var tp = SnapCenter.GetPoint(__instance, false);
                if (tp != null)
                {
                    points.Add(tp);
                }
            }
        }
    }

    // vanilla ghost-line labels, copied as templates
    [HarmonyPatch(typeof(KeyHints), "Start")]
    internal static class KeyHintsStartPatch
    {
        private static void Postfix(KeyHints __instance)
        {
            // Both additions are built when the vanilla hint panel starts, from its existing
            // labels.
            SnugKeyHints.Create(__instance);
            HudStrip.Attach(__instance);
        }
    }

    // keep the rotate label matched to the gamepad prompt style
    [HarmonyPatch(typeof(KeyHints), "SetGamepadRotateText")]
    internal static class KeyHintsRotateTextPatch
    {
        /// <summary>
        /// Re-applies the rotate label after the game rewrites the gamepad rotate text.
        /// </summary>
        private static void Postfix() => SnugKeyHints.Refresh();
    }

    internal static class SnugKeyHints
    {
        /// <summary>
        /// The gamepad labels stay null until Create runs, and Refresh does nothing until then.
        /// </summary>
        private static TextMeshProUGUI _mode;
        private static TextMeshProUGUI _nudge;
        private static TextMeshProUGUI _rotateGp;
        private static TextMeshProUGUI _rotateKb;
        // keyboard rows: per row the label text and key-names text, uppercase vanilla clone
        private static readonly List<TextMeshProUGUI[]> _kbRows = new List<TextMeshProUGUI[]>();
        /// <summary>
        /// Holds each keyboard row's root object at the same index as its texts in _kbRows.
        /// </summary>
        private static readonly List<GameObject> _kbRoots = new List<GameObject>();

        // the new gamepad lines go above the topmost text line of the vanilla group
        internal static void Create(KeyHints hints)
        {
            try
            {
                var rotateLabel = hints.m_buildRotateKey;
                if (rotateLabel == null)
                {
                    Plugin.Log.LogWarning("Key hints: vanilla rotate line not found, no hint lines added.");
                    return;
                }
                var group = rotateLabel.transform.parent;
                // When the parent has a LayoutGroup, it places the clones itself, and Clone leaves
                // their positions alone.
                var laidOut = group != null && group.GetComponent<LayoutGroup>() != null;
                var baseY = rotateLabel.rectTransform.anchoredPosition.y;
                var topY = baseY;
                var bottomY = baseY;
                var lineCount = 0;
                if (group != null)
                {
                    // Scans the sibling text lines to find the highest and lowest y, starting from
                    // the rotate label's own y.
                    foreach (Transform t in group)
                    {
                        if (t.GetComponent<TextMeshProUGUI>() == null)
                        {
                            continue;
                        }
                        var y = ((RectTransform)t).anchoredPosition.y;
                        topY = Mathf.Max(topY, y);
                        bottomY = Mathf.Min(bottomY, y);
                        lineCount++;
                    }
                }
                // The line step is the rotate label's height, falling back to 24 when that height
                // is 1 or less.
                var step = rotateLabel.rectTransform.rect.height > 1f ? rotateLabel.rectTransform.rect.height : 24f;
                Plugin.Log.LogInfo("Key hints: parent " + (group != null ? group.name : "none") + ", layout group " + laidOut +
                    ", " + lineCount + " text lines, y from " + bottomY + " to " + topY + ", line height " + step + ".");
                _rotateGp = rotateLabel;
                // New lines stack above the topmost line: with topY 100 and step 24, Mode sits at
                // 124 and Nudge at 148.
                _mode = Clone(rotateLabel, "EP_SnugTiltHint", laidOut, topY + step * 1);
                _nudge = Clone(rotateLabel, "EP_SnugNudgeHint", laidOut, topY + step * 2);
                CreateKeyboardRows(hints);
                Refresh();
            }
            catch (Exception exc)
            {
                Plugin.Log.LogWarning("Key hints: could not add lines: " + exc.Message);
            }
        }

        // copies of the keyboard hint row "Remove", added to the same group.
        // Every row carries the vanilla pair shape: label text left, key names right.
        private static void CreateKeyboardRows(KeyHints hints)
        {
            // Clearing first keeps a repeated Start from leaving stale rows behind.
            _kbRows.Clear();
            _kbRoots.Clear();
            if (hints.m_buildMenuHintsKB == null || hints.m_buildMenuHintsKB.Length == 0 || hints.m_buildMenuHintsKB[0] == null)
            {
                Plugin.Log.LogWarning("Key hints: no keyboard hint rows found.");
                return;
            }
            // find the "Remove" row by name, first in the group, then in the array; else the last row
            GameObject remove = null;
            // The first row's parent is searched for a child named Remove before falling back to
            // the array.
            var parent = hints.m_buildMenuHintsKB[0].transform.parent;
            var named = parent != null ? parent.Find("Remove") : null;
            if (named != null)
            {
                remove = named.gameObject;
            }
            if (remove == null)
            {
                foreach (var row in hints.m_buildMenuHintsKB)
                {
                    if (row != null && row.name == "Remove")
                    {
                        remove = row;
                        break;
                    }
                }
            }
            if (remove == null)
            {
                // Falls back to the last array entry, which was checked for null only when it is
                // also the first.
                remove = hints.m_buildMenuHintsKB[hints.m_buildMenuHintsKB.Length - 1];
                Plugin.Log.LogWarning("Key hints: Remove row not found, copying " + remove.name + " instead.");
            }
            // log every text component of the sample row with its text and font size
            parent = remove.transform.parent;
            foreach (var tm in remove.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                Plugin.Log.LogInfo("Key hints sample " + remove.name + ": text '" + tm.name + "' under '" + tm.transform.parent.name +
                    "', size " + tm.fontSize + ", text '" + tm.text + "'.");
            }
            // the whole row group
            var rows = new System.Text.StringBuilder();
            rows.Append("Key hints keyboard group: parent ").Append(parent.name).Append(", rows:");
            foreach (Transform child in parent)
            {
                rows.Append(" [").Append(child.name).Append(" tmp=").Append(child.GetComponentsInChildren<TextMeshProUGUI>(true).Length).Append("]");
            }
            Plugin.Log.LogInfo(rows.ToString());
            _rotateKb = null;
            foreach (Transform child in parent)
            {
                // Matches case-insensitively; if several children match, the last one is kept.
                if (child.name.ToLowerInvariant() == "rotate")
                {
                    _rotateKb = child.GetComponentInChildren<TextMeshProUGUI>(true);
                    Plugin.Log.LogInfo("Key hints vanilla rotate row text: '" + (_rotateKb != null ? _rotateKb.text : "none") + "'.");
                }
            }
            // one extra row: Mode (modifier + scroll)
            foreach (var key in new[] { "EP_SnugKbMode" })
            {
                // Each clone goes under the same parent as the sample row, so it joins that row
                // group.
                var row = UnityEngine.Object.Instantiate(remove, parent);
                row.name = key;
                var tms = OrderLabelKey(row);
                _kbRows.Add(tms);
                _kbRoots.Add(row);
            }
        }

        // label first, key names second, whatever the order in the row; found by name,
        // else by nesting, else the last one is the key
        private static TextMeshProUGUI[] OrderLabelKey(GameObject row)
        {
            // Inactive texts are included, so a hidden part still counts.
            var tms = row.GetComponentsInChildren<TextMeshProUGUI>(true);
            if (tms.Length < 2)
            {
                // With fewer than two texts, the array is returned as is, and SetKeyboardRow
                // writes everything into the single text.
                return tms;
            }
            TextMeshProUGUI key = null;
            foreach (var t in tms)
            {
                // The first text whose object name contains key, in any case, becomes the key
                // part.
                if (t.name.ToLowerInvariant().Contains("key"))
                {
                    key = t;
                    break;
                }
            }
            if (key == null)
            {
                foreach (var t in tms)
                {
                    // Otherwise the first text nested below the row's direct children is taken as
                    // the key.
                    if (t.transform.parent != row.transform)
                    {
                        key = t;
                        break;
                    }
                }
            }
            if (key == null)
            {
                key = tms[tms.Length - 1];
            }
            // The label is whichever of the first two texts is not the key; for [Key, Label] the
            // key is index 0 and the label index 1.
            var label = ReferenceEquals(tms[0], key) ? tms[1] : tms[0];
            return new[] { label, key };
        }

        private static void SetKeyboardRow(int index, bool visible, string label, string keys)
        {
            // Rows that were never created, or are missing, are skipped quietly.
            if (index >= _kbRows.Count || _kbRows[index] == null || _kbRows[index].Length == 0 || _kbRows[index][0] == null)
            {
                return;
            }
            var tms = _kbRows[index];
            if (_kbRoots[index] != null)
            {
                _kbRoots[index].SetActive(visible);
            }
            foreach (var tm in tms)
            {
                if (tm != null)
                {
                    // Wrapping is turned off so longer labels and key names stay on one line.
                    tm.enableWordWrapping = false;
                }
            }
            if (tms.Length >= 2)
            {
                tms[0].text = label;
                tms[1].text = keys;
            }
            else
            {
                // A single-text row gets the label and keys joined, with the keys in a monospaced
                // span like the gamepad lines.
                tms[0].text = label + " <mspace=0.6em> " + keys + "</mspace>";
            }
        }

        private static TextMeshProUGUI Clone(TextMeshProUGUI template, string name, bool laidOut, float y)
        {
            var go = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent);
            go.name = name;
            // Without a layout group, the clone keeps the template's x and only its y is set.
            if (!laidOut)
            {
                var rt = go.GetComponent<RectTransform>();
                rt.anchoredPosition = new Vector2(template.rectTransform.anchoredPosition.x, y);
            }
            return go.GetComponent<TextMeshProUGUI>();
        }

        internal static void Refresh()
        {
            // Does nothing before Create has made the labels, or while the mode key config entry
            // is missing.
            if (_mode == null || _nudge == null || Plugin.ModeKey == null)
            {
                return;
            }
            // The Mode line shows when either tilt or nudge is on; the Nudge line only when nudge
            // is on.
            var show = Plugin.ShowKeyHints.Value && (Plugin.EnableTilt.Value || Plugin.EnableNudge.Value);
            var showNudge = Plugin.ShowKeyHints.Value && Plugin.EnableNudge.Value;
            _mode.gameObject.SetActive(show);
            _nudge.gameObject.SetActive(showNudge);
            _mode.text = "Mode <mspace=0.6em> Alt + Rotate</mspace>";
            _nudge.text = "Nudge <mspace=0.6em> Alt + R Stick</mspace>";
            // clone keyboard row: "Mode <modifier + wheel>"
            var kbModeKeys = KeyName(Plugin.ModeKey.Value) + " + Scroll";
            SetKeyboardRow(0, show, "Mode", kbModeKeys);
            // Both the gamepad and keyboard rotate lines get the configured action word.
            RelabelRotate(_rotateGp);
            RelabelRotate(_rotateKb);
        }

        // the vanilla rotate text keeps its own key part, only the action word before it changes
        private static void RelabelRotate(TextMeshProUGUI tm)
        {
            if (tm == null || Plugin.RotateHintLabel == null)
            {
                return;
            }
            var want = Plugin.RotateHintLabel.Value;
            if (string.IsNullOrEmpty(want) || string.IsNullOrEmpty(tm.text))
            {
                return;
            }
            // Text with no mspace tag, or with the tag at position 0 (no action word in front), is
            // left alone.
            var open = tm.text.IndexOf("<mspace", StringComparison.Ordinal);
            if (open <= 0)
            {
                return;
            }
            // Skips text that already starts with the wanted word, so repeated refreshes change
            // nothing.
            if (tm.text.StartsWith(want + " ", StringComparison.Ordinal))
            {
                return;
            }
            // Keeps everything from the tag on: with the wanted word Spin, "Rotate <mspace=0.6em>
            // X</mspace>" becomes "Spin <mspace=0.6em> X</mspace>".
            tm.text = want + " " + tm.text.Substring(open);
        }

        private static string KeyName(KeyCode k)
        {
            // Arrow, Shift and Control keys get short names; any other key prints its enum name,
            // such as LeftAlt.
            switch (k)
            {
                case KeyCode.LeftArrow: return "Left";
                case KeyCode.RightArrow: return "Right";
                case KeyCode.UpArrow: return "Up";
                case KeyCode.DownArrow: return "Down";
                case KeyCode.LeftShift: return "Shift";
                case KeyCode.RightShift: return "R-Shift";
                case KeyCode.LeftControl: return "Ctrl";
                case KeyCode.RightControl: return "R-Ctrl";
                default: return k.ToString();
            }
        }
    }
}
