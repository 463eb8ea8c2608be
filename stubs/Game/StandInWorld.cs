// Stand-in for the game's start: builds the world the plug-in runs in, the way the game sets it up
// (its instances, a local player, the camera, the chat and the minimap). The start and the tests
// share it.
using UnityEngine;

public static class StandInWorld
{
    public const long WorldUID = 1234567;

    /// <summary>Destroys everything earlier and builds a fresh world; the local player stands at the origin.</summary>
    public static Player Build()
    {
        Engine.Reset();
        ZInput.Reset();
        Hud.m_userHidden = false;
        Console.m_visible = false;
        TextInput.m_visible = false;
        Minimap.m_nameInput = false;

        Game.instance = new Game();
        ZNet.instance = new ZNet { m_worldUID = WorldUID };
        Localization.instance = new Localization();
        WorldGenerator.instance = new WorldGenerator();
        ZoneSystem.instance = new ZoneSystem();

        var player = new GameObject("Player").AddComponent<Player>();
        player.transform.position = new Vector3(0f, WorldGenerator.instance.GetHeight(0f, 0f), 0f);
        Player.m_localPlayer = player;
        new GameObject("GameCamera").AddComponent<GameCamera>();
        new GameObject("Chat", typeof(RectTransform)).AddComponent<Chat>();
        new GameObject("Minimap", typeof(RectTransform)).AddComponent<Minimap>();
        return player;
    }
}
