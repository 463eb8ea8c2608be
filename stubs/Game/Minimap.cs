// Stand-in for the game's minimap: pins, its own plain UI, the map's coordinates and the clicks on
// the large map. Nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Bed,
        Player
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public RectTransform m_uiElement;
        public bool m_checked;
    }

    /// <summary>The world is a square this many metres across, centred on the origin.</summary>
    public const float WorldSize = 20000f;
    /// <summary>The part of the world's width that the small map shows (400 m).</summary>
    public const float SmallMapZoom = 0.02f;

    public static Minimap instance;
    /// <summary>Set by the host while a pin name is being typed.</summary>
    public static bool m_nameInput;

    public MapMode m_mode = MapMode.Small;
    public List<PinData> m_pins = new List<PinData>();
    public List<PinData> m_playerPins = new List<PinData>();
    public PinData m_spawnPointPin;
    public bool m_pinUpdateRequired;

    public RawImage m_mapImageSmall;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;
    public GameObject m_pinPrefab;
    public float m_pinSizeSmall = 32f;
    public TMP_Text m_biomeNameSmall;

    private readonly Dictionary<PinType, Sprite> _sprites = new Dictionary<PinType, Sprite>();
    private readonly List<ZNet.PlayerInfo> _players = new List<ZNet.PlayerInfo>();
    private MapMode _builtFor;

    public float PinInteractRadius => 200f;

    public static bool InTextInput() => m_nameInput;

    private void Awake()
    {
        instance = this;
        m_mapImageSmall = NewUI("map_small", transform).AddComponent<RawImage>();
        m_mapImageSmall.rectTransform.sizeDelta = new Vector2(200f, 200f);
        m_pinRootSmall = (RectTransform)NewUI("pin_root_small", m_mapImageSmall.transform).transform;
        m_pinRootLarge = (RectTransform)NewUI("pin_root_large", transform).transform;
        // Pins are placed by anchoredPosition from the small map's bottom-left corner.
        m_pinPrefab = NewUI("pin", transform);
        m_pinPrefab.AddComponent<Image>();
        NewUI("Checked", m_pinPrefab.transform).AddComponent<Image>();
        m_biomeNameSmall = NewUI("biome_small", m_mapImageSmall.transform).AddComponent<TextMeshProUGUI>();
        m_biomeNameSmall.font = new TMP_FontAsset { name = "map font" };
        m_biomeNameSmall.fontSharedMaterial = new Material { name = "map font material" };
    }

    private static GameObject NewUI(string name, Transform parent)
    {
        var gameObject = new GameObject(name, typeof(RectTransform));
        gameObject.transform.SetParent(parent, false);
        return gameObject;
    }

    public Sprite GetSprite(PinType type)
    {
        if (!_sprites.TryGetValue(type, out var sprite))
        {
            // Every pin type gets a blank 1 by 1 sprite named after it, not the game's icon.
            sprite = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            sprite.name = type.ToString();
            _sprites[type] = sprite;
        }
        return sprite;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_icon = GetSprite(type) };
        m_pins.Add(pin);
        return pin;
    }

    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        mx = p.x / WorldSize + 0.5f;
        my = p.z / WorldSize + 0.5f;
    }

    /// <summary>A map point as a position in rect, measured from its bottom-left corner.</summary>
    public Vector2 MapPointToLocalGuiPos(float mx, float my, Rect uvRect, Rect rect) =>
        new Vector2((mx - uvRect.x) / uvRect.width * rect.width, (my - uvRect.y) / uvRect.height * rect.height);

    /// <summary>The large map shows the whole world across the screen's height, centred on the screen.</summary>
    public Vector3 ScreenToWorldPoint(Vector3 screen) => new Vector3(
        (screen.x - Screen.width / 2f) / Screen.height * WorldSize, 0f,
        (screen.y - Screen.height / 2f) / Screen.height * WorldSize);

    /// <summary>Where a world position lies on the large map, for the host to point at.</summary>
    public Vector3 WorldToScreenPoint(Vector3 world) => new Vector3(
        Screen.width / 2f + world.x / WorldSize * Screen.height,
        Screen.height / 2f + world.z / WorldSize * Screen.height, 0f);

    public PinData GetClosestPin(Vector3 pos, float radius, bool mustBeVisible = true)
    {
        PinData closest = null;
        float best = radius;
        foreach (var pin in m_pins)
        {
            float distance = Utils.DistanceXZ(pos, pin.m_pos);
            if (distance < best)
            {
                closest = pin;
                best = distance;
            }
        }
        return closest;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_mode == MapMode.Large && ZInput.GetKeyDown(KeyCode.Mouse0))
        {
            OnMapLeftClick();
        }
        if (m_mode == MapMode.Large && ZInput.GetKeyDown(KeyCode.Mouse1))
        {
            RemovePinUnderPointer();
        }

        var player = Player.m_localPlayer;
        if (player != null)
        {
            WorldToMapPoint(player.transform.position, out float mx, out float my);
            m_mapImageSmall.uvRect = new Rect(mx - SmallMapZoom / 2f, my - SmallMapZoom / 2f, SmallMapZoom, SmallMapZoom);
        }

        _players.Clear();
        ZNet.instance.GetOtherPublicPlayers(_players);
        while (m_playerPins.Count > _players.Count)
        {
            DestroyElement(m_playerPins[m_playerPins.Count - 1]);
            m_playerPins.RemoveAt(m_playerPins.Count - 1);
        }
        for (int i = 0; i < _players.Count; i++)
        {
            if (i == m_playerPins.Count)
            {
                m_playerPins.Add(new PinData { m_type = PinType.Player, m_icon = GetSprite(PinType.Player) });
            }
            m_playerPins[i].m_name = _players[i].m_name;
            m_playerPins[i].m_pos = _players[i].m_position;
        }

        var profile = Game.instance.GetPlayerProfile();
        m_spawnPointPin ??= new PinData { m_type = PinType.Bed, m_icon = GetSprite(PinType.Bed) };
        m_spawnPointPin.m_pos = profile.HaveCustomSpawnPoint() ? profile.GetCustomSpawnPoint() : profile.GetHomePoint();

        bool rebuild = m_pinUpdateRequired || m_mode != _builtFor;
        m_pinUpdateRequired = false;
        _builtFor = m_mode;
        foreach (var pin in AllPins())
        {
            if (rebuild)
            {
                DestroyElement(pin);
            }
            if (pin.m_uiElement == null)
            {
                var element = Instantiate(m_pinPrefab, m_mode == MapMode.Large ? m_pinRootLarge : m_pinRootSmall);
                element.GetComponent<Image>().sprite = pin.m_icon;
                pin.m_uiElement = (RectTransform)element.transform;
            }
        }
    }

    private IEnumerable<PinData> AllPins()
    {
        foreach (var pin in m_pins)
        {
            yield return pin;
        }
        foreach (var pin in m_playerPins)
        {
            yield return pin;
        }
        yield return m_spawnPointPin;
    }

    private static void DestroyElement(PinData pin)
    {
        if (pin.m_uiElement != null)
        {
            Destroy(pin.m_uiElement.gameObject);
        }
    }

    /// <summary>A plain left click on the large map checks or unchecks the pin under the pointer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        var pin = GetClosestPin(ScreenToWorldPoint(ZInput.pointerPosition), PinInteractRadius);
        if (pin != null)
        {
            pin.m_checked = !pin.m_checked;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePinUnderPointer() => RemovePin(ScreenToWorldPoint(ZInput.pointerPosition), PinInteractRadius);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePin(Vector3 pos, float radius)
    {
        var pin = GetClosestPin(pos, radius);
        if (pin == null)
        {
            return false;
        }
        RemovePin(pin);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
        DestroyElement(pin);
    }
}
