// Stand-in for the game's own classes, which cannot be had here: the player's build mode (ghost,
// rotation, snap points, placing and copying), pieces, input, the HUD and the key hints. Only the
// members the plug-in calls or patches, doing the plain vanilla work so the patches change real
// results. The methods the plug-in patches are kept from inlining so Harmony can reach them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    // The pieces the hammer can build, and the layers that removing (and copying) aims at.
    public List<GameObject> m_buildPieces = new List<GameObject>();
    public int m_removeRayMask = -1;
    public Transform m_eye;
    public float m_maxPlaceDistance = 8f;

    private GameObject m_placementGhost;
    private int m_placeRotation;
    private float m_placeRotationDegrees = 22.5f;
    private int m_manualSnapPoint = -1;
    private bool m_hammerOut;
    private GameObject m_selectedPiece;
    private bool m_newSelection;
    private readonly List<Transform> m_snapPoints = new List<Transform>();
    private readonly List<Transform> m_targetPoints = new List<Transform>();
    private readonly List<Piece> m_nearPieces = new List<Piece>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_localPlayer = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_localPlayer == this) UpdatePlacement(TakeInput(), Time.deltaTime);
    }

    // No menu, chat or console exists here to take the input away.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => true;

    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine("[Message " + type + "] " + msg);

    public bool InPlaceMode() => m_hammerOut;

    // The hammer's piece menu: a piece kind, or null for Repair.
    public void SelectPiece(GameObject piece)
    {
        if (piece == m_selectedPiece && m_hammerOut) return;
        m_hammerOut = true;
        m_selectedPiece = piece;
        m_newSelection = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (!m_hammerOut) return;
        if (m_newSelection)
        {
            m_newSelection = false;
            SetupPlacementGhost();
        }
        if (takeInput)
        {
            float wheel = ZInput.GetMouseScrollWheel();
            if (wheel > 0f || ZInput.GetButtonDown("JoyRotate")) m_placeRotation++;
            else if (wheel < 0f) m_placeRotation--;
            if (ZInput.GetKeyDown(KeyCode.Tab, true) && m_placementGhost != null) NextSnapPoint();
            if (ZInput.GetKeyDown(KeyCode.Mouse0, true) && m_placementGhost != null && m_placementGhost.activeSelf)
                PlacePiece(m_selectedPiece.GetComponent<Piece>());
            if (ZInput.GetKeyDown(KeyCode.Mouse2, true)) CopyPiece();
        }
        UpdatePlacementGhost(false);
    }

    // From automatic (-1) through the ghost's snap points and back.
    private void NextSnapPoint()
    {
        m_snapPoints.Clear();
        m_placementGhost.GetComponent<Piece>().GetSnapPoints(m_snapPoints);
        m_manualSnapPoint = m_manualSnapPoint + 1 < m_snapPoints.Count ? m_manualSnapPoint + 1 : -1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Object.Destroy(m_placementGhost);
        m_placementGhost = null;
        m_manualSnapPoint = -1;
        if (m_selectedPiece == null) return;
        m_placementGhost = Object.Instantiate(m_selectedPiece);
        // A ghost takes no raycasts, so the aim finds what lies behind it.
        foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        Transform aim = GameCamera.instance.transform;
        if (!Physics.Raycast(aim.position, aim.forward, out RaycastHit hit, m_maxPlaceDistance))
        {
            m_placementGhost.SetActive(false);
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = hit.point;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f);
        if (m_manualSnapPoint >= 0) SnapManually();
    }

    // Moves the chosen snap point of the ghost onto the nearest snap point of the pieces around it.
    private void SnapManually()
    {
        Piece ghost = m_placementGhost.GetComponent<Piece>();
        m_snapPoints.Clear();
        ghost.GetSnapPoints(m_snapPoints);
        if (m_manualSnapPoint >= m_snapPoints.Count) return;
        Vector3 from = m_snapPoints[m_manualSnapPoint].position;
        Vector3 to = from;
        float best = float.MaxValue;
        m_nearPieces.Clear();
        Piece.GetAllPiecesInRadius(from, 4f, m_nearPieces);
        foreach (Piece piece in m_nearPieces)
        {
            if (piece == ghost) continue;
            m_targetPoints.Clear();
            piece.GetSnapPoints(m_targetPoints);
            foreach (Transform point in m_targetPoints)
            {
                float d = (point.position - from).sqrMagnitude;
                if (d >= best) continue;
                best = d;
                to = point.position;
            }
        }
        m_placementGhost.transform.position += to - from;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PlacePiece(Piece piece)
    {
        Transform ghost = m_placementGhost.transform;
        Object.Instantiate(piece.gameObject, ghost.position, ghost.rotation);
        return true;
    }

    // Picks the kind of the placed piece aimed at, turned the way it stands.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CopyPiece()
    {
        Transform aim = GameCamera.instance.transform;
        if (!Physics.Raycast(aim.position, aim.forward, out RaycastHit hit, m_maxPlaceDistance, m_removeRayMask)) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        GameObject kind = piece == null ? null : m_buildPieces.Find(p => p.name + "(Clone)" == piece.name);
        if (kind == null) return false;
        SelectPiece(kind);
        Vector3 front = piece.transform.forward;
        m_placeRotation = (int)Math.Round(Mathf.Atan2(front.x, front.z) * Mathf.Rad2Deg / m_placeRotationDegrees);
        return true;
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, DeepNorth, Feasts, Food, Meads }

    public PieceCategory m_category;

    // The points pieces snap together at: the direct children tagged "snappoint".
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetSnapPoints(List<Transform> points)
    {
        for (int i = 0; i < transform.childCount; i++)
            if (transform.GetChild(i).CompareTag("snappoint")) points.Add(transform.GetChild(i));
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in Object.FindObjectsOfType<Piece>())
            if ((piece.transform.position - p).sqrMagnitude < radius * radius) pieces.Add(piece);
    }
}

