/*
 * Keeps the map pins the player chose to track and saves them per world in the local player's
 * custom data. Each frame it turns tracked pins, the home point and tracked players into the
 * Target list both renderers draw. On the first call for a Minimap instance, Refresh loads the
 * saved list. Each call re-attaches detached entries to a live pin of the same type at the
 * remembered position, and drops user-removed ones after a grace period. While the track key is
 * held, Harmony prefixes turn the map's left click and pin-under-pointer removal into toggle and
 * view-cycle actions. RemovePin patches detach entries from vanished pins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace EdgeMapMarker
{
    internal static class PinTracker
    {
        /// <summary>
        /// A tracked pin, matched to live PinData by type and horizontal position. RemovedAt stays
        /// -1 unless the user deleted the pin, and then holds the Time.time of that removal.
        /// </summary>
        private class Entry
        {
            public Minimap.PinType Type;
            public Vector3 Position;   // last known position, used after the pin disappears
            public Minimap.PinData Pin; // null while the pin does not exist

            public MarkerViews Views = MarkerViews.Both;
            public float RemovedAt = -1f;
        }

        public struct Target
        {
            public Vector3 Position;
            public Sprite Icon;
            public MarkerViews Views;
            public string Label;
            public string PlayerName; // non-null for live player dots
        }

        private enum ClickKind
        {
            Nothing,
            Pin,
            Player,
            Home
        }

        /// <summary>
        /// Each key is completed with the world UID, so tracking is stored separately for every
        /// world; the legacy home key counts as on only when it equals "1".
        /// </summary>
        private const string SaveKeyPrefix = "EdgeMapMarker.Tracked.";
        private const string HomeKeyPrefix = "EdgeMapMarker.HomeViews.";
        private const string LegacyHomeKeyPrefix = "EdgeMapMarker.Home.";

        private static readonly List<Entry> Entries = new List<Entry>();
        /// <summary>Seconds the pin may be gone before being assumed removed rather than "not built yet".</summary>
        private const float RemovalGraceSeconds = 2f;

        /// <summary>
        /// Rebuilds targets from scratch: home first when its views are not None, then every entry
        /// attached to a live pin, then whatever PlayerTracker adds. Entries still waiting for
        /// their pin are left out but kept.
        /// </summary>
        public static void GetTargets(Minimap minimap, List<Target> targets)
        {
            targets.Clear();
            Refresh(minimap);

            MarkerViews homeViews = GetHomeViews();
            if (homeViews != MarkerViews.None)
            {
                targets.Add(new Target
                {
                    Position = GetHomePosition(),
                    Icon = minimap.GetSprite(Minimap.PinType.Bed),
                    Views = homeViews,
                    Label = "Home"
                });
            }

            foreach (var entry in Entries)
            {
                if (entry.Pin == null)
                {
                    continue;
                }
                targets.Add(new Target
                {
                    Position = entry.Pin.m_pos,
                    Icon = entry.Pin.m_icon,
                    Views = entry.Views,
                    Label = Localization.instance.Localize(entry.Pin.m_name)
                });
            }

            PlayerTracker.AddTargets(minimap, targets);
        }

        /// <summary>Collects the tracked pins, including the spawn point pin and tracked players.</summary>
        public static void GetTrackedPins(Minimap minimap, List<Minimap.PinData> pins)
        {
            pins.Clear();
            Refresh(minimap);
            if (GetHomeViews() != MarkerViews.None && minimap.m_spawnPointPin != null)
            {
                pins.Add(minimap.m_spawnPointPin);
            }
            foreach (var entry in Entries)
            {
                if (entry.Pin != null)
                {
                    pins.Add(entry.Pin);
                }
            }
            PlayerTracker.AddTrackedPins(minimap, pins);
        }

        private static Vector3 GetHomePosition()
        {
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            return profile.HaveCustomSpawnPoint() ? profile.GetCustomSpawnPoint() : profile.GetHomePoint();
        }

        /// <summary>Where the home marker is drawn.</summary>
        private static MarkerViews GetHomeViews()
        {
            var player = Player.m_localPlayer;
            if (player != null)
            {
                if (player.m_customData.TryGetValue(HomeKey, out string value))
                {
                    return value == "0" ? MarkerViews.None : MarkerViewsExtensions.Parse(value);
                }
                if (player.m_customData.TryGetValue(LegacyHomeKey, out string legacy))
                {
                    return legacy == "1" ? MarkerViews.Both : MarkerViews.None;
                }
            }
            return Plugin.TrackHomeByDefault.Value ? MarkerViews.Both : MarkerViews.None;
        }

        /// <summary>
        /// Uses the local player without a null check; the legacy key is removed so only the
        /// per-world value remains.
        /// </summary>
        private static void SetHomeViews(MarkerViews views)
        {
            Player player = Player.m_localPlayer;
            player.m_customData[HomeKey] = ((int)views).ToString(CultureInfo.InvariantCulture);
            player.m_customData.Remove(LegacyHomeKey);
        }

        private static void Refresh(Minimap minimap)
        {
            // _loadedFor is set only after loading, so a call made before a local player exists
            // retries on the next call.
            if (_loadedFor != minimap && Player.m_localPlayer != null)
            {
                Load();
                _loadedFor = minimap;
            }

            bool changed = false;
            // Walks backwards so RemoveAt does not shift entries not yet visited.
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                var entry = Entries[i];
                if (entry.Pin != null)
                {
                    continue;
                }

                entry.Pin = FindPin(minimap, entry.Type, entry.Position);
                if (entry.Pin != null)
                {
                    entry.RemovedAt = -1f;
                    continue;
                }

                if (entry.RemovedAt < 0f)
                {
                    continue; // still waiting, pin may not have been added to m_pins yet
                }

                // Only user-removed entries expire. If removed at Time.time 10, a Refresh at 11.5
                // keeps waiting, while one at 12.1 drops the entry, shows a message and saves. A
                // matching pin found earlier re-attaches it.
                if (Time.time - entry.RemovedAt > RemovalGraceSeconds)
                {
                    Entries.RemoveAt(i);
                    changed = true;
                    ShowMessage("Stopped tracking: pin removed", minimap.GetSprite(entry.Type));
                }
            }
            if (changed)
            {
                Save();
            }
        }

        /// <summary>
        /// True only while RemovePin(Vector3, float) runs; read by RemovePinPatch.
        /// </summary>
        private static bool _userRemoving;
        private static Minimap _loadedFor;

        /// <summary>
        /// First pin of the given type within 1 m horizontally; height is ignored because loaded
        /// positions carry y = 0.
        /// </summary>
        private static Minimap.PinData FindPin(Minimap minimap, Minimap.PinType type, Vector3 pos)
        {
            foreach (var pin in minimap.m_pins)
            {
                if (pin.m_type == type && Utils.DistanceXZ(pin.m_pos, pos) < 1f)
                {
                    return pin;
                }
            }
            return null;
        }

        private static string PinLabel(Minimap.PinData pin)
        {
            string name = Localization.instance.Localize(pin.m_name);
            return string.IsNullOrEmpty(name) ? "pin" : name;
        }

        internal static void ShowMessage(string text, Sprite icon)
        {
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, text, 0, icon);
            }
        }

        private static string SaveKey
        {
            get { return SaveKeyPrefix + ZNet.instance.GetWorldUID(); }
        }

        private static string HomeKey
        {
            get { return HomeKeyPrefix + ZNet.instance.GetWorldUID(); }
        }

        private static string LegacyHomeKey
        {
            get { return LegacyHomeKeyPrefix + ZNet.instance.GetWorldUID(); }
        }

        /// <summary>
        /// Writes "type|x|z|views" chunks joined by ';' in invariant culture; type 3 at x 120.5, z
        /// -44 with views 2 gives "3|120.5|-44|2". A live pin's position is preferred over the
        /// remembered one, and an empty list removes the key.
        /// </summary>
        private static void Save()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            if (Entries.Count == 0)
            {
                player.m_customData.Remove(SaveKey);
                return;
            }

            var builder = new StringBuilder();
            foreach (var entry in Entries)
            {
                Vector3 pos = entry.Pin != null ? entry.Pin.m_pos : entry.Position;
                if (builder.Length > 0)
                {
                    builder.Append(';');
                }
                builder.AppendFormat(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}",
                    (int)entry.Type, pos.x, pos.z, (int)entry.Views);
            }
            player.m_customData[SaveKey] = builder.ToString();
        }

        /// <summary>
        /// Chunks without 3 or 4 fields, or with unparsable numbers, are skipped. Loaded entries
        /// start detached with RemovedAt -1, so Refresh waits for their pins without a time limit.
        /// Needs a local player, which Refresh checks.
        /// </summary>
        private static void Load()
        {
            Entries.Clear();
            if (!Player.m_localPlayer.m_customData.TryGetValue(SaveKey, out string data))
            {
                return;
            }

            foreach (string chunk in data.Split(';'))
            {
                string[] fields = chunk.Split('|');
                if (fields.Length != 3 && fields.Length != 4)
                {
                    continue;
                }
                if (!int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int type)
                    || !float.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    || !float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                {
                    continue;
                }
                Entries.Add(new Entry
                {
                    Type = (Minimap.PinType)type,
                    Position = new Vector3(x, 0f, z),
                    // Pins saved before per-pin visibility existed were shown on both maps.
                    Views = fields.Length == 4
                        ? MarkerViewsExtensions.Parse(fields[3])
                        : MarkerViews.Both
                });
            }
        }

        /// <summary>
        /// Looks within PinInteractRadius of the pointer's world point for the closest pin, the
        /// home point and a player dot from PlayerTracker. A candidate that is absent or out of
        /// range gets float.MaxValue.
        /// </summary>
        private static ClickKind FindClickTarget(Minimap minimap, out Minimap.PinData pin, out string playerName)
        {
            float radius = minimap.PinInteractRadius;
            Vector3 point = minimap.ScreenToWorldPoint(ZInput.pointerPosition);
            pin = minimap.GetClosestPin(point, radius, true);
            float pinDistance = pin != null ? Utils.DistanceXZ(point, pin.m_pos) : float.MaxValue;

            float homeDistance = Utils.DistanceXZ(point, GetHomePosition());
            if (homeDistance >= radius)
            {
                homeDistance = float.MaxValue;
            }

            float playerDistance;
            if (!PlayerTracker.TryFindClosest(point, radius, out playerName, out playerDistance))
            {
                playerDistance = float.MaxValue;
            }

            // The closest of player dot, home marker and pin wins.
            if (playerDistance < pinDistance && playerDistance < homeDistance)
            {
                return ClickKind.Player;
            }
            // Ties go against the player and against home: player 3 and pin 3 yields Pin, and home
            // 3 and pin 3 yields Pin.
            if (homeDistance < pinDistance)
            {
                return ClickKind.Home;
            }
            return pin != null ? ClickKind.Pin : ClickKind.Nothing;
        }

        /// <summary>Track key + left click toggles tracking of the pin, home or player dot under the cursor.</summary>
        private static void ToggleTracked(Minimap minimap)
        {
            // Refresh first so entry.Pin references are current before Entries is searched by
            // reference below.
            Refresh(minimap);
            Minimap.PinData pin;
            string playerName;
            switch (FindClickTarget(minimap, out pin, out playerName))
            {
                case ClickKind.Player:
                    PlayerTracker.Toggle(minimap, playerName);
                    break;
                case ClickKind.Home:
                    // True when home is currently untracked, so the toggle turns tracking on
                    // with both views.
                    bool wasUntracked = GetHomeViews() == MarkerViews.None;
                    SetHomeViews(wasUntracked ? MarkerViews.Both : MarkerViews.None);
                    ShowMessage(wasUntracked
                            ? "Tracking: Home (" + MarkerViews.Both.Describe() + ")"
                            : "Stopped tracking: Home",
                        minimap.GetSprite(Minimap.PinType.Bed));
                    break;
                case ClickKind.Pin:
                    Entry entry = Entries.Find(e => e.Pin == pin);
                    if (entry != null)
                    {
                        Entries.Remove(entry);
                        ShowMessage("Stopped tracking: " + PinLabel(pin), pin.m_icon);
                    }
                    else
                    {
                        // A newly tracked pin starts with Views Both, the Entry default.
                        Entries.Add(new Entry { Type = pin.m_type, Position = pin.m_pos, Pin = pin });
                        ShowMessage("Tracking: " + PinLabel(pin) + " (" + MarkerViews.Both.Describe() + ")",
                            pin.m_icon);
                    }
                    Save();
                    break;
            }
        }

        /// <summary>Track key + right click cycles where the pin, home or player dot is tracked.</summary>
        private static void CycleViews(Minimap minimap)
        {
            Refresh(minimap);
            Minimap.PinData pin;
            string playerName;
            switch (FindClickTarget(minimap, out pin, out playerName))
            {
                case ClickKind.Player:
                    PlayerTracker.CycleViews(minimap, playerName);
                    break;
                case ClickKind.Home:
                    // Only an already tracked home or pin is cycled; untracked ones are left
                    // alone.
                    MarkerViews home = GetHomeViews();
                    if (home != MarkerViews.None)
                    {
                        home = home.Next();
                        SetHomeViews(home);
                        ShowMessage("Home: " + home.Describe(), minimap.GetSprite(Minimap.PinType.Bed));
                    }
                    break;
                case ClickKind.Pin:
                    Entry entry = Entries.Find(e => e.Pin == pin);
                    if (entry != null)
                    {
                        entry.Views = entry.Views.Next();
                        ShowMessage(PinLabel(pin) + ": " + entry.Views.Describe(), pin.m_icon);
                        Save();
                    }
                    break;
            }
        }

        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        private static class TrackClickPatch
        {
            /// <summary>
            /// With the track key held, the original handler is skipped (return false) and
            /// m_pinUpdateRequired makes the map redraw its pins; otherwise the game's handling
            /// runs.
            /// </summary>
            private static bool Prefix(Minimap __instance)
            {
                if (!ZInput.GetKey(Plugin.TrackKey.Value, true))
                {
                    return true; // normal pin placement / removal
                }
                ToggleTracked(__instance);
                __instance.m_pinUpdateRequired = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Minimap), "RemovePinUnderPointer")]
        private static class CycleClickPatch
        {
            private static bool Prefix(Minimap __instance)
            {
                if (!ZInput.GetKey(Plugin.TrackKey.Value, true))
                {
                    return true;
                }
                CycleViews(__instance);
                __instance.m_pinUpdateRequired = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Minimap), "RemovePin", typeof(Minimap.PinData))]
        private static class RemovePinPatch
        {
            /// <summary>
            /// __runOriginal is false when another prefix cancelled RemovePin, so nothing was
            /// removed. Matching entries keep the pin's last position and are detached. The grace
            /// timer starts only during RemovePin(Vector3, float); otherwise the entry waits for
            /// the pin indefinitely.
            /// </summary>
            private static void Postfix(Minimap.PinData pin, bool __runOriginal)
            {
                if (pin == null || !__runOriginal)
                {
                    return;
                }
                foreach (var entry in Entries)
                {
                    if (entry.Pin == pin)
                    {
                        entry.Position = pin.m_pos;
                        entry.Pin = null;
                        entry.RemovedAt = _userRemoving ? Time.time : -1f;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Minimap), "RemovePin", typeof(Vector3), typeof(float))]
        private static class UserRemovePinPatch
        {
            /// <summary>
            /// The Finalizer clears the flag even if the method throws, so later removals are not
            /// taken for user removals.
            /// </summary>
            private static void Prefix()
            {
                _userRemoving = true;
            }

            private static void Finalizer()
            {
                _userRemoving = false;
            }
        }
    }
}
