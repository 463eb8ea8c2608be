/*
 * Shows tracked targets as floating labels in the HUD, placed after the camera has moved each
 * frame. The Harmony postfix on GameCamera.LateUpdate gets targets from PinTracker and skips those
 * whose views exclude the HUD or that lie closer than HudHideWithin. Each remaining target fills a
 * pooled view cloned from the chat's world text template with its label, distance, color and icon.
 * Each target point is lifted above the ground, projected to the screen and clamped to its edge.
 * Views not used this frame are deactivated.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace EdgeMapMarker
{
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    internal static class HudMarkers
    {
        private const float IconSize = 26f;
        private const float HeightAboveGround = 2f;

        private class View
        {
            public GameObject Root;
            public RectTransform Rect;
            public TMP_Text Text;
            public Image Icon;
        }

        private static readonly List<View> Views = new List<View>();
        private static readonly List<PinTracker.Target> Targets = new List<PinTracker.Target>();
        /// <summary>
        /// Chat instance whose transform parents the current pooled views.
        /// </summary>
        private static Chat _owner;

        private static void Postfix()
        {
            var player = Player.m_localPlayer;
            var minimap = Minimap.instance;
            var chat = Chat.instance;
            var camera = Utils.GetMainCamera();

            if (_owner != chat)
            {
                // The worldTextBase instances belonged to the previous Chat instance and were destroyed with it.
                Views.Clear();
                _owner = chat;
            }

            int used = 0;
            // All singletons must exist, the map must not be large and the HUD not user-hidden; if
            // any check fails, used stays 0 and the loop below hides every view.
            if (Plugin.ShowHudMarkers.Value && player != null && minimap != null && chat != null
                && camera != null && minimap.m_mode != Minimap.MapMode.Large && !Hud.IsUserHidden())
            {
                PinTracker.GetTargets(minimap, Targets);
                foreach (var target in Targets)
                {
                    if ((target.Views & MarkerViews.Hud) == 0)
                    {
                        continue;
                    }

                    float distance = Utils.DistanceXZ(player.transform.position, target.Position);
                    if (distance < Plugin.HudHideWithin.Value)
                    {
                        continue;
                    }

                    if (used == Views.Count)
                    {
                        Views.Add(CreateView(chat));
                    }
                    View view = Views[used++];
                    if (!view.Root.activeSelf)
                    {
                        view.Root.SetActive(true);
                    }

                    string dist = EdgeMarker.FormatDistance(distance);
                    // E.g. "Home (1.2 km)"; a target without a label shows just the distance.
                    view.Text.text = string.IsNullOrEmpty(target.Label) ? dist : target.Label + " (" + dist + ")";
                    view.Text.color = target.PlayerName != null && Plugin.ColorPlayers.Value
                        ? PlayerTracker.ColorFor(target.PlayerName)
                        : Color.white;

                    bool showIcon = Plugin.HudShowIcon.Value && target.Icon != null;
                    if (view.Icon.gameObject.activeSelf != showIcon)
                    {
                        view.Icon.gameObject.SetActive(showIcon);
                    }
                    if (view.Icon.sprite != target.Icon)
                    {
                        view.Icon.sprite = target.Icon;
                    }

                    Vector3 screen = chat.ClampToScreenEdge(ToScreen(camera, WorldPoint(target)), view.Rect, true);
                    screen.z = Mathf.Min(screen.z, 100f);
                    view.Root.transform.position = screen;
                }
            }

            for (int i = used; i < Views.Count; i++)
            {
                // Root is null for views Unity has already destroyed; those are skipped.
                if (Views[i].Root != null && Views[i].Root.activeSelf)
                {
                    Views[i].Root.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Returns the anchor point HeightAboveGround (2) units above the target. For a non-player
        /// target whose y is approximately 0, the height comes from ZoneSystem's ground height when
        /// available. Otherwise it uses the generated terrain height, but never below water level.
        /// Player dots keep their real height.
        /// </summary>
        private static Vector3 WorldPoint(PinTracker.Target target)
        {
            Vector3 point = target.Position;
            if (target.PlayerName == null && Mathf.Approximately(point.y, 0f))
            {
                point.y = ZoneSystem.instance.GetGroundHeight(point, out float ground)
                    ? ground
                    : Mathf.Max(WorldGenerator.instance.GetHeight(point.x, point.z),
                        ZoneSystem.instance.m_waterLevel);
            }
            return point + Vector3.up * HeightAboveGround;
        }

        /// <summary>Projects a world point to screen; points off-screen or behind the camera are
        /// moved to the left or right screen edge depending on which side of the camera they lie.</summary>
        private static Vector3 ToScreen(Camera camera, Vector3 world)
        {
            Vector3 screen = Utils.WorldToScreenPointScaled(camera, world);
            if (screen.x >= 0f && screen.x <= Screen.width && screen.y >= 0f && screen.y <= Screen.height
                && screen.z >= 0f)
            {
                return screen;
            }

            // For an off-screen or behind-camera point, a substitute point is projected: straight
            // ahead of the camera, at the same horizontal distance and relative height, so the
            // screen y still reflects above or below. Then x is snapped to 0 or Screen.width by
            // the side the target lies on.
            Vector3 relative = world - camera.transform.position;
            bool left = Vector3.Dot(camera.transform.right, relative) < 0f;
            Vector3 horizontal = relative;
            horizontal.y = 0f;
            Vector3 offset = camera.transform.forward;
            offset.y = 0f;
            offset = offset.normalized * horizontal.magnitude;
            screen = Utils.WorldToScreenPointScaled(camera,
                camera.transform.position + offset + Vector3.up * relative.y);
            screen.x = left ? 0f : Screen.width;
            return screen;
        }

        private static View CreateView(Chat chat)
        {
            // The clone is parented under the chat transform and explicitly activated.
            GameObject root = UnityEngine.Object.Instantiate(chat.m_worldTextBase, chat.transform);
            root.name = "EdgeMapMarkerHud";
            root.SetActive(true);

            var view = new View
            {
                Root = root,
                Rect = (RectTransform)root.transform,
                Text = root.transform.Find("Text").GetComponent<TMP_Text>()
            };

            var iconObject = new GameObject("Icon", typeof(RectTransform));
            var iconRect = (RectTransform)iconObject.transform;
            iconRect.SetParent(root.transform, false);
            // Anchored at the root's top center with a bottom pivot, so the icon sits above the
            // text, offset upward by HeightAboveGround units.
            iconRect.anchorMin = new Vector2(0.5f, 1f);
            iconRect.anchorMax = new Vector2(0.5f, 1f);
            iconRect.pivot = new Vector2(0.5f, 0f);
            iconRect.sizeDelta = new Vector2(IconSize, IconSize);
            iconRect.anchoredPosition = new Vector2(0f, HeightAboveGround);
            view.Icon = iconObject.AddComponent<Image>();
            view.Icon.preserveAspect = true;
            view.Icon.raycastTarget = false;
            return view;
        }
    }
}