// Holds an item on display; pieces that carry one may always tilt.
public class ItemStand : MonoBehaviour
{
}

public class WearNTear : MonoBehaviour
{
    // Only the parked structure color view calls this, and nothing here draws colors.
    public void Highlight()
    {
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;
}

public class MessageHud
{
    public enum MessageType { Center }
}

// The game's input layer. The host feeds it between frames; a key or button pressed then counts as
// pressed down in the next frame.
public static class ZInput
{
    private static readonly HashSet<string> s_held = new HashSet<string>();
    private static readonly Dictionary<string, int> s_downFrame = new Dictionary<string, int>();
    private static float s_scroll, s_stickX, s_stickY;
    private static bool s_gamepad;

    public static void SetButton(string name, bool down)
    {
        if (!down) s_held.Remove(name);
        else if (s_held.Add(name)) s_downFrame[name] = Time.frameCount + 1;
    }

    public static void SetKey(KeyCode key, bool down) => SetButton(key.ToString(), down);
    public static void SetScroll(float wheel) => s_scroll = wheel;
    public static void SetGamepad(bool active) => s_gamepad = active;

    public static void SetJoyRightStick(float x, float y)
    {
        s_stickX = x;
        s_stickY = y;
    }

    public static bool GetKey(KeyCode key, bool logUsage = true) => s_held.Contains(key.ToString());
    public static bool GetKeyDown(KeyCode key, bool logUsage = true) => GetButtonDown(key.ToString());
    public static bool GetButton(string name) => s_held.Contains(name);
    public static bool GetButtonDown(string name) => s_held.Contains(name) && s_downFrame[name] == Time.frameCount;
    public static bool IsGamepadActive() => s_gamepad;
    public static float GetMouseScrollWheel() => s_scroll;
    public static float GetJoyRightStickX() => s_stickX;
    public static float GetJoyRightStickY() => s_stickY;
}

// The build key hint bar: shown while the hammer is out, with the gamepad group or the keyboard rows
// (Place, Rotate, Remove) by the device in use.
public class KeyHints : MonoBehaviour
{
    public GameObject m_buildHints;
    public TextMeshProUGUI m_buildRotateKey;
    public GameObject[] m_buildMenuHintsKB;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => m_buildHints.SetActive(false);

    private void Update()
    {
        Player player = Player.m_localPlayer;
        bool gamepad = ZInput.IsGamepadActive();
        m_buildHints.SetActive(player != null && player.InPlaceMode());
        m_buildRotateKey.transform.parent.gameObject.SetActive(gamepad);
        m_buildMenuHintsKB[0].transform.parent.gameObject.SetActive(!gamepad);
        if (gamepad) SetGamepadRotateText();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetGamepadRotateText() => m_buildRotateKey.text = "Rotate <mspace=0.6em> RB</mspace>";
}

// The HUD: its root (about 1920 x 1080 units), the build HUD with the selected piece's box, and the
// health bar of the placed piece under the crosshair.
public class Hud : MonoBehaviour
{
    public GameObject m_rootObject;
    public GameObject m_buildHud;
    public RectTransform m_buildSelection;
    public RectTransform m_pieceHealthRoot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        m_buildHud.SetActive(player != null && player.InPlaceMode());
        bool onPiece = false;
        if (player != null && GameCamera.instance != null)
        {
            Transform aim = GameCamera.instance.transform;
            onPiece = Physics.Raycast(aim.position, aim.forward, out RaycastHit hit, player.m_maxPlaceDistance) &&
                hit.collider.GetComponentInParent<Piece>() != null;
        }
        m_pieceHealthRoot.gameObject.SetActive(onPiece);
    }
}
