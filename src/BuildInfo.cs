/*
 * Supplies assembly metadata: MelonInfo registers AirframeAPI_Core with MelonLoader using the
 * constants below, and AirframeModTags gives the core mod CanJoinVanilla, which
 * RegisterAttributeBasedMelons later reads.
 */
using MelonLoader;


using HarmonyLib;

using AirframeAPI.Registration;
using AirframeAPI.Features.Utilities;
using AirframeAPI.Interfaces;

using Il2CppPhoton.Realtime;

using Il2Cpp;
using System;
using Il2CppPhoton.Client;
using Utils = MelonLoader.Utils;
using AirframeAPI.Extensions;
using AirframeAPI;

[assembly: MelonInfo(typeof(AirframeAPI_Core), BuildInfo.Name, BuildInfo.Version, BuildInfo.Author, BuildInfo.DownloadUrl)]
[assembly: AirframeModTags(typeof(AirframeAPI_Core), ModTags.CanJoinVanilla)]

namespace AirframeAPI
{
    internal class BuildInfo
    {
        internal const string Name = "AirframeAPI";
        /// <summary>
        /// Also exposed as PhotonPlayerRegistrationInfo.API_Version, so changing it changes the
        /// version sent to other players.
        /// </summary>
        internal const string Version = "1.0.0";
        internal const string Author = "sytevo";
        internal const string DownloadUrl = "https://thunderstore.io/c/airframe-ultra/p/sytevo/AirframeAPI/";
    }
}
