/*
 * Tracks AirframeAPI registration data attached to Photon rooms and adjusts the lobby room list to
 * match. OnEvent routes room-list events to ParseRooms, which finds each listed room in
 * controller.availableRooms through TryFindRoom and flags it private or public from the remote
 * required mods. HandleLastRoomInfo and AddAirframeAPI_ToRoom copy the saved LastRoomInfo and
 * LastRoomCode onto a room when the local player is master client. networkingClient and controller
 * are shared static state that must be assigned first, and OnMainMenuLoaded clears the saved room
 * data.
 */
using Il2Cpp;

using MelonLoader;

using HarmonyLib;

using AirframeAPI.Extensions;
using AirframeAPI.Features.Utilities;
using AirframeAPI.Registration;
using AirframeAPI.Interfaces;

using Il2CppPhoton.Client;
using Il2CppPhoton.Realtime;

using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

namespace AirframeAPI
{
    internal static class PhotonHandler
    {
        public static MelonLoader.MelonLogger.Instance Logger => AirframeAPI_Core.Logger;

        /// <summary>
        /// Shared by every method here and dereferenced with ! or without checks, so both must be
        /// assigned before events or room lists are handled.
        /// </summary>
        public static RealtimeClient? networkingClient;
        public static PhotonController? controller;

        /// <summary>
        /// Saved code and registration of the last room that carried AirframeAPI data; set together
        /// by UpdateLastRoomRegistrationInfo and cleared together on main menu or when the master
        /// client is in a room with another code.
        /// </summary>
        public static int? LastRoomCode = null;
        public static RoomRegistrationInfo? LastRoomInfo = null;

        public static void OnEvent(EventData eventData)
        {
            // Code 4 refreshes the saved registration from the current room, which assumes
            // networkingClient is already set.
            if(eventData.Code == 4)
            {
                UpdateLastRoomRegistrationInfo(networkingClient!.CurrentRoom);
            }


            if (eventData.Code == EventCode.GameList)
            {
#pragma warning disable CS8605 // Unboxing a possibly null value.
                // Full lists and incremental updates both carry rooms under
                // ParameterCode.GameList, keyed by room name, so both go through the same parsing.
                ParseRooms(eventData[ParameterCode.GameList].Cast<PhotonHashtable>());
#pragma warning restore CS8605 // Unboxing a possibly null value.
            }
            if (eventData.Code == EventCode.GameListUpdate)
            {
#pragma warning disable CS8605 // Unboxing a possibly null value.
                ParseRooms(eventData[ParameterCode.GameList].Cast<PhotonHashtable>());
#pragma warning restore CS8605 // Unboxing a possibly null value.
            }
        }

        public static void HandleLastRoomInfo()
        {
            // With nothing saved yet, the current room's own AirframeAPI property is loaded first;
            // then, if either saved value exists, AddAirframeAPI_ToRoom decides whether to publish
            // it.
            if (!LastRoomCode.HasValue || LastRoomInfo == null)
            {
                if (networkingClient.CurrentRoom.CustomProperties.ContainsKey(nameof(AirframeAPI)))
                {
                    UpdateLastRoomRegistrationInfo(networkingClient.CurrentRoom);
                }
            }

            if (LastRoomCode.HasValue || LastRoomInfo != null)
            {
                AddAirframeAPI_ToRoom(networkingClient.CurrentRoom);
            }
        }

        public static void ClearLastRoomRegistrationInfo()
        {
            LastRoomCode = null;
            LastRoomInfo = null;
        }

        public static void UpdateLastRoomRegistrationInfo(Room room)
        {
            // Saved values are only overwritten when the property exists and parses; otherwise
            // earlier values stay.
            if (room.CustomProperties.TryGetValue(nameof(AirframeAPI), out var rawHashtable))
            {
                var hashtable = rawHashtable.TryCast<PhotonHashtable>();

                if (hashtable is not null
                    && RoomRegistrationInfo.TryParseFromHashtable(hashtable, out var info))
                {
                    LastRoomInfo = info;
                    LastRoomCode = room.CustomProperties.GetIntOrZero("ROOM_CODE_INT");
                }
            }
        }

        public static void OnMainMenuLoaded()
        {
            // Cleared before the event fires, so MainMenuLoaded handlers see no saved room.
            ClearLastRoomRegistrationInfo();
            Events.InvokeMainMenuLoaded();
        }

        /// <summary>
        /// Capacity comes from DisableableMods.Count when the class is first initialized;
        /// saveOriginalDisablableStates fills it keyed by mod instance.
        /// </summary>
        public static Dictionary<IDisableable, bool> originalDisablableStates = new(RegistrationAPI.DisableableMods.Count);

