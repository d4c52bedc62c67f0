using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ObdaNia
{
    // Keeps a strip along the bottom of the HUD free for the build key hints: lays out the hint bar,
    // sets the build panel above the strip, moves other elements up out of it, and hides the piece
    // health bar while a ghost is held. Runs after every HUD update, hammer out or not.
    [HarmonyPatch(typeof(Hud), "Update")]
    internal static class HudStrip
    {
        private static RectTransform _bar;
        private static Vector3 _barScale;
        /// <summary>
        /// Each moved element with the position the game gave it and the one given here. Every
        /// update starts from the game's positions again, so a changed setting, or one switched
        /// off, takes effect at once; an element the game has moved since is left to the game.
        /// </summary>
        private static readonly Dictionary<RectTransform, Vector2[]> Moved = new Dictionary<RectTransform, Vector2[]>();
        private static readonly HashSet<RectTransform> Logged = new HashSet<RectTransform>();
        private static readonly HashSet<string> Skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static string _skipText;
        private static string _lastError;

        internal static void Attach(KeyHints hints)
        {
            try
            {
                _bar = hints.m_buildHints != null ? hints.m_buildHints.GetComponent<RectTransform>() : null;
                if (_bar == null)
                {
                    Plugin.Log.LogWarning("Reserved strip: key hint bar not found, the hint bar keeps its place.");
                    return;
                }
                _barScale = _bar.localScale;
            }
            catch (Exception exc)
            {
                Plugin.Log.LogWarning("Reserved strip: could not attach to the key hints: " + exc.Message);
            }
        }

        private static void Postfix(Hud __instance)
        {
            try
            {
                foreach (var kv in Moved)
                {
                    if (kv.Key != null && kv.Key.anchoredPosition == kv.Value[1])
                    {
                        kv.Key.anchoredPosition = kv.Value[0];
                    }
                }
                Moved.Clear();
                var root = __instance.m_rootObject.GetComponent<RectTransform>();
                var strip = Plugin.StripHeight.Value;
                var panel = __instance.m_buildSelection;
                if (_bar != null)
                {
                    LayOutBar(root);
                }
                if (Plugin.MoveBuildPanel.Value && panel != null)
                {
                    Shift(root, panel, 0f, strip + Plugin.BuildPanelGap.Value - Edges(root, panel).yMin);
                }
                if (Plugin.ReserveStrip.Value)
                {
                    // The list is parsed again only when the setting changes, as PieceFilter does.
                    if (Plugin.StripSkip.Value != _skipText)
                    {
                        _skipText = Plugin.StripSkip.Value;
                        Skip.Clear();
                        foreach (var part in _skipText.Split(','))
                        {
                            Skip.Add(part.Trim());
                        }
                    }
                    ClearStrip(root, root, panel, strip);
                }
                // The game shows the bar for whatever the crosshair is on; a held ghost stands there.
                var player = Player.m_localPlayer;
                if (Plugin.HidePieceHealth.Value && __instance.m_pieceHealthRoot != null && player != null &&
                    PlayerFields.Ghost(player) != null)
                {
                    __instance.m_pieceHealthRoot.gameObject.SetActive(false);
                }
            }
            catch (Exception exc)
            {
                // The HUD updates every frame, so the same failure is logged once.
                if (exc.Message != _lastError)
                {
                    _lastError = exc.Message;
                    Plugin.Log.LogWarning("Reserved strip: " + exc.Message);
                }
            }
        }

        private static void LayOutBar(RectTransform root)
        {
            _bar.localScale = _barScale * Plugin.HintScale.Value;
            var dx = Plugin.HintOffset.Value;
            if (Plugin.CenterHints.Value)
            {
                var e = Edges(root, _bar);
                dx += root.rect.width / 2f - (e.xMin + e.width / 2f);
            }
            Shift(root, _bar, dx, 0f);
        }

        // Looks at the children of parent: a screen-wide container is not moved itself, its
        // children are looked at instead.
        private static void ClearStrip(RectTransform root, Transform parent, RectTransform panel, float strip)
        {
            foreach (Transform child in parent)
            {
                var rt = child as RectTransform;
                if (rt == null || rt == _bar || rt == panel || !child.gameObject.activeInHierarchy || Skip.Contains(child.name))
                {
                    continue;
                }
                var e = Edges(root, rt);
                if (e.width >= root.rect.width - 1f)
                {
                    ClearStrip(root, child, panel, strip);
                    continue;
                }
                if (e.yMin >= strip)
                {
                    continue;
                }
                Shift(root, rt, 0f, strip - e.yMin);
                if (Plugin.StripLog.Value && Logged.Add(rt))
                {
                    Plugin.Log.LogInfo("Reserved strip: moved " + child.name + " (" + PathOf(child) + ") up by " + (strip - e.yMin) + ".");
                }
            }
        }

        // The element's box in HUD units, measured from the bottom left corner of the HUD root.
        internal static Rect Edges(RectTransform root, RectTransform rt)
        {
            var r = rt.rect;
            var min = root.InverseTransformPoint(rt.TransformPoint(new Vector3(r.xMin, r.yMin, 0f)));
            var max = root.InverseTransformPoint(rt.TransformPoint(new Vector3(r.xMin + r.width, r.yMin + r.height, 0f)));
            var rr = root.rect;
            return new Rect(min.x - rr.xMin, min.y - rr.yMin, max.x - min.x, max.y - min.y);
        }

        // Moves rt by (dx, dy) HUD units, turned into its parent's units, and remembers both places.
        private static void Shift(RectTransform root, RectTransform rt, float dx, float dy)
        {
            var a = rt.parent.InverseTransformPoint(root.TransformPoint(Vector3.zero));
            var b = rt.parent.InverseTransformPoint(root.TransformPoint(new Vector3(dx, dy, 0f)));
            var game = rt.anchoredPosition;
            rt.anchoredPosition = new Vector2(game.x + b.x - a.x, game.y + b.y - a.y);
            Moved[rt] = new[] { game, rt.anchoredPosition };
        }

        private static string PathOf(Transform t)
        {
            return t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
        }
    }
}
