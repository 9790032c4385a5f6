// Plays the host's part, as the mod loader and the game would: loads and registers the mods, shows
// a lobby read from a file, and hosts a room as master client.
// Usage: dotnet run --project example -- <lobby file> [<mod .dll> ...] [--private]
using AirframeAPI.Extensions;
using AirframeAPI.Features.Utilities;
using AirframeAPI.Registration;

using Il2Cpp;

using Il2CppInterop.Runtime.InteropTypes.Arrays;

using Il2CppPhoton.Client;
using Il2CppPhoton.Realtime;

using MelonLoader;

[assembly: MelonInfo(typeof(Example.ExampleMod), "ExampleMod", "1.0.0", "AirframeAPI")]
[assembly: AirframeModTags(typeof(Example.ExampleMod), ModTags.IsRequiredToJoin)]

namespace Example
{
    /// <summary>
    /// ExampleMod is the melon that this assembly's MelonInfo attribute names, and its
    /// AirframeModTags attribute tags it IsRequiredToJoin, so loading the program's own assembly
    /// registers it as a mod that joiners must also have.
    /// </summary>
    class ExampleMod : MelonMod
    {
        /// <summary>
        /// Register calls this early hook, so the handler is attached before Main reports the main
        /// menu scene to every melon, and the message prints then.
        /// </summary>
        public override void OnEarlyInitializeMelon() => Events.MainMenuLoaded += () => LoggerInstance.Msg("Main menu loaded");
    }

    static class Program
    {
        static void Main(string[] args)
        {
            // AirframeAPI.dll beside the program and the program's own assembly always load first;
            // every later argument except the lobby file and the --private flag is taken as a
            // further mod file.
            var modFiles = new[] { Path.Combine(AppContext.BaseDirectory, "AirframeAPI.dll"), typeof(Program).Assembly.Location }
                .Concat(args.Skip(1).Where(arg => arg != "--private"));
            // LoadMelonAssembly creates one melon per MelonInfo attribute, so a run given only a
            // lobby file yields two melons: AirframeAPI's and ExampleMod.
            var melons = modFiles.SelectMany(file => MelonAssembly.LoadMelonAssembly(file).LoadedMelons).ToList();
            melons.ForEach(melon => melon.Register());
            // All melons are registered, with early hooks run and Harmony patches applied, before
            // any late hook runs, so each late step sees every loaded melon already registered.
            melons.ForEach(melon => melon.OnLateInitializeMelon());
            foreach (var mod in RegistrationAPI.RegisteredMods)
            {
                Console.WriteLine($"Registered {mod.Name} {mod.Version}: {mod.Tags}");
            }
            Console.WriteLine($"FailsafeActive: {RegistrationAPI.FailsafeActive}");

            var client = new RealtimeClient();
            var controller = new PhotonController();
            controller.Awake();
            melons.ForEach(melon => melon.OnSceneWasLoaded(1, "MainMenu"));

            // One room a line: "<name> vanilla", or "<name> modded|private [<ModName>@<version> ...]".
            var roomList = new PhotonHashtable();
            // Lines with fewer than two words, blank ones included, are skipped, so words[1]
            // always exists below.
            foreach (var words in File.ReadLines(args[0]).Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(words => words.Length > 1))
            {
                bool modded = words[1] != "vanilla";
                var roomProperties = new PhotonHashtable();
                if (modded)
                {
                    // Each mod word is split at '@' into name and version; a word without '@'
                    // leaves mod[1] out of range and throws, ending the run.
                    var requiredMods = words.Skip(2).Select(mod => mod.Split('@')).Select(mod => new RegistrationInfo(mod[0], mod[1])).ToList();
                    // IsActuallyPrivate is true only for the exact word "private", so a "modded"
                    // room publishes false.
                    roomProperties["AirframeAPI"] = new RoomRegistrationInfo(requiredMods, words[1] == "private").ToHashtable();
                }
                // A vanilla room gets an empty property table with no AirframeAPI key.
                roomList[words[0]] = roomProperties;
                // The game shows a modded room private, as its IS_PRIVATE_GAME says.
                controller.availableRooms.Add(new PhotonControllerRoomData { name = words[0], isPrivate = modded });
            }
            var gameList = new EventData { Code = EventCode.GameList };
            gameList[ParameterCode.GameList] = roomList;
            // The lobby arrives through the client's event handler as Photon would deliver it, so
            // the isPrivate values printed next show what the installed mods made of each room.
            client.OnEvent(gameList);
            foreach (var room in controller.availableRooms)
            {
                Console.WriteLine($"Lobby room {room.name}: isPrivate {room.isPrivate}");
            }

            var hosted = new Room { Name = "HostedRoom" };
            hosted.CustomProperties["ROOM_CODE_INT"] = 4711;
            hosted.CustomProperties["IS_PRIVATE_GAME"] = args.Contains("--private");
            client.CurrentRoom = hosted;
            // The local player is made master client before the create and join callbacks, in the
            // order the game calls them, because the published registration depends on that role.
            client.LocalPlayer.IsMasterClient = true;
            controller.OnCreatedRoom();
            controller.OnJoinedRoom();
            Console.WriteLine($"Hosted room {hosted.Name}: IS_PRIVATE_GAME {hosted.CustomProperties["IS_PRIVATE_GAME"]}, listed in lobby: {string.Join(", ", hosted.PropertiesListedInLobby)}");
            // The key exists only if joining published a registration, and nothing prints when it
            // is absent or fails to parse.
            if (hosted.CustomProperties.TryGetValue("AirframeAPI", out var published)
             && RoomRegistrationInfo.TryParseFromHashtable(published.Cast<PhotonHashtable>(), out var roomInfo))
            {
                Console.WriteLine($"Published: IsActuallyPrivate {roomInfo.IsActuallyPrivate}, required mods: {string.Join(", ", roomInfo.RequiredMods.Select(mod => $"{mod.Name}@{mod.Version}"))}");
            }
            // Joining sets the local player's AirframeAPI table; indexing a missing key here would
            // throw instead of printing.
            var player = client.LocalPlayer.CustomProperties["AirframeAPI"].Cast<PhotonHashtable>();
            var playerMods = player["Mods"].Cast<Il2CppReferenceArray<PhotonHashtable>>().Select(mod => mod["Name"]);
            Console.WriteLine($"Local player: SpecVersion {player["SpecVersion"]}, API_Version {player["API_Version"]}, mods: {string.Join(", ", playerMods)}");
        }
    }
}
