/*
 * Gives the placement patches typed by-reference access to private Player fields, cached once as
 * static FieldRefs, so the patches can read and overwrite the game's placement ghost, rotation
 * counter and rotation step as if they were ordinary fields.
 */
using HarmonyLib;
using UnityEngine;

namespace ObdaNia
{
    // The cached FieldRefs for the few Player fields this plugin reads or writes.
    static class PlayerFields
    {
        internal static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        internal static readonly AccessTools.FieldRef<Player, int> Rotation =
            AccessTools.FieldRefAccess<Player, int>("m_placeRotation");
        internal static readonly AccessTools.FieldRef<Player, float> RotationDegrees =
            AccessTools.FieldRefAccess<Player, float>("m_placeRotationDegrees");
        internal static readonly AccessTools.FieldRef<Player, int> ManualSnap =
            AccessTools.FieldRefAccess<Player, int>("m_manualSnapPoint");
    }
}
