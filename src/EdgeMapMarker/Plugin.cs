/*
 * Defines the marker view flags and highlight styles, and the BepInEx plugin that binds each
 * configuration entry the mod reads and applies its Harmony patches. Awake stores the logger and
 * config entries in static fields so patch and tracker code can read them without a plugin
 * instance, then patches the whole assembly. Update polls the two HUD toggle shortcuts each frame,
 * flips the matching setting and tells the player its new state. OnDestroy removes the patches
 * again.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EdgeMapMarker;

/// <summary>Where a tracked target shows.</summary>
[System.Flags]
public enum MarkerViews
{
    None = 0,
    Minimap = 1,
    Hud = 2,
    /// <summary>
    /// Both is the union of the two bits, so a test for either bit passes for Both.
    /// </summary>
    Both = 3
}

/// <summary>How a tracked pin is marked.</summary>
public enum HighlightStyle
{
    Badge,
    Ring
}

/// <summary>
/// These constants also serve as the Harmony ID used to patch and unpatch.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "pelvetec.EdgeMapMarker";
    public const string PluginName = "Edge Map Marker";
    public const string PluginVersion = "1.0.0";

    /// <summary>
    /// Set in Awake; static so code outside the plugin can log.
    /// </summary>
    internal static ManualLogSource Log;

    /// <summary>
    /// Static so other classes read settings directly; all are null until Awake has run.
    /// </summary>
    internal static ConfigEntry<bool> ShowIcon;
    internal static ConfigEntry<bool> ShowArrow;
    internal static ConfigEntry<bool> ShowDistance;
    internal static ConfigEntry<float> MarkerScale;
    internal static ConfigEntry<KeyCode> TrackKey;
    internal static ConfigEntry<bool> TrackHomeByDefault;
    internal static ConfigEntry<bool> ShowHudMarkers;
    internal static ConfigEntry<bool> HudShowIcon;
    internal static ConfigEntry<float> HudHideWithin;
    internal static ConfigEntry<KeyboardShortcut> ToggleHudMarkersKey;
    internal static ConfigEntry<KeyboardShortcut> ToggleHudIconsKey;
    internal static ConfigEntry<bool> ShowPlayerNames;
    internal static ConfigEntry<bool> ColorPlayers;
    internal static ConfigEntry<bool> HighlightTracked;
    internal static ConfigEntry<HighlightStyle> HighlightStyleSetting;
    internal static ConfigEntry<Color> HighlightColor;

    /// <summary>
    /// Kept so OnDestroy can remove the patches this instance applied.
    /// </summary>
    private Harmony _harmony;

    private void Awake()
    {
        Log = Logger;

        // Bind returns the value already in the config file when the section and key exist there,
        // so these defaults only apply to new settings.
        ShowIcon = Config.Bind("Edge marker", "Show icon", true,
            "Show the target's pin icon on the minimap edge.");
        ShowArrow = Config.Bind("Edge marker", "Show arrow", true,
            "Show an arrow pointing toward the target.");
        ShowDistance = Config.Bind("Edge marker", "Show distance", true,
            "Show the distance to the target.");
        // The acceptable range keeps the scale between 0.3 and 1.5 times the game's pin size.
        MarkerScale = Config.Bind("Edge marker", "Marker size", 0.7f,
            new ConfigDescription("Size of the icon, arrow and distance text, relative to the game's own pins.",
                new AcceptableValueRange<float>(0.3f, 1.5f)));

        TrackKey = Config.Bind("Tracking", "Track key", KeyCode.LeftAlt,
            "On the large map, hold this and left-click a pin, player or your spawn point to track it (or stop). " +
            "Hold it and right-click a tracked one to cycle where it shows: minimap + HUD, minimap only, HUD only.");
        TrackHomeByDefault = Config.Bind("Tracking", "Track home by default", true,
            "Track your bed (or the world spawn if you have no bed) in worlds where you haven't toggled it. " +
            "Track-key + click near your spawn point on the large map to toggle it per world.");

        ShowHudMarkers = Config.Bind("HUD", "Show HUD markers", true,
            "Show a ping-style label on screen at each tracked target, with its name and distance.");
        HudShowIcon = Config.Bind("HUD", "Show icon", true,
            "Show the target's map icon above its HUD label.");
        HudHideWithin = Config.Bind("HUD", "Hide within (m)", 20f,
            new ConfigDescription("Hide a target's HUD marker when you're closer than this.",
                new AcceptableValueRange<float>(0f, 200f)));
        // Default shortcut is H with Left Alt held; IsPressed needs both.
        ToggleHudMarkersKey = Config.Bind("HUD", "Toggle HUD markers key",
            new KeyboardShortcut(KeyCode.H, KeyCode.LeftAlt),
            "Press to show or hide all HUD markers (flips 'Show HUD markers').");
        ToggleHudIconsKey = Config.Bind("HUD", "Toggle HUD icons key",
            new KeyboardShortcut(KeyCode.I, KeyCode.LeftAlt),
            "Press to show or hide the icons above HUD markers (flips 'Show icon').");

        ShowPlayerNames = Config.Bind("Players", "Show player names", true,
            "Show a tracked player's name next to the distance on their edge marker.");
        ColorPlayers = Config.Bind("Players", "Color players", true,
            "Give each tracked player's arrow and name a colour picked from their character name, " +
            "so everyone with the mod sees the same player in the same colour.");

        HighlightTracked = Config.Bind("Tracking", "Highlight tracked pins", true,
            "Mark tracked pins on the large map and the minimap.");
        HighlightStyleSetting = Config.Bind("Tracking", "Highlight style", HighlightStyle.Badge,
            "Badge: a small dot in the pin's top-right corner. Ring: a ring around the pin.");
        HighlightColor = Config.Bind("Tracking", "Tracked highlight color", new Color(0.3f, 0.95f, 0.4f, 1f),
            "Color of the tracked-pin highlight. Lower the alpha to make it fainter.");

        // Patches every Harmony-annotated class in this assembly, such as the minimap Update
        // postfix that draws highlights.
        _harmony = Harmony.CreateAndPatchAll(typeof(Plugin).Assembly, PluginGuid);
        Log.LogInfo($"{PluginName} {PluginVersion} loaded");
    }

    private void Update()
    {
        // No hotkeys before a character is in the world, since the toggle messages go through the
        // local player.
        if (Player.m_localPlayer == null || IsTyping())
        {
            return;
        }

        // Each shortcut flips its setting once per press, because IsPressed only fires on the
        // frame the main key goes down.
        if (IsPressed(ToggleHudMarkersKey.Value))
        {
            // Writing Value updates the config entry in place, so the HUD code sees the new state
            // on its next read.
            ShowHudMarkers.Value = !ShowHudMarkers.Value;
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "HUD markers: " + (ShowHudMarkers.Value ? "on" : "off"));
        }

        if (IsPressed(ToggleHudIconsKey.Value))
        {
            HudShowIcon.Value = !HudShowIcon.Value;
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "HUD icons: " + (HudShowIcon.Value ? "on" : "off"));
        }
    }

    // Don't react to a hotkey while the player is typing in chat / console /
    // sign editing.
    private static bool IsTyping()
    {
        // Chat is checked for null first because its instance may not exist yet; the other checks
        // are static calls.
        return (Chat.instance != null && Chat.instance.HasFocus()) ||
               Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput();
    }

    private static bool IsPressed(KeyboardShortcut shortcut)
    {
        // A main key of None disables the shortcut; otherwise the main key must go down this
        // frame.
        if (shortcut.MainKey == KeyCode.None || !ZInput.GetKeyDown(shortcut.MainKey, false))
        {
            return false;
        }

        // Every listed modifier must be held; other held keys don't block the shortcut.
        foreach (var modifier in shortcut.Modifiers)
        {
            if (!ZInput.GetKey(modifier, false))
            {
                return false;
            }
        }

        return true;
    }

    private void OnDestroy()
    {
        // Null when patching never happened, in which case there is nothing to undo.
        _harmony?.UnpatchSelf();
    }
}
