using AirframeAPI.Interfaces;
using AirframeAPI.Registration;

using Il2Cpp;

using Il2CppPhoton.Realtime;

using MelonLoader;

using System.Runtime.CompilerServices;

using Xunit;

// The mod's state is static, as in the game: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: MelonInfo(typeof(AirframeAPI.Tests.ExplorerMod), "UnityExplorer", "4.9.0", "tests")]
[assembly: AirframeModTags(typeof(MelonMod), ModTags.CanJoinVanilla, VersionPreference.Newer)]

namespace AirframeAPI.Tests
{
    class ExplorerMod : MelonMod { }
    class PlainMod : MelonMod { }
    class PlainPlugin : MelonPlugin { }
    class ToggleMod : MelonMod, IDisableable
    {
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// Starts the mod once, before any test, as the example does: AirframeAPI.dll and this assembly
    /// (as UnityExplorer) through the loader, registered, then late-initialized.
    /// </summary>
    static class Game
    {
        public static readonly string ConfigPath = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "AirframeAPI.toml");
        public static readonly StringWriter Log = new();
        public static MelonBase Core { get; private set; } = null!;
        /// <summary>
        /// Required to join, and disabled but while a test enables it, so that other tests see no
        /// required mod.
        /// </summary>
        public static readonly ToggleMod Toggle = Melon<ToggleMod>("Toggle");

        [ModuleInitializer]
        internal static void Start()
        {
            Console.SetOut(Log);
            if (Directory.Exists(MelonLoader.Utils.MelonEnvironment.UserDataDirectory))
            {
                Directory.Delete(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, true);
            }
            var melons = new[] { Path.Combine(AppContext.BaseDirectory, "AirframeAPI.dll"), typeof(Game).Assembly.Location }
                .SelectMany(file => MelonAssembly.LoadMelonAssembly(file).LoadedMelons).ToList();
            melons.ForEach(melon => melon.Register());
            melons.ForEach(melon => melon.OnLateInitializeMelon());
            Core = melons[0];
            RegistrationAPI.Register(Toggle, ModTags.IsRequiredToJoin | ModTags.CanBeDisabled);
        }

        /// <summary>
        /// A melon of its own assembly hash, not yet registered.
        /// </summary>
        public static T Melon<T>(string name, string version = "1.0.0") where T : MelonBase, new()
            => new() { Info = new(typeof(T), name, version, "tests"), MelonAssembly = new(typeof(T).Assembly, name) };

        public static (RealtimeClient, PhotonController) Connect()
        {
            var client = new RealtimeClient();
            var controller = new PhotonController();
            controller.Awake();
            return (client, controller);
        }

        public static Room EnterRoom(RealtimeClient client, int roomCode, bool isPrivate = false)
        {
            client.CurrentRoom = new Room { Name = $"Room{roomCode}" };
            client.CurrentRoom.CustomProperties["ROOM_CODE_INT"] = roomCode;
            client.CurrentRoom.CustomProperties["IS_PRIVATE_GAME"] = isPrivate;
            return client.CurrentRoom;
        }
    }
}
