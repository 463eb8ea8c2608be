using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The plug-in keeps static state and the world is global, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EdgeMapMarker.Tests;

/// <summary>
/// Each test gets a fresh stand-in world with the plug-in loaded as the loader does it, and
/// unloaded afterwards.
/// </summary>
public abstract class PluginTest : System.IDisposable
{
    protected const string PinsKey = "EdgeMapMarker.Tracked.1234567";
    protected const string HomeKey = "EdgeMapMarker.HomeViews.1234567";
    protected const string PlayersKey = "EdgeMapMarker.Players.1234567";

    protected readonly StringWriter Output = new StringWriter();
    protected readonly Player Player;
    protected static Minimap Minimap => Minimap.instance;
    protected readonly Plugin Plugin;

    protected PluginTest()
    {
        System.Console.SetOut(Output);
        Player = StandInWorld.Build();
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    public void Dispose() => UnityEngine.Object.Destroy(Plugin.gameObject);

    protected List<string> Messages => Player.m_messages;

    protected static void Frame(int count = 1)
    {
        for (int i = 0; i < count; i++)
        {
            Engine.RunFrame();
        }
    }

    protected static void AddPlayer(string name, Vector3 position) =>
        ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = name, m_position = position });

    /// <summary>Clicks a mouse button on the large map at a world position, holding the track key unless told not to.</summary>
    protected static void Click(KeyCode button, Vector3 world, bool trackKey = true)
    {
        Minimap.m_mode = Minimap.MapMode.Large;
        if (trackKey)
        {
            ZInput.Press(KeyCode.LeftAlt);
        }
        ZInput.pointerPosition = Minimap.WorldToScreenPoint(world);
        ZInput.Press(button);
        Frame();
        ZInput.Release(button);
        ZInput.Release(KeyCode.LeftAlt);
    }

    protected static void PressKeys(params KeyCode[] keys)
    {
        foreach (var key in keys)
        {
            ZInput.Press(key);
        }
        Frame();
        foreach (var key in keys)
        {
            ZInput.Release(key);
        }
    }

    /// <summary>The edge marker layer on the small map, or null before the first small-map frame.</summary>
    protected static Transform EdgeRoot => Minimap.m_pinRootSmall.Find("EdgeMapMarker");

    /// <summary>The icon, arrow and label of the n-th edge marker view.</summary>
    protected static (RectTransform Icon, RectTransform Arrow, TMP_Text Label) EdgeView(int n) => (
        (RectTransform)EdgeRoot.GetChild(3 * n), (RectTransform)EdgeRoot.GetChild(3 * n + 1),
        EdgeRoot.GetChild(3 * n + 2).GetComponent<TMP_Text>());

    /// <summary>The texts of the edge marker labels shown.</summary>
    protected static List<string> EdgeLabels()
    {
        var texts = new List<string>();
        for (int i = 2; EdgeRoot != null && EdgeRoot.gameObject.activeSelf && i < EdgeRoot.childCount; i += 3)
        {
            if (EdgeRoot.GetChild(i).gameObject.activeSelf)
            {
                texts.Add(EdgeRoot.GetChild(i).GetComponent<TMP_Text>().text);
            }
        }
        return texts;
    }

    /// <summary>Replaces the minimap with a new one, as the game does for each session.</summary>
    protected static void NewMinimap()
    {
        UnityEngine.Object.Destroy(Minimap.gameObject);
        new GameObject("Minimap", typeof(RectTransform)).AddComponent<Minimap>();
    }

    /// <summary>The HUD labels shown: text, screen position and the icon when it shows.</summary>
    protected static List<(string Text, Vector3 Position, Color Color, Sprite Icon)> HudLabels()
    {
        var labels = new List<(string, Vector3, Color, Sprite)>();
        var chat = Chat.instance.transform;
        for (int i = 0; i < chat.childCount; i++)
        {
            var root = chat.GetChild(i);
            if (root.gameObject.name == "EdgeMapMarkerHud" && root.gameObject.activeSelf)
            {
                var text = root.Find("Text").GetComponent<TMP_Text>();
                var icon = root.Find("Icon").GetComponent<Image>();
                labels.Add((text.text, root.position, text.color, icon.gameObject.activeSelf ? icon.sprite : null));
            }
        }
        return labels;
    }

    /// <summary>The tracked highlight on a pin's element, or null.</summary>
    protected static Image Highlight(Minimap.PinData pin) =>
        pin.m_uiElement.Find("EdgeMapMarkerHighlight")?.GetComponent<Image>();

    protected static void Near(float expected, float actual) => Assert.InRange(actual, expected - 0.05f, expected + 0.05f);

    protected static void Near(Vector2 expected, Vector2 actual)
    {
        Near(expected.x, actual.x);
        Near(expected.y, actual.y);
    }
}
