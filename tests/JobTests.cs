using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EdgeMapMarker.Tests;

/// <summary>One test a job of the plug-in, through the plug-in as the loader joins it.</summary>
public class JobTests : PluginTest
{
    /// <summary>
    /// Used both as where a target is placed and as where clicks land, so each click hits that
    /// target exactly.
    /// </summary>
    private static readonly Vector3 PortalAt = new Vector3(2400f, 0f, 800f);
    private static readonly Vector3 AstridAt = new Vector3(0f, 30f, -3000f);

    /// <summary>
    /// Empty prefix for a second Harmony owner, so the unload check can tell the plug-in's patches
    /// from someone else's.
    /// </summary>
    private static void NoOp()
    {
    }

    [Fact]
    public void Load_BindsSettingsAndPatches_UnloadRemovesOnlyItsOwnPatches()
    {
        // Shortcuts print as modifiers, then the main key, joined by "+", so LeftAlt with H reads
        // "LeftAlt+H"; any other value uses its own ToString.
        static string Show(object value) => value is KeyboardShortcut k ? string.Join("+", k.Modifiers.Append(k.MainKey)) : value.ToString();
        // Compared as a sequence, so the entries must also come out in this order. The colour's
        // expected text goes through the same Color ToString as the stored value, whatever that
        // format is.
        Assert.Equal(new[]
        {
            "Edge marker/Show icon=True", "Edge marker/Show arrow=True", "Edge marker/Show distance=True",
            "Edge marker/Marker size=0.7", "Tracking/Track key=LeftAlt", "Tracking/Track home by default=True",
            "HUD/Show HUD markers=True", "HUD/Show icon=True", "HUD/Hide within (m)=20",
            "HUD/Toggle HUD markers key=LeftAlt+H", "HUD/Toggle HUD icons key=LeftAlt+I",
            "Players/Show player names=True", "Players/Color players=True", "Tracking/Highlight tracked pins=True",
            "Tracking/Highlight style=Badge", "Tracking/Tracked highlight color=" + new Color(0.3f, 0.95f, 0.4f, 1f)
        }, Plugin.Config.Select(e => $"{e.Key.Section}/{e.Key.Key}={Show(e.Value.BoxedValue)}"));
        // The base class captures console output, so the load line is read back from it.
        Assert.Contains("Edge Map Marker 1.0.0 loaded", Output.ToString());

        // Harmony keeps listing a method after its last patch goes, so only methods with owners count.
        var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Count > 0).ToList();
        // Each method is written as its type, name and parameter type names, and the list is
        // sorted. This keeps the two RemovePin overloads apart and makes the check independent of
        // patch order.
        Assert.Equal(new[]
        {
            "GameCamera.LateUpdate()", "Minimap.OnMapLeftClick()", "Minimap.RemovePin(PinData)",
            "Minimap.RemovePin(Vector3,Single)", "Minimap.RemovePinUnderPointer()", "Minimap.Update()"
        }, patched.Select(m => $"{m.DeclaringType.Name}.{m.Name}({string.Join(",", m.GetParameters().Select(p => p.ParameterType.Name))})").Order());
        // Every listed method must carry the plug-in's id as its only owner.
        Assert.All(patched, m => Assert.Equal(new[] { Plugin.PluginGuid }, Harmony.GetPatchInfo(m).Owners));
        // Update is patched twice by the plug-in, both times as a postfix.
        Assert.Equal(2, Harmony.GetPatchInfo(AccessTools.Method(typeof(Minimap), "Update")).Postfixes.Count);

