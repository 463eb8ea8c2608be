/*
 * Adds a coloured badge or ring to each tracked pin, kept in sync after every Minimap.Update. Each
 * frame the postfix fetches the tracked pins, destroys highlights that no longer fit (pin
 * untracked, image gone, pin UI replaced or style changed), creates missing ones as children of
 * the pin's UI element and recolours the rest. Highlight images are cached per pin, and the two
 * sprites are drawn once in code and shared.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EdgeMapMarker;

[HarmonyPatch(typeof(Minimap), "Update")]
internal static class TrackedPinHighlight
{
    // Anchors relative to the pin root: the badge is a small dot in the
    // pin's top-right corner, the ring circles the pin.
    private static readonly Vector2 BadgeMin = new(0.71f, 0.71f);
    /// <summary>
    /// The badge spans 32% of the pin each way and pokes 3% past its top-right corner.
    /// </summary>
    private static readonly Vector2 BadgeMax = new(1.03f, 1.03f);
    /// <summary>
    /// The ring reaches 12% past each side, making it 1.24 times the pin's size.
    /// </summary>
    private static readonly Vector2 RingMin = new(-0.12f, -0.12f);
    private static readonly Vector2 RingMax = new(1.12f, 1.12f);

    /// <summary>
    /// The minimap the cached highlights belong to; a new one starts an empty cache.
    /// </summary>
    private static Minimap _owner;

    private static readonly Dictionary<Minimap.PinData, Highlight> Highlights = [];
    private static readonly List<Minimap.PinData> Tracked = [];
    /// <summary>
    /// Collected first because entries can't be removed from Highlights while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<Minimap.PinData> Stale = [];

    private static Sprite _badgeSprite;
    private static Sprite _ringSprite;

    private class Highlight
    {
        public Image Image;
        /// <summary>
        /// Remembered so a change of the style setting rebuilds the image with the other shape and
        /// sprite.
        /// </summary>
        public HighlightStyle Style;
    }

    private static void Postfix(Minimap __instance)
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }

        if (_owner != __instance)
        {
            // Entries from the old minimap are dropped, not destroyed.
            Highlights.Clear();
            _owner = __instance;
        }

        if (Plugin.HighlightTracked.Value)
        {
            PinTracker.GetTrackedPins(__instance, Tracked);
        }
        else
        {
            // With highlighting off the tracked list is empty, so the stale pass below removes
            // every highlight.
            Tracked.Clear();
        }

        var style = Plugin.HighlightStyleSetting.Value;

        Stale.Clear();
        foreach (var pair in Highlights)
        {
            var image = pair.Value.Image;
            // Unity's == treats a destroyed Image as null; a different parent means the pin's UI
            // element was replaced and the highlight no longer sits on it.
            if (image == null || image.transform.parent != pair.Key.m_uiElement ||
                pair.Value.Style != style || !Tracked.Contains(pair.Key))
            {
                Stale.Add(pair.Key);
            }
        }

        foreach (var pin in Stale)
        {
            if (Highlights[pin].Image != null)
            {
                Object.Destroy(Highlights[pin].Image.gameObject);
            }

            Highlights.Remove(pin);
        }

        var highlightColor = Plugin.HighlightColor.Value;
        foreach (var pin in Tracked)
        {
            // Pins with no UI element are skipped and picked up on a later frame.
            if (pin.m_uiElement == null)
            {
                continue;
            }

            if (!Highlights.TryGetValue(pin, out var highlight))
            {
                highlight = new Highlight { Image = Create(pin.m_uiElement, style), Style = style };
                Highlights[pin] = highlight;
            }

            // Set every frame so colour setting changes show without rebuilding.
            highlight.Image.color = PinColor(pin, highlightColor);
        }
    }

    // A tracked player's highlight takes the colour they're tracked under on
    // the edge marker, keeping the alpha from the highlight colour setting.
    private static Color PinColor(Minimap.PinData pin, Color highlight)
    {
        if (pin.m_type != Minimap.PinType.Player || !Plugin.ColorPlayers.Value || string.IsNullOrEmpty(pin.m_name))
        {
            return highlight;
        }

        // Only the setting's alpha is kept: with alpha 0.5 a player shows their palette colour at
        // half opacity.
        return PlayerTracker.ColorFor(pin.m_name) with { a = highlight.a };
    }

    private static Image Create(RectTransform pinElement, HighlightStyle style)
    {
        var holder = new GameObject("EdgeMapMarkerHighlight", typeof(RectTransform));
        var rect = (RectTransform)holder.transform;
        // Not keeping world position lets the anchors below place the holder relative to the pin.
        rect.SetParent(pinElement, false);
        rect.anchorMin = style == HighlightStyle.Badge ? BadgeMin : RingMin;
        rect.anchorMax = style == HighlightStyle.Badge ? BadgeMax : RingMax;
        // Zero offsets make the rectangle exactly fill its anchor box, so it scales with the pin.
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        var image = holder.AddComponent<Image>();
        image.sprite = style == HighlightStyle.Badge ? GetBadgeSprite() : GetRingSprite();
        // Clicks pass through the highlight to the pin underneath.
        image.raycastTarget = false;
        return image;
    }

    private static Sprite GetBadgeSprite()
    {
        // Built on first use and shared by every badge.
        if (_badgeSprite == null)
        {
            _badgeSprite = CreateCircleSprite(32, 15.5f, 11.5f, filled: true);
        }

        return _badgeSprite;
    }

    private static Sprite GetRingSprite()
    {
        if (_ringSprite == null)
        {
            _ringSprite = CreateCircleSprite(64, 31f, 28.5f, filled: false);
        }

        return _ringSprite;
    }

    private static Sprite CreateCircleSprite(int size, float outer, float inner, bool filled)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp
        };
        var center = new Vector2(size / 2f, size / 2f);
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), center);
                // Alpha ramps over one pixel at each edge: a pixel centre exactly at the radius
                // gets 0.5, half a pixel inside gets 1, half a pixel outside gets 0.
                var outerAlpha = Mathf.Clamp01((outer - distance) + 0.5f);
                var innerAlpha = Mathf.Clamp01((inner - distance) + 0.5f);
                // The filled badge is white inside the inner radius and black between the radii,
                // so the Image tint colours the centre and leaves a dark rim; the ring is opaque
                // white only between the radii, 28.5 to 31 pixels out.
                var color = filled
                    ? new Color(innerAlpha, innerAlpha, innerAlpha, outerAlpha)
                    : new Color(1f, 1f, 1f, Mathf.Min(outerAlpha, 1f - innerAlpha));
                texture.SetPixel(x, y, color);
            }
        }

        texture.Apply();
        // Pivot at the centre; the rect covers the whole texture.
        return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
    }
}
