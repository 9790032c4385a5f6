/*
 * Entry point of the MelonLoader mod: early initialization stores the instance and loads or
 * creates the AirframeAPI preferences file, late initialization registers attribute-tagged mods,
 * and each MainMenu scene load is forwarded to PhotonHandler.
 */
using MelonLoader;


using HarmonyLib;

using AirframeAPI.Registration;
using AirframeAPI.Features.Utilities;
using AirframeAPI.Interfaces;

using Il2CppPhoton.Realtime;

using Il2Cpp;
using Il2CppPhoton.Client;
using Utils = MelonLoader.Utils;

namespace AirframeAPI
{
    internal class AirframeAPI_Core:MelonMod
    {
        static MelonPreferences_Category _apiPrefs = MelonPreferences.CreateCategory(nameof(AirframeAPI));

        internal static AirframeAPI_Core Instance;
        /// <summary>
        /// Dereferences Instance, so logging only works once OnEarlyInitializeMelon has run.
        /// </summary>
        internal static MelonLoader.MelonLogger.Instance Logger => Instance.LoggerInstance;

        string _configPath = Path.Combine(Utils.MelonEnvironment.UserDataDirectory, $"{nameof(AirframeAPI)}.toml");

        public override void OnEarlyInitializeMelon()
        {
            Instance = this;

            // The path is set before LoadFromFile or SaveToFile, which both use it; when the file
            // is missing, the current defaults are written out instead of loaded.
            _apiPrefs.SetFilePath(_configPath);
            if (File.Exists(_configPath))
            {
                _apiPrefs.LoadFromFile(false);
            }
            else
            {
                _apiPrefs.SaveToFile();
            }
        }

        public override void OnLateInitializeMelon()
        {
            RegistrationAPI.RegisterAttributeBasedMelons();
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            if (sceneName == "MainMenu")
            {
                PhotonHandler.OnMainMenuLoaded();
            }
        }
    }
}