        public static void AddAirframeAPI_ToRoom(Room room)
        {
            // A room that already carries the property is left as it is.
            if(room.CustomProperties.ContainsKey(nameof(AirframeAPI))) { return; }

            if (networkingClient.LocalPlayer.IsMasterClient)
            {
                // An int compared with the nullable LastRoomCode: when LastRoomCode is null the
                // comparison is false and the saved data is cleared. Example: saved 1234 and room
                // 1234 installs; room 5678 clears.
                if(room.CustomProperties.GetIntOrZero("ROOM_CODE_INT") == LastRoomCode)
                {
                    if (LastRoomInfo is not null)
                    {
                        Logger.Msg($"Installing {nameof(AirframeAPI)} to {room.Name}");

                        // IS_PRIVATE_GAME is true when the room is actually private or lists at
                        // least one required mod, so clients without the mod don't see it open.
                        var customProperties = new PhotonHashtable()
                        {
                            [nameof(AirframeAPI)] = LastRoomInfo.ToHashtable(),
                            ["IS_PRIVATE_GAME"] = LastRoomInfo.IsActuallyPrivate || LastRoomInfo.RequiredMods.Count() > 0
                        };

                        // Listing AirframeAPI among the lobby properties puts it into room-list
                        // entries, where ParseRooms reads it on other clients.
                        room.SetPropertiesListedInLobby(room.PropertiesListedInLobby.Append(nameof(AirframeAPI)).ToIl2CppReferenceArray());
                        room.SetCustomProperties(customProperties);
                    }
                }
                else
                {
                    ClearLastRoomRegistrationInfo();
                }
            }
        }

        private static void saveOriginalDisablableStates()
        {
            foreach (var modInfo in RegistrationAPI.DisableableMods)
            {
                if (modInfo.Melon is IDisableable disableableMod)
                {
                    originalDisablableStates.Add(disableableMod, disableableMod.Enabled);
                }
            }
        }

        public static void ParseRooms(PhotonHashtable rooms)
        {
            foreach (var entry in rooms)
            {
                string roomName = entry.Key.ToString();
                var roomProperties = entry.Value.Cast<PhotonHashtable>();

                if (!TryFindRoom(room => room.name == roomName, out var roomData, out int roomIndex))
                {
                    continue;
                }

                // A room without AirframeAPI data is hidden when any local mod lacks
                // CanJoinVanilla; if every local mod has that tag, such a room is left unchanged.
                if (RegistrationAPI.RegisteredMods.Any(modInfo => !modInfo.Tags.HasTag(ModTags.CanJoinVanilla))
                 && !roomProperties.ContainsKey(nameof(AirframeAPI)))
                {
                    MarkRoomPrivate(roomData, roomIndex);
                }
                else if (roomProperties.TryGetValue(nameof(AirframeAPI), out var rawHashtable))
                {
                    var hashtable = rawHashtable.TryCast<PhotonHashtable>();

                    if (hashtable is not null
                        && RoomRegistrationInfo.TryParseFromHashtable(hashtable, out var info))
                    {
                        // Starts joinable and is turned off by an actually private room or by any
                        // required remote mod that is missing locally or fails CheckCompatibility;
                        // a room whose data does not parse is left unchanged.
                        bool canJoin = true;
                        if (info.IsActuallyPrivate)
                        {
                            canJoin = false;
                        }

                        foreach (var remoteMod in info.RequiredMods)
                        {
                            // Matches by Name only; versions are compared by CheckCompatibility.
                            var localMod = RegistrationAPI.RegisteredMods.FirstOrDefault(localMod => localMod.Name == remoteMod.Name, null);

                            if (localMod != null)
                            {
                                if (!localMod.CheckCompatibility(remoteMod))
                                {
                                    canJoin = false;
                                    MarkRoomPrivate(roomData, roomIndex, "Incompatible mod versions");
                                }
                            }
                            else
                            {
                                canJoin = false;
                                MarkRoomPrivate(roomData, roomIndex, "Mod not installed");
                            }
                        }

                        if (canJoin)
                        {
                            MarkRoomPublic(roomData, roomIndex);
                        }
                        else
                        {
                            MarkRoomPrivate(roomData, roomIndex);
                        }
                    }
                }
            }
        }

        internal static bool TryFindRoom(Predicate<PhotonControllerRoomData> predicate, out PhotonControllerRoomData roomData, out int roomIndex)
        {
            // Linear search returning the first match; controller must be set.
            for (int index = 0; index < controller!.availableRooms.Count; index++)
            {
                roomData = controller.availableRooms[index];
                if (predicate(roomData))
                {
                    roomIndex = index;
                    return true;
                }
            }

            // With no match, roomData is null and roomIndex is -1, and ParseRooms skips the room.
            roomData = null!;
            roomIndex = -1;
            return false;
        }

        internal static void MarkRoomPrivate(PhotonControllerRoomData roomData, int roomIndex, string Reason = "Unspecified")
        {
            roomData.isPrivate = true;
            // The changed entry is stored back at roomIndex in availableRooms, so roomIndex must
            // come from TryFindRoom on the same list.
            controller!.availableRooms[roomIndex] = roomData;
        }

        internal static void MarkRoomPublic(PhotonControllerRoomData roomData, int roomIndex, string Reason = "Unspecified")
        {
            roomData.isPrivate = false;
            controller!.availableRooms[roomIndex] = roomData;
        }
    }
}
