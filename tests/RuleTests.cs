/*
 * Pins down the smaller rules under the plug-in's jobs: how distances and view choices are written
 * and read, case-blind player colours, and the per-part edge settings. It also covers which target
 * a click picks, how older save strings still load, and when hotkeys stay quiet. Static helpers
 * are called directly. The rest go through the fresh plug-in and world from PluginTest, with saved
 * data seeded before the first frame.
 */
using System;
using UnityEngine;
using Xunit;

namespace EdgeMapMarker.Tests;

/// <summary>The rules the jobs rest on, where a fault would hide.</summary>
public class RuleTests : PluginTest
{
    [Fact]
    public void FormatDistance_ShowsMetresBelowOneKilometreAndKilometresAbove()
    {
        // Below 1000 the text is whole metres. From 1000 it is kilometres with one decimal, so
        // 12345 reads 12.3.
        Assert.Equal("999 m", EdgeMarker.FormatDistance(999.4f));
        Assert.Equal("1.0 km", EdgeMarker.FormatDistance(1000f));
        Assert.Equal("12.3 km", EdgeMarker.FormatDistance(12345f));
    }

    [Fact]
    public void MarkerViews_CycleDescribeAndParseWithBothAsFallback()
    {
        // Next steps from both to minimap only, to HUD only and back to both.
        Assert.Equal(MarkerViews.Minimap, MarkerViews.Both.Next());
        Assert.Equal(MarkerViews.Hud, MarkerViews.Minimap.Next());
        Assert.Equal(MarkerViews.Both, MarkerViews.Hud.Next());
        Assert.Equal("minimap + HUD", MarkerViews.Both.Describe());
        Assert.Equal("minimap only", MarkerViews.Minimap.Describe());
        Assert.Equal("HUD only", MarkerViews.Hud.Describe());
        Assert.Equal(MarkerViews.Hud, MarkerViewsExtensions.Parse("2"));
        // Any text outside the known values, numeric or not, parses as Both, so a damaged save
        // still shows the target in both places.
        Assert.All(new[] { "0", "4", "-1", "x", "" }, s => Assert.Equal(MarkerViews.Both, MarkerViewsExtensions.Parse(s)));
    }

    [Fact]
    public void ColorFor_IsTheSameWhateverTheCaseOfTheName()
    {
        Assert.Equal(PlayerTracker.ColorFor("Astrid"), PlayerTracker.ColorFor("aSTRID"));
    }

    [Fact]
    public void EdgeMarker_SettingsSwitchItsParts()
    {
        Minimap.AddPin(new Vector3(850f, 0f, 0f), Minimap.PinType.Icon0, "Portal");
        AddPlayer("Astrid", new Vector3(0f, 30f, -12300f));
        Player.m_customData[PinsKey] = "0|850|0|3";
        Player.m_customData[PlayersKey] = "Astrid\t3";
        Plugin.ShowIcon.Value = false;
        Plugin.ShowArrow.Value = false;
        Plugin.ShowPlayerNames.Value = false;
        Frame();
        // Hidden parts are switched off, not removed.
        Assert.False(EdgeView(0).Icon.gameObject.activeSelf);
        Assert.False(EdgeView(0).Arrow.gameObject.activeSelf);
        // With names off, Astrid's label keeps only the distance.
        Assert.Equal(new[] { "850 m", "12.3 km" }, EdgeLabels());

        Plugin.ShowPlayerNames.Value = true;
        Plugin.ShowDistance.Value = false;
        Frame();
        // With distance off, the pin's label has nothing left and is hidden, while Astrid keeps
        // her name.
        Assert.Equal(new[] { "Astrid" }, EdgeLabels());
    }

    [Fact]
    public void Click_NearestOfPlayerHomeAndPinWins()
    {
        Minimap.AddPin(new Vector3(1000f, 0f, 0f), Minimap.PinType.Icon0, "Portal");
        Game.instance.GetPlayerProfile().m_homePoint = new Vector3(1060f, 0f, 0f);
        AddPlayer("Astrid", new Vector3(1120f, 30f, 0f));
        Frame();

        // The targets are 60 m apart. Each of the first three clicks is 10 m from one of them, and
        // the nearest is picked whatever its kind.
        Click(KeyCode.Mouse0, new Vector3(1010f, 0f, 0f));
        Click(KeyCode.Mouse0, new Vector3(1070f, 0f, 0f));
        Click(KeyCode.Mouse0, new Vector3(1110f, 0f, 0f));
        // A click 280 m from the nearest target picks nothing and shows no message.
        Click(KeyCode.Mouse0, new Vector3(1400f, 0f, 0f));
        Assert.Equal(new[] { "Tracking: Portal (minimap + HUD)", "Stopped tracking: Home", "Tracking: Astrid (minimap + HUD)" }, Messages);
    }

    [Fact]
    public void Load_ReadsTheOlderSaveForms()
    {
        const string olderHomeKey = "EdgeMapMarker.Home.1234567";
        Plugin.TrackHomeByDefault.Value = false;
        Game.instance.GetPlayerProfile().m_homePoint = new Vector3(-3000f, 0f, 0f);
        Minimap.AddPin(new Vector3(2400f, 0f, 800f), Minimap.PinType.Icon0, "Portal");
        AddPlayer("Astrid", new Vector3(0f, 30f, -3000f));
        // The three-field entry still tracks Portal in both views, and the other entries add
        // nothing. Astrid's line has no views field but still shows in the HUD.
        Player.m_customData[PinsKey] = "0|2400|800;junk;;1|x|0|3";
        Player.m_customData[PlayersKey] = "Astrid\n";
        // The older home key turns home on even though the default is off.
        Player.m_customData[olderHomeKey] = "1";
        Frame();
        Assert.Equal(new[] { "Home (3.0 km)", "Portal (2.5 km)", "Astrid (3.0 km)" }, HudLabels().ConvertAll(l => l.Text));

        // Toggling home writes the new key and drops the older one.
        Click(KeyCode.Mouse0, new Vector3(-3000f, 0f, 0f));
        Assert.Equal("0", Player.m_customData[HomeKey]);
        Assert.False(Player.m_customData.ContainsKey(olderHomeKey));
    }

    [Fact]
    public void Hotkeys_AreIgnoredWhileTypingOrWithoutAPlayer_AndAShortcutWithoutMainKeyNeverFires()
    {
        var typing = new Action<bool>[]
        {
            on => Chat.instance.m_hasFocus = on, on => global::Console.m_visible = on,
            on => TextInput.m_visible = on, on => Minimap.m_nameInput = on, on => Player.m_localPlayer = on ? null : Player
        };
        foreach (var set in typing)
        {
            set(true);
            // Each state in turn must block LeftAlt+H: chat focus, the console, a text input, the
            // pin-name input, and no local player.
            PressKeys(KeyCode.LeftAlt, KeyCode.H);
            set(false);
        }
        // A shortcut whose main key is None must not fire, even when None is pressed.
        Plugin.ToggleHudIconsKey.Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.None);
        PressKeys(KeyCode.None);
        Assert.True(Plugin.ShowHudMarkers.Value);
        Assert.True(Plugin.HudShowIcon.Value);
        Assert.Empty(Messages);
    }
}
