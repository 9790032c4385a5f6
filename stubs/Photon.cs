// Stand-in for the game's Photon client library (no server): the hashtables, events, client,
// room and player that the mod reads and writes.
using System.Collections;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppPhoton.Client;

namespace Il2CppPhoton.Client
{
    public class PhotonHashtable : Il2CppSystem.Object, IEnumerable<KeyValuePair<Il2CppSystem.Object, Il2CppSystem.Object>>
    {
        readonly Dictionary<Il2CppSystem.Object, Il2CppSystem.Object> _entries;

        public PhotonHashtable() : this(0) { }
        public PhotonHashtable(int capacity) => _entries = new(capacity);

        /// <summary>
        /// Null for a missing key.
        /// </summary>
        public Il2CppSystem.Object this[Il2CppSystem.Object key]
        {
            get => _entries.GetValueOrDefault(key);
            set => _entries[key] = value;
        }

        /// <summary>
        /// Sets each entry of the other table here, as a client merges properties it sets.
        /// </summary>
        internal bool Merge(PhotonHashtable other)
        {
            foreach (var entry in other) _entries[entry.Key] = entry.Value;
            return true;
        }

        public bool ContainsKey(Il2CppSystem.Object key) => _entries.ContainsKey(key);
        public bool TryGetValue(Il2CppSystem.Object key, out Il2CppSystem.Object value) => _entries.TryGetValue(key, out value);

        public IEnumerator<KeyValuePair<Il2CppSystem.Object, Il2CppSystem.Object>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EventData
    {
        readonly Dictionary<byte, Il2CppSystem.Object> _parameters = new();

        public byte Code { get; set; }

        /// <summary>
        /// Null for a missing parameter.
        /// </summary>
        public Il2CppSystem.Object this[byte parameterCode]
        {
            get => _parameters.GetValueOrDefault(parameterCode);
            set => _parameters[parameterCode] = value;
        }
    }
}

namespace Il2CppPhoton.Realtime
{
    public static class EventCode
    {
        public const byte GameList = 230;
        public const byte GameListUpdate = 229;
    }

    public static class ParameterCode
    {
        public const byte GameList = 222;
    }

    public class RealtimeClient
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public RealtimeClient() { }

        public Room CurrentRoom { get; set; }
        public Player LocalPlayer { get; set; } = new();

        /// <summary>
        /// Where the library handles an incoming event: nothing to handle without a server.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnEvent(EventData photonEvent) { }
    }

    public class Room
    {
        public string Name { get; set; }
        public PhotonHashtable CustomProperties { get; } = new();
        public Il2CppStringArray PropertiesListedInLobby { get; private set; } = new(Array.Empty<string>());

        public void SetPropertiesListedInLobby(Il2CppStringArray lobbyProps) => PropertiesListedInLobby = lobbyProps;

        public bool SetCustomProperties(PhotonHashtable propertiesToSet) => CustomProperties.Merge(propertiesToSet);
    }

    public class Player
    {
        public bool IsMasterClient { get; set; }
        public PhotonHashtable CustomProperties { get; } = new();

        public bool SetCustomProperties(PhotonHashtable propertiesToSet) => CustomProperties.Merge(propertiesToSet);
    }
}
