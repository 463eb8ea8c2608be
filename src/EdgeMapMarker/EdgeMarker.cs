/*
 * Draws markers on the border of the small minimap for tracked targets that lie outside its
 * visible area. A Harmony postfix on Minimap.Update gets the frame's targets from PinTracker and
 * skips those inside the map rect. For each remaining target it places an icon, a direction arrow
 * and an optional name/distance label, each clamped to the border at its own inset. All views hang
 * under one root that sits among the small map's pins. They are pooled: the first N are reused for
 * this frame's N off-map targets, and the rest are hidden.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace EdgeMapMarker
{
    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class EdgeMarker
    {
        /// <summary>
        /// Map-pixel gaps between the rect border and each element, multiplied by MarkerScale: the
        /// arrow sits nearest the edge, the icon further in and the label furthest, so the three
        /// line up along the direction to the target.
        /// </summary>
        private const float ArrowInset = 8f;
        private const float IconInset = 32f;
        private const float LabelInset = 60f;
        private const float ArrowSize = 14f;
        private const float LabelFontSize = 14f;

        private class MarkerView
        {
            public RectTransform Icon;
            public Image IconImage;
            public RectTransform Arrow;
            public Image ArrowImage;
            public TMP_Text Label;
        }

        /// <summary>
        /// Parent of every view; once Unity destroys it along with the minimap it compares equal to
        /// null and EnsureRoot rebuilds it.
        /// </summary>
        private static RectTransform _root;
        private static Sprite _arrowSprite;
        private static readonly List<MarkerView> Views = new List<MarkerView>();
        private static readonly List<PinTracker.Target> Targets = new List<PinTracker.Target>();

        private static void Postfix(Minimap __instance)
        {
            var player = Player.m_localPlayer;
            // Markers exist only on the small map; SetActive ignores a null root, so this also
            // works before EnsureRoot has ever run.
            if (player == null || __instance.m_mode != Minimap.MapMode.Small)
            {
                SetActive(_root, false);
                return;
            }

            EnsureRoot(__instance);
            SetActive(_root, true);

            PinTracker.GetTargets(__instance, Targets);

            var mapImage = __instance.m_mapImageSmall;
            Rect mapRect = mapImage.rectTransform.rect;
            // Positions are treated as measured from the rect's corner: subtracting halfSize gives
            // an offset from the center, and halfSize is added back when placing each view.
            Vector2 halfSize = new Vector2(mapRect.width / 2f, mapRect.height / 2f);
            float scale = Plugin.MarkerScale.Value;
            Vector3 scaleVector = new Vector3(scale, scale, 1f);

            int shown = 0;
            foreach (var target in Targets)
            {
                if ((target.Views & MarkerViews.Minimap) == 0)
                {
                    continue;
                }

                __instance.WorldToMapPoint(target.Position, out float mapX, out float mapY);
                Vector2 pos = __instance.MapPointToLocalGuiPos(mapX, mapY, mapImage.uvRect, mapRect);
                Vector2 offset = pos - halfSize;
                // A target whose offset lies within the half extents on both axes is visible on
                // the map itself and gets no edge marker.
                if (Mathf.Abs(offset.x) <= halfSize.x && Mathf.Abs(offset.y) <= halfSize.y)
                {
                    continue;
                }

                // The pool grows only when every existing view is already used this frame.
                if (shown == Views.Count)
                {
                    Views.Add(CreateView(__instance));
                }
                MarkerView view = Views[shown++];

                SetActive(view.Icon, Plugin.ShowIcon.Value);
                if (view.IconImage.sprite != target.Icon)
                {
                    view.IconImage.sprite = target.Icon;
                }
                view.Icon.localScale = scaleVector;
                // Example: halfSize (100, 100), scale 1, offset (300, 150): ClampToEdge with inset
                // 32 returns (68, 34), so the icon lands at (168, 134).
                view.Icon.anchoredPosition = halfSize + ClampToEdge(offset, halfSize, IconInset * scale);

                bool isPlayer = target.PlayerName != null;
                Color color = isPlayer && Plugin.ColorPlayers.Value
                    ? PlayerTracker.ColorFor(target.PlayerName)
                    : Color.white;

                SetActive(view.Arrow, Plugin.ShowArrow.Value);
                view.ArrowImage.color = color;
                view.Arrow.localScale = scaleVector;
                view.Arrow.anchoredPosition = halfSize + ClampToEdge(offset, halfSize, ArrowInset * scale);
                // The arrow sprite points up (+y), so the offset's angle minus 90 degrees aims it:
                // an offset straight up (90 degrees) gives no rotation, one to the right (0
                // degrees) gives -90.
                view.Arrow.localRotation = Quaternion.Euler(0f, 0f,
                    Mathf.Atan2(offset.y, offset.x) * Mathf.Rad2Deg - 90f);

                bool showName = isPlayer && Plugin.ShowPlayerNames.Value;
                bool showLabel = showName || Plugin.ShowDistance.Value;
                SetActive(view.Label.rectTransform, showLabel);
                view.Label.rectTransform.localScale = scaleVector;
                view.Label.rectTransform.anchoredPosition = halfSize + ClampToEdge(offset, halfSize, LabelInset * scale);
                if (showLabel)
                {
                    string distance = Plugin.ShowDistance.Value
                        ? FormatDistance(Utils.DistanceXZ(player.transform.position, target.Position))
                        : "";
                    // TrimEnd drops the trailing space left when distance is off, so "Name "
                    // becomes "Name".
                    view.Label.text = showName
                        ? (target.PlayerName + " " + distance).TrimEnd()
                        : distance;
                    view.Label.color = color;
                }
            }

            for (int i = shown; i < Views.Count; i++)
            {
                SetActive(Views[i].Icon, false);
                SetActive(Views[i].Arrow, false);
                SetActive(Views[i].Label.rectTransform, false);
            }
        }

        /// <summary>
        /// Scales offset uniformly so it ends on the border of the rect shrunk by inset on every
        /// side. The smaller per-axis ratio wins, and a zero component yields float.MaxValue so
        /// only the other axis decides. Example: halfSize (100, 60), inset 10, offset (180, 30):
        /// ratios 90/180 = 0.5 and 50/30 ≈ 1.67, so the result is (90, 15).
        /// </summary>
        private static Vector2 ClampToEdge(Vector2 offset, Vector2 halfSize, float inset)
        {
            float toEdgeX = halfSize.x - inset;
            float toEdgeY = halfSize.y - inset;
            float scale = Mathf.Min(
                offset.x != 0f ? toEdgeX / Mathf.Abs(offset.x) : float.MaxValue,
                offset.y != 0f ? toEdgeY / Mathf.Abs(offset.y) : float.MaxValue);
            return offset * scale;
        }

        /// <summary>
        /// Whole meters below 1000, otherwise kilometers with one decimal: 742.6 gives "743 m",
        /// 1234 gives "1.2 km". HudMarkers uses it as well.
        /// </summary>
        internal static string FormatDistance(float meters)
        {
            return meters < 1000f
                ? string.Format("{0:0} m", meters)
                : string.Format("{0:0.0} km", meters / 1000f);
        }

        private static void EnsureRoot(Minimap minimap)
        {
            // The root is built once. When the old root has been destroyed, its child views went
            // with it, so the pool is emptied before a new root is made.
            if (_root != null)
            {
                return;
            }
            Views.Clear();
            _root = (RectTransform)new GameObject("EdgeMapMarker", typeof(RectTransform)).transform;
            _root.SetParent(minimap.m_pinRootSmall, false);
            _root.anchorMin = Vector2.zero;
            _root.anchorMax = Vector2.one;
            _root.offsetMin = Vector2.zero;
            _root.offsetMax = Vector2.zero;
        }

        private static MarkerView CreateView(Minimap minimap)
        {
            var view = new MarkerView();
            // The prefab's anchors are copied to the arrow and label so their anchoredPosition is
            // measured in the same frame as the cloned icon's.
            var pinRect = (RectTransform)minimap.m_pinPrefab.transform;

            GameObject pin = UnityEngine.Object.Instantiate(minimap.m_pinPrefab, _root);
            pin.name = "Icon";
            view.Icon = (RectTransform)pin.transform;
            view.Icon.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, minimap.m_pinSizeSmall);
            view.Icon.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, minimap.m_pinSizeSmall);
            pin.transform.Find("Checked")?.gameObject.SetActive(false);
            view.IconImage = pin.GetComponent<Image>();
            view.IconImage.raycastTarget = false;

            if (_arrowSprite == null)
            {
                _arrowSprite = CreateArrowSprite();
            }
            GameObject arrow = NewChild("Arrow", _root, pinRect);
            var image = arrow.AddComponent<Image>();
            image.sprite = _arrowSprite;
            image.raycastTarget = false;
            view.ArrowImage = image;
            view.Arrow = (RectTransform)arrow.transform;
            view.Arrow.sizeDelta = new Vector2(ArrowSize, ArrowSize);

            GameObject distance = NewChild("Distance", _root, pinRect);
            view.Label = distance.AddComponent<TextMeshProUGUI>();
            view.Label.font = minimap.m_biomeNameSmall.font;
            view.Label.fontSharedMaterial = minimap.m_biomeNameSmall.fontSharedMaterial;
            view.Label.fontSize = LabelFontSize;
            view.Label.alignment = TextAlignmentOptions.Center;
            view.Label.textWrappingMode = TextWrappingModes.NoWrap;
            view.Label.raycastTarget = false;
            view.Label.rectTransform.sizeDelta = new Vector2(160f, 20f);
            return view;
        }

        private static GameObject NewChild(string name, RectTransform parent, RectTransform anchorsFrom)
        {
            var child = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)child.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorsFrom.anchorMin;
            rect.anchorMax = anchorsFrom.anchorMax;
            rect.pivot = new Vector2(0.5f, 0.5f);
            return child;
        }

        /// <summary>
        /// Builds a 32x32 white triangle pointing up with anti-aliased edges. Row y has half width
        /// (31 - y) / 2, so the bottom row is full width and the top row is empty. A pixel's alpha
        /// is halfWidth minus its center's distance from the middle plus 0.5, clamped to 0..1. In
        /// row 0 this gives the outermost pixels 0.5 and the center pixels 1.
        /// </summary>
        private static Sprite CreateArrowSprite()
        {
            const int size = 32;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };
            // Empty pixels are white with zero alpha, so filtering at the edges blends toward
            // white instead of darkening the triangle.
            var transparent = new Color32(255, 255, 255, 0);
            for (int y = 0; y < size; y++)
            {
                float halfWidth = (size - 1 - y) / 2f;
                for (int x = 0; x < size; x++)
                {
                    float distFromCenter = Mathf.Abs(x + 0.5f - size / 2f);
                    float coverage = Mathf.Clamp01(halfWidth - distFromCenter + 0.5f);
                    texture.SetPixel(x, y, coverage > 0f
                        ? new Color(1f, 1f, 1f, coverage)
                        : transparent);
                }
            }
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Changes the active state only when it differs, and does nothing for a null or destroyed
        /// component.
        /// </summary>
        private static void SetActive(Component component, bool active)
        {
            if (component != null && component.gameObject.activeSelf != active)
            {
                component.gameObject.SetActive(active);
            }
        }
    }
}
