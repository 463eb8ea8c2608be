// The start: plays the host's part. It builds the stand-in world, loads the plug-in as BepInEx
// does, plays a short session and prints what the screen shows.
using Out = System.Console;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Build destroys any earlier world, resets input and returns the local player at the origin; the
// minimap's Awake sets Minimap.instance during that call.
var player = StandInWorld.Build();
var minimap = Minimap.instance;
// No custom spawn point is set, so the minimap's spawn pin takes this home point on its next
// Update.
Game.instance.GetPlayerProfile().m_homePoint = new Vector3(-900f, 0f, 1200f);
ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = "Astrid", m_position = new Vector3(600f, 35f, -300f) });
var portal = minimap.AddPin(new Vector3(2400f, 0f, 800f), Minimap.PinType.Icon0, "Portal");
minimap.AddPin(new Vector3(100f, 0f, 50f), Minimap.PinType.Icon1, "Mine");

// The loader finds the type that carries [BepInPlugin] and adds it to a GameObject.
var pluginType = Assembly.Load("EdgeMapMarker").GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
// AddComponent runs the plug-in's Awake at once; the frame that follows gives it its first Update
// and LateUpdate.
new GameObject("BepInEx_Manager").AddComponent(pluginType);
Engine.RunFrame();

Out.WriteLine("> open the large map; left Alt + left click on Portal and on Astrid, left Alt + right click on Portal");
minimap.m_mode = Minimap.MapMode.Large;
// The mode now differs from the one the pin elements were built for, so this frame rebuilds them
// under the large map's root.
Engine.RunFrame();
ZInput.Press(KeyCode.LeftAlt);
Click(KeyCode.Mouse0, portal.m_pos);
// Astrid is a player pin, not an entry of m_pins, and stands about 610 m from Mine, beyond the 200
// m interact radius, so the minimap's own closest-pin lookup finds nothing here.
Click(KeyCode.Mouse0, ZNet.instance.m_players[0].m_position);
Click(KeyCode.Mouse1, portal.m_pos);
ZInput.Release(KeyCode.LeftAlt);

Out.WriteLine("> close the map, walk 50 m north");
minimap.m_mode = Minimap.MapMode.Small;
for (int i = 0; i < 10; i++)
{
    // Ten steps of 5 m along +z take the player from z 0 to z 50; z is the map's vertical axis.
    player.transform.position += new Vector3(0f, 0f, 5f);
    Engine.RunFrame();
}
PrintScreen();

Out.WriteLine("> left Alt + H");
ZInput.Press(KeyCode.LeftAlt);
ZInput.Press(KeyCode.H);
Engine.RunFrame();
ZInput.Release(KeyCode.H);
ZInput.Release(KeyCode.LeftAlt);
PrintScreen();

void Click(KeyCode button, Vector3 world)
{
    // WorldToScreenPoint is the inverse of the minimap's ScreenToWorldPoint, so the click lands on
    // exactly this world point.
    ZInput.pointerPosition = minimap.WorldToScreenPoint(world);
    ZInput.Press(button);
    Engine.RunFrame();
    // The press counts as down only in the frame after Press, so releasing after that single frame
    // gives one down event per click.
    ZInput.Release(button);
}

void PrintScreen()
{
    Out.WriteLine($"Small map 200 x 200, player at {Show(player.transform.position)}. Edge markers (from its bottom-left corner):");
    var root = minimap.m_pinRootSmall.Find("EdgeMapMarker");
    for (int i = 0; root != null && i < root.childCount; i++)
    {
        var part = (RectTransform)root.GetChild(i);
        if (!part.gameObject.activeSelf)
        {
            continue;
        }
        string what = part.GetComponent<TMP_Text>() is { } label ? $"\"{label.text}\" {Show(label.color)}"
            : part.GetComponent<Image>() is { } image ? part.gameObject.name == "Arrow"
                ? $"{Show(image.color)}, points {Show(part.localRotation * Vector3.up)}"
                : $"sprite {image.sprite.name}"
            : "";
        Out.WriteLine($"  {part.gameObject.name,-8} at {Show(part.anchoredPosition)} {what}");
    }

    Out.WriteLine($"HUD labels on the {Screen.width} x {Screen.height} screen:");
    var chat = Chat.instance.transform;
    for (int i = 0; i < chat.childCount; i++)
    {
        var hud = chat.GetChild(i);
        if (hud.gameObject.name != "EdgeMapMarkerHud" || !hud.gameObject.activeSelf)
        {
            continue;
        }
        var text = hud.Find("Text").GetComponent<TMP_Text>();
        var icon = hud.Find("Icon").GetComponent<Image>();
        Out.WriteLine($"  \"{text.text}\" at {Show(hud.position)} {Show(text.color)}" +
                          (icon.gameObject.activeSelf ? $", icon {icon.sprite.name} above" : ""));
    }
}

// The 0.# format keeps at most one decimal, so 31.96 prints as 32.
static string Show(object value) => value switch
{
    Vector2 v => $"({v.x:0.#}, {v.y:0.#})",
    Vector3 v => $"({v.x:0.#}, {v.y:0.#}, {v.z:0.#})",
    Color c => $"rgba({c.r:0.##}, {c.g:0.##}, {c.b:0.##}, {c.a:0.##})",
    _ => value.ToString()
};