        // A foreign owner patches GetClosestPin before the plug-in goes, so unloading must drop
        // the plug-in's patches without touching this one.
        var other = new Harmony("someone.else");
        var closestPin = AccessTools.Method(typeof(Minimap), "GetClosestPin");
        other.Patch(closestPin, prefix: new HarmonyMethod(typeof(JobTests), nameof(NoOp)));
        // No frame runs before the next check, so destroying the object has to unpatch at once.
        Object.Destroy(Plugin.gameObject);
        Assert.Equal(new[] { closestPin }, Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Count > 0));
        // Harmony's patch state outlives the test, so the foreign patch is removed here to keep
        // later tests from seeing it.
        other.UnpatchSelf();
    }

    [Fact]
    public void EdgeMarkers_ShowOffMapTargetsOnTheSmallMapEdge()
    {
        Game.instance.GetPlayerProfile().m_homePoint = new Vector3(-900f, 0f, 1200f);
        Minimap.AddPin(new Vector3(850f, 0f, 0f), Minimap.PinType.Icon0, "Portal");
        Minimap.AddPin(new Vector3(50f, 0f, 50f), Minimap.PinType.Icon1, "Mine");
        AddPlayer("Astrid", new Vector3(0f, 30f, -12300f));
        Player.m_customData[PinsKey] = "0|850|0|3;1|50|50|3";
        Player.m_customData[PlayersKey] = "Astrid\t3";
        // The saves track Portal, Mine and Astrid in both views, and home is tracked by default.
        Frame();

        // 400 m across 200 units: home lies at offset (-450, 600), Portal at (425, 0), Astrid at
        // (0, -6150); each part is moved along that line to its inset from the edge (x 0.7).
        var (icon, arrow, label) = EdgeView(0);
        // Home's offset (-450, 600) is larger on y, so y goes to the icon's inset and x follows at
        // 0.6/0.8 of it: y = 100 + 77.6 = 177.6 and x = 100 − 58.2 = 41.8. The arrow and label
        // repeat this at insets 5.6 and 42, which are 8 and 60 times 0.7.
        Near(new Vector2(41.8f, 177.6f), icon.anchoredPosition);
        Near(new Vector2(29.2f, 194.4f), arrow.anchoredPosition);
        Near(new Vector2(56.5f, 158f), label.rectTransform.anchoredPosition);
        Assert.Equal(Minimap.GetSprite(Minimap.PinType.Bed), icon.GetComponent<UnityEngine.UI.Image>().sprite);
        // The icon is scaled by the Marker size setting, 0.7 by default.
        Assert.Equal(new Vector3(0.7f, 0.7f, 1f), icon.localScale);
        // As the expected texts show, distances count from the origin: home at (-900, 1200) is
        // 1500 m, shown in kilometres with one decimal.
        Assert.Equal("1.5 km", label.text);

        (icon, arrow, label) = EdgeView(1);
        // Portal lies straight along +x, so its parts sit on the centre line at y 100, inset 22.4,
        // 5.6 and 42 units from the right edge.
        Near(new Vector2(177.6f, 100f), icon.anchoredPosition);
        Near(new Vector2(194.4f, 100f), arrow.anchoredPosition);
        Near(new Vector2(158f, 100f), label.rectTransform.anchoredPosition);
        // The arrow is turned so that its up direction points at the target, here along +x.
        Near(1f, (arrow.localRotation * Vector3.up).x);
        Assert.Equal("850 m", label.text);
        // The pin label stays white, unlike the player's label and arrow below.
        Assert.Equal(Color.white, label.color);

        (icon, arrow, label) = EdgeView(2);
        Near(new Vector2(100f, 22.4f), icon.anchoredPosition);
        Near(new Vector2(100f, 5.6f), arrow.anchoredPosition);
        Near(-1f, (arrow.localRotation * Vector3.up).y);
        // Player markers put the name first, then the distance.
        Assert.Equal("Astrid 12.3 km", label.text);
        Assert.Equal(PlayerTracker.ColorFor("Astrid"), label.color);
        Assert.Equal(PlayerTracker.ColorFor("Astrid"), arrow.GetComponent<UnityEngine.UI.Image>().color);
        // Mine at (50, 50) is only 25 units off the centre on each axis, inside the map, so just
        // three views exist: an icon, an arrow and a label each, nine children.
        Assert.Equal(9, EdgeRoot.childCount);

        // Astrid comes inside the map: the view left over hides.
        ZNet.instance.m_players[0] = new ZNet.PlayerInfo { m_name = "Astrid", m_position = new Vector3(0f, 30f, -50f) };
        // Astrid is now 25 units below the centre. Her view is switched off but kept, so the
        // children stay where EdgeView looks for them.
        Frame();
        Assert.Equal(new[] { "1.5 km", "850 m" }, EdgeLabels());
        Assert.False(EdgeView(2).Icon.gameObject.activeSelf);
        Assert.False(EdgeView(2).Arrow.gameObject.activeSelf);

        // The layer is off while the large map shows, and also when there is no local player.
        Minimap.m_mode = Minimap.MapMode.Large;
        Frame();
        Assert.False(EdgeRoot.gameObject.activeSelf);
        Minimap.m_mode = Minimap.MapMode.Small;
        Player.m_localPlayer = null;
        Frame();
        Assert.False(EdgeRoot.gameObject.activeSelf);
    }

    [Fact]
    public void HudMarkers_LabelTargetsOnScreenOrAtItsSideEdges()
    {
        Game.instance.GetPlayerProfile().m_homePoint = new Vector3(0f, 0f, 1500f);
        Minimap.AddPin(new Vector3(10f, 0f, 0f), Minimap.PinType.Icon0, "Near");
        Minimap.AddPin(new Vector3(300f, 0f, -3000f), Minimap.PinType.Icon1, "");
        AddPlayer("Astrid", new Vector3(-100f, 32f, -500f));
        Player.m_customData[PinsKey] = "0|10|0|3;1|300|-3000|2";
        Player.m_customData[PlayersKey] = "Astrid\t3";
        // Near and Astrid are tracked in both views and the far pin in the HUD only; home is
        // tracked by default.
        Frame();

        // Home lies straight ahead at eye height (ground 32 + 2 m); the unnamed pin lies behind to
        // the right, Astrid behind to the left; the pin within 20 m gets no label.
        var labels = HudLabels();
        // The order here is home, pins, then players. A pin without a name shows only its
        // distance: 3015 m reads "3.0 km".
        Assert.Equal(new[] { "Home (1.5 km)", "3.0 km", "Astrid (510 m)" }, labels.Select(l => l.Text));
        // Home, straight ahead, lands at the screen centre, 960 by 540.
        Near(960f, labels[0].Position.x);
        Near(540f, labels[0].Position.y);
        Assert.Equal(100f, labels[0].Position.z);
        Assert.Equal(Minimap.GetSprite(Minimap.PinType.Bed), labels[0].Icon);
        // Targets behind the camera are pinned 100 px in from the side they lie toward: 1820 = 2 ×
        // 960 − 100 on the right, and 100 on the left.
        Assert.Equal(1820f, labels[1].Position.x);
        Assert.Equal(100f, labels[2].Position.x);
        // A player's label takes that player's colour.
        Assert.Equal(PlayerTracker.ColorFor("Astrid"), labels[2].Color);

        // With HUD icons off, every icon object is inactive, which HudLabels reads as null.
        Plugin.HudShowIcon.Value = false;
        Frame();
        Assert.All(HudLabels(), l => Assert.Null(l.Icon));

        // Each of these hides every HUD label: the large map, a HUD the user has hidden, and the
        // HUD markers setting turned off.
        Minimap.m_mode = Minimap.MapMode.Large;
        Frame();
        Assert.Empty(HudLabels());
        Minimap.m_mode = Minimap.MapMode.Small;
        Hud.m_userHidden = true;
        Frame();
        Assert.Empty(HudLabels());
        Hud.m_userHidden = false;
        Plugin.ShowHudMarkers.Value = false;
        Frame();
        Assert.Empty(HudLabels());
    }

    [Fact]
    public void TrackKeyAndLeftClick_TogglesTrackingOfPinHomeAndPlayer()
    {
        var portal = Minimap.AddPin(PortalAt, Minimap.PinType.Icon0, "Portal");
        Game.instance.GetPlayerProfile().m_homePoint = new Vector3(-3000f, 0f, 0f);
        AddPlayer("Astrid", AstridAt);
        Frame();

        // With the track key held, a left click on an untracked target starts tracking it in both
        // views, saved as 3.
        Click(KeyCode.Mouse0, PortalAt);
        Assert.Equal("0|2400|800|3", Player.m_customData[PinsKey]);
        // Home is tracked by default, so this click stops it.
        Click(KeyCode.Mouse0, new Vector3(-3000f, 0f, 0f));
        Click(KeyCode.Mouse0, AstridAt);
        // Clicking Portal a second time stops it. With no tracked pin left, the pins key is
        // removed rather than left empty, while home is saved as "0".
        Click(KeyCode.Mouse0, PortalAt);
        Assert.Equal(new[]
        {
            "Tracking: Portal (minimap + HUD)", "Stopped tracking: Home", "Tracking: Astrid (minimap + HUD)",
            "Stopped tracking: Portal"
        }, Messages);
        Assert.False(Player.m_customData.ContainsKey(PinsKey));
        Assert.Equal("0", Player.m_customData[HomeKey]);
        Assert.Equal("Astrid\t3", Player.m_customData[PlayersKey]);

        // Without the track key the game's own click runs.
        Click(KeyCode.Mouse0, PortalAt, trackKey: false);
        // The pin's checked mark and the unchanged message count show that the plug-in stayed out
        // of this click.
        Assert.True(portal.m_checked);
        Assert.Equal(4, Messages.Count);
    }

    [Fact]
    public void TrackKeyAndRightClick_CyclesWhereATrackedTargetShows()
    {
        Minimap.AddPin(PortalAt, Minimap.PinType.Icon0, "Portal");
        var camp = Minimap.AddPin(new Vector3(-2400f, 0f, 0f), Minimap.PinType.Icon1, "Camp");
        Game.instance.GetPlayerProfile().m_homePoint = new Vector3(-3000f, 0f, 3000f);
        AddPlayer("Astrid", AstridAt);
        Player.m_customData[PinsKey] = "0|2400|800|3";
        Player.m_customData[PlayersKey] = "Astrid\t3";
        Frame();

        // Each right click with the track key moves a tracked target from both to minimap only, to
        // HUD only and back to both. Home starts at both because it is tracked by default, so one
        // step saves "1".
        Click(KeyCode.Mouse1, PortalAt);
        Assert.Equal("0|2400|800|1", Player.m_customData[PinsKey]);
        Click(KeyCode.Mouse1, PortalAt);
        Click(KeyCode.Mouse1, PortalAt);
        Click(KeyCode.Mouse1, new Vector3(-3000f, 0f, 3000f));
        Click(KeyCode.Mouse1, AstridAt);
        // Camp is not tracked, so this click changes and reports nothing. The pin also survives,
        // so the held track key keeps the game's right-click removal from running.
        Click(KeyCode.Mouse1, camp.m_pos);
        Assert.Equal(new[]
        {
            "Portal: minimap only", "Portal: HUD only", "Portal: minimap + HUD", "Home: minimap only",
            "Astrid: minimap only"
        }, Messages);
        Assert.Equal("1", Player.m_customData[HomeKey]);
        Assert.Equal("Astrid\t1", Player.m_customData[PlayersKey]);
        Assert.Contains(camp, Minimap.m_pins);

        // An untracked home is left alone.
        Player.m_customData[HomeKey] = "0";
        Click(KeyCode.Mouse1, new Vector3(-3000f, 0f, 3000f));
        Assert.Equal(5, Messages.Count);
        Assert.Equal("0", Player.m_customData[HomeKey]);

        // Without the track key the game's own right click removes the pin.
        Click(KeyCode.Mouse1, camp.m_pos, trackKey: false);
        Assert.DoesNotContain(camp, Minimap.m_pins);
    }

    [Fact]
    public void Tracking_IsSavedAndReloadedPerWorld()
    {
        Game.instance.GetPlayerProfile().m_homePoint = new Vector3(-3000f, 0f, 0f);
        Minimap.AddPin(PortalAt, Minimap.PinType.Icon0, "Portal");
        AddPlayer("Astrid", AstridAt);
        Frame();
        // This world ends with Portal in both views, Astrid on the minimap only after one right
        // click, and home untracked.
        Click(KeyCode.Mouse0, PortalAt);
        Click(KeyCode.Mouse0, AstridAt);
        Click(KeyCode.Mouse1, AstridAt);
        Click(KeyCode.Mouse0, new Vector3(-3000f, 0f, 0f));

        // Another world: nothing tracked there, home follows the default.
        ZNet.instance.m_worldUID = 99;
        // A new minimap starts without pins, so Portal is added again.
        NewMinimap();
        Minimap.AddPin(PortalAt, Minimap.PinType.Icon0, "Portal");
        Frame();
        // The only label is home at (-3000, 0, 0), 3.0 km away, because with nothing saved home
        // follows the default.
        Assert.Equal(new[] { "3.0 km" }, EdgeLabels());
        Plugin.TrackHomeByDefault.Value = false;
        Frame();
        Assert.Empty(EdgeLabels());

        ZNet.instance.m_worldUID = StandInWorld.WorldUID;
        NewMinimap();
        Minimap.AddPin(PortalAt, Minimap.PinType.Icon0, "Portal");
        Frame();
        // Portal, 2530 m away, shows as 2.5 km on both layers, Astrid shows on the minimap only,
        // and home stays off.
        Assert.Equal(new[] { "2.5 km", "Astrid 3.0 km" }, EdgeLabels());
        Assert.Equal(new[] { "Portal (2.5 km)" }, HudLabels().Select(l => l.Text));
    }

    [Fact]
    public void RemovedPin_StopsTrackingAfterTheGrace_RebuiltPinStaysTracked()
    {
        var portal = Minimap.AddPin(PortalAt, Minimap.PinType.Icon0, "Portal");
        Player.m_customData[PinsKey] = "0|2400|800|3";
        Frame();

        // The game removes the pin and builds it again later.
        Minimap.RemovePin(portal);
        // Thirty frames pass with the pin gone and no message follows, as the empty list below
        // confirms. A removal made straight through RemovePin therefore leaves tracking on, and
        // the rebuilt pin is tracked again.
        Frame(30);
        Minimap.AddPin(PortalAt, Minimap.PinType.Icon0, "Portal");
        Frame();
        Assert.Equal(new[] { "2.5 km" }, EdgeLabels());

        // The user removes it.
        Click(KeyCode.Mouse1, PortalAt, trackKey: false);
        // Counting the click's own frame, tracking still holds after 16 frames and has ended, with
        // its reason, by 26.
        Frame(15);
        Assert.Empty(Messages);
        Frame(10);
        Assert.Equal(new[] { "Stopped tracking: pin removed" }, Messages);
        Assert.False(Player.m_customData.ContainsKey(PinsKey));
    }

    [Fact]
    public void TrackedPins_GetAHighlightThatFollowsTheSettings()
    {
        var portal = Minimap.AddPin(PortalAt, Minimap.PinType.Icon0, "Portal");
        var camp = Minimap.AddPin(new Vector3(-2400f, 0f, 0f), Minimap.PinType.Icon1, "Camp");
        AddPlayer("Astrid", AstridAt);
        AddPlayer("Bjorn", new Vector3(100f, 30f, 100f));
        Player.m_customData[PinsKey] = "0|2400|800|3";
        Player.m_customData[PlayersKey] = "Astrid\t3";
        var color = new Color(0.3f, 0.95f, 0.4f, 0.5f);
        Plugin.HighlightColor.Value = color;
        Frame();

        Assert.Equal(color, Highlight(portal).color);
        // The default Badge style starts the highlight at 0.71 of the pin element on each axis.
        Assert.Equal(new Vector2(0.71f, 0.71f), Highlight(portal).rectTransform.anchorMin);
        // Home is tracked by default, so its spawn-point pin is highlighted too.
        Assert.Equal(color, Highlight(Minimap.m_spawnPointPin).color);
        // A tracked player's highlight uses the player colour with the setting's alpha. Untracked
        // Bjorn and Camp get none.
        Assert.Equal(PlayerTracker.ColorFor("Astrid") with { a = 0.5f }, Highlight(Minimap.m_playerPins[0]).color);
        Assert.Null(Highlight(Minimap.m_playerPins[1]));
        Assert.Null(Highlight(camp));

        Plugin.HighlightStyleSetting.Value = HighlightStyle.Ring;
        Frame();
        // Ring moves the lower-left anchor to 0.12 outside the pin element.
        Assert.Equal(new Vector2(-0.12f, -0.12f), Highlight(portal).rectTransform.anchorMin);
        // Asking the map to rebuild its pins must not lose the highlight.
        Minimap.m_pinUpdateRequired = true;
        Frame();
        Assert.NotNull(Highlight(portal));

        // Untracking Portal removes its highlight, and turning the setting off removes home's as
        // well.
        Click(KeyCode.Mouse0, PortalAt);
        Frame();
        Assert.Null(Highlight(portal));
        Plugin.HighlightTracked.Value = false;
        Frame();
        Assert.Null(Highlight(Minimap.m_spawnPointPin));
    }

    [Fact]
    public void Hotkeys_FlipTheHudSettings()
    {
        PressKeys(KeyCode.LeftAlt, KeyCode.H);
        PressKeys(KeyCode.LeftAlt, KeyCode.I);
        // H without LeftAlt toggles nothing, so only two messages appear.
        PressKeys(KeyCode.H);
        Assert.False(Plugin.ShowHudMarkers.Value);
        Assert.False(Plugin.HudShowIcon.Value);
        Assert.Equal(new[] { "HUD markers: off", "HUD icons: off" }, Messages);
    }
}
