/*
 * Keeps the list of other players the local player has chosen to track, with where each one's
 * marker should show, and feeds them to the marker and highlight code. The public methods that
 * read players go through Refresh. Refresh reloads the per-world list from the local character's
 * custom data the first time a given Minimap is seen, then refills the shared Players list from
 * the network. Toggle and CycleViews change the tracked names and write them back at once with
 * Save.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace EdgeMapMarker;

internal static class PlayerTracker
{
    /// <summary>
    /// Followed by the world's UID, so each world keeps its own tracked list on the same character.
    /// </summary>
    private const string SaveKeyPrefix = "EdgeMapMarker.Players.";

    /// <summary>
    /// Ten colours; ColorFor picks one by hash, so reordering or resizing this array changes every
    /// player's colour.
    /// </summary>
    private static readonly Color[] Palette =
    [
        new(1f, 0.38f, 0.38f), new(0.38f, 0.7f, 1f), new(0.45f, 0.9f, 0.4f),
        new(1f, 0.85f, 0.3f), new(0.8f, 0.5f, 1f), new(0.3f, 0.92f, 0.88f),
        new(1f, 0.6f, 0.2f), new(1f, 0.55f, 0.82f), new(0.75f, 0.95f, 0.3f),
        new(0.62f, 0.62f, 1f)
    ];

    // Tracked names -> where each should show (minimap/HUD/both).
    private static readonly Dictionary<string, MarkerViews> Names = [];

    /// <summary>
    /// Shared scratch list refilled from the network on each query; its contents hold only until
    /// the next refill, which TryFindClosest also does.
    /// </summary>
    private static readonly List<ZNet.PlayerInfo> Players = [];

    /// <summary>
    /// The Minimap the names were last loaded for; a different instance causes the stored list to
    /// be reread.
    /// </summary>
    private static Minimap _loadedFor;

    public static void AddTargets(Minimap minimap, List<PinTracker.Target> targets)
    {
        // False means nothing is tracked, so no network query is made and no targets are added.
        if (!Refresh(minimap))
        {
            return;
        }

        var sprite = minimap.GetSprite(Minimap.PinType.Player);
        foreach (var player in Players)
        {
            // Untracked players are ignored; the stored views decide whether the target reaches
            // the minimap edge, the HUD or both.
            if (Names.TryGetValue(player.m_name, out var views))
            {
                targets.Add(new PinTracker.Target
                {
                    Position = player.m_position,
                    Icon = sprite,
                    Views = views,
                    Label = player.m_name,
                    PlayerName = player.m_name
                });
            }
        }
    }

    public static void AddTrackedPins(Minimap minimap, List<Minimap.PinData> pins)
    {
        if (!Refresh(minimap))
        {
            return;
        }

        // Players and the minimap's player pins are paired by index, so only indexes present in
        // both lists are walked; with three players and two pins, only the first two are checked.
        var count = Mathf.Min(Players.Count, minimap.m_playerPins.Count);
        for (var i = 0; i < count; i++)
        {
            if (Names.ContainsKey(Players[i].m_name))
            {
                pins.Add(minimap.m_playerPins[i]);
            }
        }
    }

    public static bool TryFindClosest(Vector3 pos, float radius, out string name, out float distance)
    {
        name = null;
        // Starting at the radius means only players strictly closer than it can win; each closer
        // hit lowers the bar, leaving the nearest.
        distance = radius;
        // Filled here directly because Refresh skips the query when nothing is tracked, and
        // choosing the first player to track needs the full list.
        Players.Clear();
        ZNet.instance.GetOtherPublicPlayers(Players);
        foreach (var player in Players)
        {
            var d = Utils.DistanceXZ(pos, player.m_position);
            if (d < distance)
            {
                name = player.m_name;
                distance = d;
            }
        }

        return name != null;
    }

    public static void Toggle(Minimap minimap, string name)
    {
        // Loads the saved list first, so the Save below writes this change on top of it instead of
        // storing only this name.
        Refresh(minimap);
        var sprite = minimap.GetSprite(Minimap.PinType.Player);
        // Remove doubles as the test: a tracked name is dropped, an untracked one is added with
        // both views.
        if (Names.Remove(name))
        {
            PinTracker.ShowMessage($"Stopped tracking: {name}", sprite);
        }
        else
        {
            Names[name] = MarkerViews.Both;
            PinTracker.ShowMessage($"Tracking: {name} ({MarkerViews.Both.Describe()})", sprite);
        }

        Save();
    }

    /// <summary>track-key + right-click a tracked player: where its marker shows.</summary>
    public static void CycleViews(Minimap minimap, string name)
    {
        Refresh(minimap);
        // Untracked names are ignored, so nothing changes and nothing is saved.
        if (Names.TryGetValue(name, out var views))
        {
            views = views.Next();
            Names[name] = views;
            PinTracker.ShowMessage($"{name}: {views.Describe()}", minimap.GetSprite(Minimap.PinType.Player));
            Save();
        }
    }

    /// <summary>
    /// A stable colour per character name (FNV-1a hash), so every player with
    /// the mod sees the same player in the same colour.
    /// </summary>
    public static Color ColorFor(string name)
    {
        var hash = 2166136261u;
        // Lower-casing first gives names that differ only in case the same colour.
        foreach (var c in name.ToLowerInvariant())
        {
            // uint arithmetic wraps on overflow, keeping the hash in 32 bits whatever the name
            // length.
            hash = (hash ^ c) * 16777619u;
        }

        // The remainder picks the slot: a hash of 1234567897 gives index 7.
        return Palette[hash % (uint)Palette.Length];
    }

    private static bool Refresh(Minimap minimap)
    {
        // Loading reads the local player's custom data, so while no player exists the load is
        // retried on later calls.
        if (_loadedFor != minimap && Player.m_localPlayer != null)
        {
            Load();
            _loadedFor = minimap;
        }

        if (Names.Count == 0)
        {
            return false;
        }

        Players.Clear();
        ZNet.instance.GetOtherPublicPlayers(Players);
        return true;
    }

    private static string SaveKey => SaveKeyPrefix + ZNet.instance.GetWorldUID();

    private static void Save()
    {
        var player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        // An empty list removes the key instead of storing an empty string.
        if (Names.Count == 0)
        {
            player.m_customData.Remove(SaveKey);
            return;
        }

        var sb = new StringBuilder();
        foreach (var entry in Names)
        {
            if (sb.Length > 0)
            {
                sb.Append('\n');
            }

            // Each entry is the name, a tab and the views flags as a number, so Both is written as
            // 3; entries are joined by newlines.
            sb.Append(entry.Key).Append('\t').Append((int)entry.Value);
        }

        player.m_customData[SaveKey] = sb.ToString();
    }

    // One name\tviews per line. A missing views field defaults to Both.
    private static void Load()
    {
        // Cleared first so names from another world or character don't carry over.
        Names.Clear();
        if (Player.m_localPlayer.m_customData.TryGetValue(SaveKey, out var data))
        {
            foreach (var line in data.Split('\n'))
            {
                var parts = line.Split('\t');
                // Blank lines give an empty first part and are skipped; a later line with the same
                // name overwrites the earlier one.
                if (parts[0].Length > 0)
                {
                    Names[parts[0]] = parts.Length > 1 ? MarkerViewsExtensions.Parse(parts[1]) : MarkerViews.Both;
                }
            }
        }
    }
}
