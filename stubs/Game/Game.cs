// Stand-in for the game's classes that the plug-in calls, beside the minimap: the player, the
// profile, the network's player list, input, chat, the camera and the terrain. Plain: stored values
// and flags that the host sets.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    /// <summary>Every message shown, oldest first.</summary>
    public readonly List<string> m_messages = new List<string>();

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(msg);
        System.Console.WriteLine($"[{type}] {msg}");
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft
    }
}

public class Game
{
    public static Game instance;
    public PlayerProfile m_playerProfile = new PlayerProfile();

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
    public Vector3 m_homePoint;
    /// <summary>A bed, when the character has one.</summary>
    public Vector3? m_customSpawnPoint;

    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint.Value;
    public Vector3 GetHomePoint() => m_homePoint;
}

public class ZNet
{
    public struct PlayerInfo
    {
        public string m_name;
        public Vector3 m_position;
    }

    public static ZNet instance;
    public long m_worldUID;
    /// <summary>The other players who share their position, in the network's order.</summary>
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

    public long GetWorldUID() => m_worldUID;
    public void GetOtherPublicPlayers(List<PlayerInfo> players) => players.AddRange(m_players);
}

public class Localization
{
    public static Localization instance;

    public string Localize(string text) => text;
}

public static class ZInput
{
    private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
    private static readonly Dictionary<KeyCode, int> PressedInFrame = new Dictionary<KeyCode, int>();
    public static Vector3 pointerPosition;

    public static bool GetKey(KeyCode key, bool logWarning = true) => Held.Contains(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) =>
        PressedInFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;

    /// <summary>Presses a key or mouse button in the next frame the engine runs; it stays held until released.</summary>
    public static void Press(KeyCode key)
    {
        Held.Add(key);
        PressedInFrame[key] = Time.frameCount + 1;
    }

    public static void Release(KeyCode key) => Held.Remove(key);

    public static void Reset()
    {
        Held.Clear();
        PressedInFrame.Clear();
        pointerPosition = default;
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));

    public static Camera GetMainCamera() => Camera.main;

    /// <summary>Perspective projection to screen pixels; z is the depth, negative behind the camera.</summary>
    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 world)
    {
        var local = Quaternion.Inverse(camera.transform.rotation) * (world - camera.transform.position);
        float focal = Screen.height / 2f / MathF.Tan(camera.fieldOfView * Mathf.Deg2Rad / 2f);
        return new Vector3(Screen.width / 2f + local.x * focal / local.z, Screen.height / 2f + local.y * focal / local.z, local.z);
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;
    public GameObject m_worldTextBase;

    private void Awake()
    {
        instance = this;
        m_worldTextBase = new GameObject("world_text", typeof(RectTransform));
        m_worldTextBase.transform.SetParent(transform, false);
        ((RectTransform)m_worldTextBase.transform).sizeDelta = new Vector2(200f, 30f);
        var text = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
        text.transform.SetParent(m_worldTextBase.transform, false);
        m_worldTextBase.SetActive(false);
    }

    public bool HasFocus() => m_hasFocus;

    /// <summary>Moves a screen point so that rect, centred on it, lies inside the screen.</summary>
    public Vector3 ClampToScreenEdge(Vector3 screen, RectTransform rect, bool clamp)
    {
        float halfWidth = rect.rect.width / 2f;
        float halfHeight = rect.rect.height / 2f;
        screen.x = Mathf.Clamp(screen.x, halfWidth, Screen.width - halfWidth);
        screen.y = Mathf.Clamp(screen.y, halfHeight, Screen.height - halfHeight);
        return screen;
    }
}

public static class Hud
{
    public static bool m_userHidden;

    public static bool IsUserHidden() => m_userHidden;
}

public static class Console
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class GameCamera : MonoBehaviour
{
    public Camera m_camera;

    private void Awake()
    {
        m_camera = gameObject.AddComponent<Camera>();
        Camera.main = m_camera;
    }

    /// <summary>The camera sits at the local player's eyes, looking where the player looks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (player != null)
        {
            transform.position = player.transform.position + Vector3.up * 2f;
            transform.rotation = player.transform.rotation;
        }
    }
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    /// <summary>Ground is loaded only within 200 m of the local player.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = WorldGenerator.instance.GetHeight(p.x, p.z);
        var player = Player.m_localPlayer;
        return player != null && Utils.DistanceXZ(p, player.transform.position) < 200f;
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    /// <summary>Gentle fixed hills around the water level.</summary>
    public float GetHeight(float x, float z) => 32f + 8f * MathF.Sin(x / 700f) * MathF.Cos(z / 700f);
}
