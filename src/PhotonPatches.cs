using HarmonyLib;

using AirframeAPI.Extensions;
using AirframeAPI.Registration;

using Il2Cpp;

using Il2CppPhoton.Client;
using Il2CppPhoton.Realtime;

namespace AirframeAPI
{
    /// <summary>
    /// Joins the game's Photon client and PhotonController to PhotonHandler. The loader applies
    /// these when the melon registers.
    /// </summary>
    [HarmonyPatch]
    internal static class PhotonPatches
    {
        [HarmonyPatch(typeof(RealtimeClient), MethodType.Constructor), HarmonyPostfix]
        static void RealtimeClientCreated(RealtimeClient __instance) => PhotonHandler.networkingClient = __instance;

        [HarmonyPatch(typeof(RealtimeClient), nameof(RealtimeClient.OnEvent)), HarmonyPostfix]
        static void RealtimeClientOnEvent(EventData photonEvent) => PhotonHandler.OnEvent(photonEvent);

        [HarmonyPatch(typeof(PhotonController), nameof(PhotonController.Awake)), HarmonyPostfix]
        static void PhotonControllerAwake(PhotonController __instance) => PhotonHandler.controller = __instance;

        /// <summary>
        /// Remembers the new room's registration, private as the game created the room.
        /// </summary>
        [HarmonyPatch(typeof(PhotonController), nameof(PhotonController.OnCreatedRoom)), HarmonyPostfix]
        static void PhotonControllerOnCreatedRoom()
        {
            var roomProperties = PhotonHandler.networkingClient!.CurrentRoom.CustomProperties;
            PhotonHandler.LastRoomInfo = RegistrationAPI.BuildRoomRegistration(roomProperties.TryUnbox("IS_PRIVATE_GAME", out bool isPrivate) && isPrivate);
            PhotonHandler.LastRoomCode = roomProperties.GetIntOrZero("ROOM_CODE_INT");
        }

        /// <summary>
        /// Informs the other clients of this player's mods, then publishes or adopts the room's registration.
        /// </summary>
        [HarmonyPatch(typeof(PhotonController), nameof(PhotonController.OnJoinedRoom)), HarmonyPostfix]
        static void PhotonControllerOnJoinedRoom()
        {
            PhotonHandler.networkingClient!.LocalPlayer.SetCustomProperties(new PhotonHashtable
            {
                [nameof(AirframeAPI)] = RegistrationAPI.BuildLocalPlayerRegistration().ToHashtable()
            });
            PhotonHandler.HandleLastRoomInfo();
        }
    }
}
