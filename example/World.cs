/*
 * Builds a scripted scene around a loaded plug-in and drives it one command line at a time.
 * LoadPlugin attaches the plug-in, then the constructor makes the scene and records every root
 * object in _roots for Dispose. Do hands each line to Run, which turns it into ZInput key, button,
 * pad, stick and scroll states, config edits or frames. Frame advances the engine by FrameStep and
 * prints the state read through PlayerFields and PlacementState. Input stays set until changed, so
 * Press and scroll clear what they set after their frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ObdaNia.Example
{
    // The host's part, as the mod loader and the game would do it: loads the plug-in, builds a small
    // world (ground, camera, player, HUD with key hints, piece kinds, placed pieces), and turns
    // command lines into input and frames, printing what happens.
    public sealed class World : IDisposable
    {
        /// <summary>
        /// Every Frame passes this as deltaTime, so 20 frames make one second of Time.unscaledTime.
        /// </summary>
        public const float FrameStep = 0.05f;
        /// <summary>
        /// Pieces and their model children sit on layer 10; the player's remove mask is 1 &lt;&lt;
        /// 10 = 1024, so a raycast with it sees piece colliders and never the ground, which stays
        /// on layer 0.
        /// </summary>
        public const int PieceLayer = 10;
        /// <summary>
        /// Numbers in commands and output use the invariant culture, so 0.5 is read and written
        /// with a dot on any machine.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private readonly BaseUnityPlugin _plugin;
        private readonly List<GameObject> _roots = new List<GameObject>();
        /// <summary>
        /// Piece prefabs by name, filled by Kind and looked up for the placed pieces and by select.
        /// </summary>
        public readonly Dictionary<string, GameObject> Kinds = new Dictionary<string, GameObject>();
        public readonly Player Player;
        public readonly Hud Hud;
        public readonly KeyHints KeyHints;
        public readonly Transform Camera;

        // As the loader does: the [BepInPlugin] type of the plug-in's assembly, added to a GameObject
        // (Awake now, Start before the first frame). Its config file lies under BepInEx/config.
        public static BaseUnityPlugin LoadPlugin()
        {
            // First throws InvalidOperationException when no type carries the attribute; the
            // BaseUnityPlugin constructor reads that attribute for its log name and config path,
            // so only such a type will work here.
            Type type = Assembly.Load("ObdaNia").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            // The plug-in's object is not recorded in _roots, so Dispose leaves it alone.
            return (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
        }

        public World(BaseUnityPlugin plugin)
        {
            _plugin = plugin;
            // A 200 by 1 by 200 box centred 0.5 below the origin, so its top face is y = 0.
            var ground = Root("Ground", typeof(Collider)).GetComponent<Collider>();
            ground.center = new Vector3(0f, -0.5f, 0f);
            ground.size = new Vector3(200f, 1f, 200f);
            Camera = Root("Main Camera", typeof(GameCamera)).transform;
            Camera.position = new Vector3(0f, 2f, -2f);
            Look(new Vector3(0f, 0f, 0f));

            // The holder is inactive, so the kinds under it are skipped by frames, raycasts and
            // FindObjectsOfType; a clone gets no parent and keeps its own active flag, so it is
            // live.
            GameObject prefabs = Root("Prefabs");
            prefabs.SetActive(false);
            // The last argument is the snap-point offset: 1 puts the floor's points at its 2 by 2
            // corners, (±1, 0, ±1), 0.5 does the same for the 1 by 1 block, and 0 gives chest and
            // stand none.
            Kind(prefabs, "wood_floor", Piece.PieceCategory.BuildingWorkbench, new Vector3(2f, 0.2f, 2f), 1f);
            Kind(prefabs, "stone_block", Piece.PieceCategory.BuildingStonecutter, new Vector3(1f, 1f, 1f), 0.5f);
            Kind(prefabs, "wood_chest", Piece.PieceCategory.Furniture, new Vector3(1f, 0.8f, 0.6f), 0f);
            Kind(prefabs, "item_stand", Piece.PieceCategory.Furniture, new Vector3(0.6f, 0.6f, 0.1f), 0f).AddComponent<ItemStand>();
            _roots.Add(Object.Instantiate(Kinds["stone_block"], new Vector3(0f, 0f, 2f), Quaternion.identity));
            // Turned 90 degrees about Y and tilted 45, so this floor's snap points are not level.
            _roots.Add(Object.Instantiate(Kinds["wood_floor"], new Vector3(3f, 0f, 3f), Quaternion.Euler(45f, 90f, 0f)));

            GameObject player = Root("Player");
            player.transform.position = new Vector3(0f, 0f, -2f);
            Player = player.AddComponent<Player>();
            // One child 1.8 above the player's feet puts the eye at (0, 1.8, -2) in the world.
            Player.m_eye = new GameObject("Eye").transform;
            Player.m_eye.SetParent(player.transform, false);
            Player.m_eye.localPosition = new Vector3(0f, 1.8f, 0f);
            Player.m_buildPieces.AddRange(Kinds.Values);
            Player.m_removeRayMask = 1 << PieceLayer;

            // KeyHints is a readonly field, so BuildHud fills it through an out argument here in
            // the constructor.
            Hud = BuildHud(out KeyHints);
        }

        private GameObject Root(string name, params Type[] components)
        {
            // Each MonoBehaviour's Awake runs as it is added, in the given order.
            var go = new GameObject(name, components);
            _roots.Add(go);
            return go;
        }

        // A piece kind: a model child with its mesh and collider, and "snappoint" children at the
        // bottom corners when corner > 0.
        private GameObject Kind(GameObject prefabs, string name, Piece.PieceCategory category, Vector3 size, float corner)
        {
            var go = new GameObject(name, typeof(Piece));
            go.layer = PieceLayer;
            go.transform.SetParent(prefabs.transform, false);
            go.GetComponent<Piece>().m_category = category;
            var model = new GameObject("model", typeof(MeshFilter), typeof(MeshRenderer), typeof(Collider));
            model.layer = PieceLayer;
            model.transform.SetParent(go.transform, false);
            // Raised by half its height so the box's bottom rests on the piece's origin: the
            // 1-high stone block's model sits at y 0.5 and spans 0 to 1.
            model.transform.localPosition = new Vector3(0f, size.y / 2f, 0f);
            model.GetComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
            model.GetComponent<Collider>().size = size;
            // Corner 0 skips the loop; i = 0..3 gives (-c, -c), (c, -c), (-c, c), (c, c) in x and
            // z.
            for (int i = 0; corner > 0f && i < 4; i++)
            {
                var point = new GameObject("snappoint" + i) { tag = "snappoint" };
                point.transform.SetParent(go.transform, false);
                point.transform.localPosition = new Vector3(i % 2 == 0 ? -corner : corner, 0f, i < 2 ? -corner : corner);
            }
            Kinds[name] = go;
            return go;
        }

        private Hud BuildHud(out KeyHints hints)
        {
            // With no UI parent the root's rect is just its 1920 by 1080, x -960..960; children
            // anchored 0..1 with zero sizeDelta fill it exactly.
            GameObject root = Root("Hud", typeof(RectTransform), typeof(Hud));
            ((RectTransform)root.transform).sizeDelta = new Vector2(1920f, 1080f);
            var hud = root.GetComponent<Hud>();
            hud.m_rootObject = root;
            // KeyHints' Awake runs at AddComponent, before the fields below are set; they are all
            // in place by its Start in the first Frame.
            hints = Ui(root, "KeyHints", 0f, 0f, 1f, 1f, 0f, 0f, 0f, 0f).gameObject.AddComponent<KeyHints>();
            // Anchored at the bottom centre, 1700 by 70, centre 110 right and 43 up: it spans x
            // -740..960, reaching the HUD's right edge, and y 8..78.
            RectTransform bar = Ui(hints.gameObject, "BuildHints", 0.5f, 0f, 0.5f, 0f, 1700f, 70f, 110f, 43f);
            hints.m_buildHints = bar.gameObject;
            RectTransform pad = Ui(bar.gameObject, "Gamepad", 0f, 0f, 1f, 1f, 0f, 0f, 0f, 0f);
            Text(Ui(pad.gameObject, "Place", 0.5f, 0.5f, 0.5f, 0.5f, 400f, 24f, 0f, 0f), "Place <mspace=0.6em> RT</mspace>");
            hints.m_buildRotateKey = Text(Ui(pad.gameObject, "Rotate", 0.5f, 0.5f, 0.5f, 0.5f, 400f, 24f, 0f, 24f), "Rotate <mspace=0.6em> RB</mspace>");
            RectTransform keyboard = Ui(bar.gameObject, "Keyboard", 0f, 0f, 1f, 1f, 0f, 0f, 0f, 0f);
            string[,] rows = { { "Place", "Mouse 1" }, { "Rotate", "Scroll" }, { "Remove", "Mouse 2" } };
            hints.m_buildMenuHintsKB = new GameObject[3];
            for (int i = 0; i < 3; i++)
            {
                // Rows sit at x -500, -200 and 100 for i = 0, 1, 2, each 260 wide, label at -60
                // and key at +60 within it.
                RectTransform row = Ui(keyboard.gameObject, rows[i, 0], 0.5f, 0.5f, 0.5f, 0.5f, 260f, 40f, -500f + 300f * i, 0f);
                Text(Ui(row.gameObject, "Text", 0.5f, 0.5f, 0.5f, 0.5f, 120f, 40f, -60f, 0f), rows[i, 0]);
                Text(Ui(row.gameObject, "Key", 0.5f, 0.5f, 0.5f, 0.5f, 120f, 40f, 60f, 0f), rows[i, 1]);
                hints.m_buildMenuHintsKB[i] = row.gameObject;
            }
            hud.m_buildHud = Ui(root, "BuildHud", 0f, 0f, 1f, 1f, 0f, 0f, 0f, 0f).gameObject;
            hud.m_buildSelection = Ui(hud.m_buildHud, "SelectedPiece", 0f, 0f, 0f, 0f, 420f, 160f, 240f, 220f);
            hud.m_pieceHealthRoot = Ui(root, "PieceHealth", 0.5f, 0.5f, 0.5f, 0.5f, 200f, 20f, 0f, -60f);
            // These three are kept on no field and appear only in the hud listing.
            Ui(root, "Stamina", 0.5f, 0f, 0.5f, 0f, 300f, 16f, 0f, 48f);
            Ui(root, "Chat", 0f, 0f, 0f, 0f, 500f, 200f, 270f, 130f);
            Ui(root, "Minimap", 1f, 1f, 1f, 1f, 260f, 260f, -150f, -150f);
            return hud;
        }

        // A UI element anchored at (minX, minY)-(maxX, maxY) of its parent, its pivot in the middle.
        private static RectTransform Ui(GameObject parent, string name, float minX, float minY, float maxX, float maxY,
            float width, float height, float x, float y)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent.transform, false);
            rt.anchorMin = new Vector2(minX, minY);
            rt.anchorMax = new Vector2(maxX, maxY);
            rt.sizeDelta = new Vector2(width, height);
            // With the middle pivot, anchoredPosition is the offset of the element's centre from
            // its anchor point.
            rt.anchoredPosition = new Vector2(x, y);
            return rt;
        }

        private static TextMeshProUGUI Text(RectTransform rt, string text)
        {
            var tm = rt.gameObject.AddComponent<TextMeshProUGUI>();
            tm.text = text;
            return tm;
        }

        public void Look(Vector3 target)
        {
            // Pitch is positive when the target is below: from (0, 2, -2) to the origin d = (0,
            // -2, 2), pitch = atan2(2, 2) = 45 and heading atan2(0, 2) = 0; roll is always 0.
            Vector3 d = target - Camera.position;
            float pitch = Mathf.Atan2(-d.y, (float)Math.Sqrt(d.x * d.x + d.z * d.z)) * Mathf.Rad2Deg;
            Camera.rotation = Quaternion.Euler(pitch, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
        }

        // One command line; a mistake prints an error line and changes nothing.
        public void Do(string line)
        {
            // Runs of spaces count as one; a blank line or one starting with # is skipped without
            // echo.
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return;
            Console.WriteLine("> " + line.Trim());
            try
            {
                Run(w, line.Trim());
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is KeyNotFoundException ||
                                      e is IndexOutOfRangeException || e is NotSupportedException)
            {
                // Other exception types pass on to the caller. IndexOutOfRangeException covers too
                // few words, as in key Tab with no down or up.
                Console.WriteLine("error: " + (e.InnerException ?? e).Message);
            }
        }

        private void Run(string[] w, string line)
        {
            switch (w[0])
            {
                // Names match regardless of case, so tab gives Tab; an unknown name throws
                // ArgumentException.
                case "key": ZInput.SetKey(Enum.Parse<KeyCode>(w[1], true), Word(w[2], "down", "up")); break;
                case "button": ZInput.SetButton(w[1], Word(w[2], "down", "up")); break;
                case "pad": ZInput.SetGamepad(Word(w[1], "on", "off")); break;
                case "stick": ZInput.SetJoyRightStick(float.Parse(w[1], Inv), float.Parse(w[2], Inv)); break;
                case "scroll":
                    // One frame per click with the scroll at the click's sign: scroll -3 runs
                    // three frames at -1, scroll 0 runs none; the scroll is then cleared without a
                    // frame.
                    int clicks = int.Parse(w[1], Inv);
                    for (int i = 0; i < Math.Abs(clicks); i++)
                    {
                        ZInput.SetScroll(Math.Sign(clicks));
                        Frame();
                    }
                    ZInput.SetScroll(0f);
                    break;
                case "select":
                    Player.SelectPiece(w[1] == "repair" ? null : Kinds.TryGetValue(w[1], out GameObject kind) ? kind
                        : throw new KeyNotFoundException("no piece " + w[1] + " (pieces: " + string.Join(", ", Kinds.Keys) + ", repair)"));
                    break;
                case "place": Press(KeyCode.Mouse0); break;
                case "copy": Press(KeyCode.Mouse2); break;
                case "snap": Press(KeyCode.Tab); break;
                case "look": Look(new Vector3(float.Parse(w[1], Inv), float.Parse(w[2], Inv), float.Parse(w[3], Inv))); break;
                case "set":
                    // "set Section/Key value"; a setting named without a value is set to empty text.
                    string rest = line.Substring(4).Trim();
                    // The whole rest is first tried as a name with an empty value; only if no such
                    // setting exists is it split at its last space, so set Build/Step 0.5 sets
                    // Build/Step to 0.5. With no space cut is -1, and a bare set fails at
                    // Substring; both throw ArgumentOutOfRangeException, which Do reports.
                    int cut = rest.LastIndexOf(' ');
                    try { _plugin.Config.Set(rest, ""); }
                    catch (KeyNotFoundException) { _plugin.Config.Set(rest.Substring(0, cut), rest.Substring(cut + 1)); }
                    break;
                case "frame":
                    // No count means one frame; 0 or a negative count runs none.
                    for (int i = w.Length > 1 ? int.Parse(w[1], Inv) : 1; i > 0; i--) Frame();
                    break;
                case "hud": PrintHud(Hud.m_rootObject.transform, ""); break;
                default: throw new NotSupportedException("unknown command " + w[0]);
            }
        }

        /// <summary>
        /// Matched exactly and case-sensitive; any other word throws FormatException, which Do
        /// reports.
        /// </summary>
        private static bool Word(string word, string yes, string no) =>
            word == yes || (word == no ? false : throw new FormatException(yes + " or " + no + ", not " + word));

        // A key pressed for one frame.
        private void Press(KeyCode key)
        {
            // Down for exactly one frame, then released without a frame, so the next frame sees it
            // up.
            ZInput.SetKey(key, true);
            Frame();
            ZInput.SetKey(key, false);
        }

        // Runs one frame and prints the build state.
        public void Frame()
        {
            // Time advances and every active behaviour updates first, so the printed state follows
            // this frame's Update calls.
            MonoBehaviour.RunFrame(FrameStep);
            GameObject ghost = PlayerFields.Ghost(Player);
            string where = ghost == null ? "none" : ghost.name + (ghost.activeSelf ? "" : " (hidden)") + " at " + ghost.transform.position + " rot " + Angles(ghost.transform.rotation);
            Console.WriteLine(string.Format(Inv, "frame {0}: mode {1} spin {2} tilt {3} roll {4} nudge R {5:F3} U {6:F3} F {7:F3} ghost {8}",
                Time.frameCount, PlacementState.ModeShortName, PlayerFields.Rotation(Player), PlacementState.TiltSteps, PlacementState.RollSteps,
                PlacementState.NudgeRight, PlacementState.NudgeUp, PlacementState.NudgeForward, where));
        }

        // Euler angles as the engine gives them: X from the front's drop, Y from its heading, Z from the side's rise.
        public static Vector3 Angles(Quaternion q)
        {
            // For forward (0.707, -0.707, 0), right (0, 0, -1) and up (0.707, 0.707, 0): X =
            // asin(0.707) = 45, Y = atan2(0.707, 0) = 90, Z = atan2(0, 0.707) = 0. The clamp keeps
            // rounding past ±1 from giving NaN; X stays in -90..90 and Y in -180..180, so a
            // heading of 270 prints as -90.
            Vector3 f = q * Vector3.forward, r = q * Vector3.right, u = q * Vector3.up;
            return new Vector3((float)Math.Asin(Mathf.Clamp(-f.y, -1f, 1f)) * Mathf.Rad2Deg, Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg, Mathf.Atan2(r.y, u.y) * Mathf.Rad2Deg);
        }

        // Every HUD element: shown or hidden, left to right and bottom to top in HUD units, scale, text.
        private void PrintHud(Transform t, string path)
        {
            // The path grows per level, as in Hud/KeyHints/BuildHints; children follow depth-first
            // in order.
            path += t.name;
            // Every object under the HUD root must have been made with a RectTransform, or this
            // cast throws.
            var rt = (RectTransform)t;
            Rect e = HudStrip.Edges((RectTransform)Hud.m_rootObject.transform, rt);
            var tm = t.GetComponent<TextMeshProUGUI>();
            Console.WriteLine(string.Format(Inv, "hud {0} {1} x {2:F1}..{3:F1} y {4:F1}..{5:F1} scale {6:F2}{7}", path,
                t.gameObject.activeInHierarchy ? "shown" : "hidden", e.xMin, e.xMin + e.width, e.yMin, e.yMin + e.height, rt.localScale.x, tm == null ? "" : " text '" + tm.text + "'"));
            foreach (Transform child in t) PrintHud(child, path + "/");
        }

        public void Dispose()
        {
            // Pieces go first so clones placed since construction, which are not in _roots, are
            // removed too; the kinds under the inactive holder are not found here and go with it.
            foreach (Piece piece in Object.FindObjectsOfType<Piece>()) Object.Destroy(piece.gameObject);
            foreach (GameObject root in _roots) Object.Destroy(root);
        }
    }
}
