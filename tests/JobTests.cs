/*
 * Tests that drive AirframeAPI through the game's and Photon's types with the shared Game helper:
 * startup registration and the config file, how RegistrationAPI records faulty mods, how the lobby
 * marks rooms the installed mods cannot join, and how room and player registrations are published
 * on creating, joining and leaving rooms. The registry, the log and the Core and Toggle melons are
 * shared across tests, so a test that changes shared state, such as Toggle.Enabled, puts it back.
 * Rooms are entered through Game.EnterRoom with a room code, and the controller's create and join
 * callbacks are called in the order the game would.
 */
using AirframeAPI.Features.Utilities;
using AirframeAPI.Registration;

using Il2Cpp;

using Il2CppInterop.Runtime.InteropTypes.Arrays;

using Il2CppPhoton.Client;
using Il2CppPhoton.Realtime;

using MelonLoader;

using Xunit;

namespace AirframeAPI.Tests
{
    public class StartTests
    {
        [Fact]
        public void ConfigIsWrittenWhenMissingAndReadWhenPresent()
        {
            // Before this test writes anything, the file already holds just the table header, so
            // startup created it when it was missing.
            Assert.Equal("[AirframeAPI]\n", File.ReadAllText(Game.ConfigPath));
            File.WriteAllText(Game.ConfigPath, "[AirframeAPI]\n# kept\n");
            // Running the early hook again with the file present must read it and not rewrite it;
            // the "# kept" line surviving proves this.
            Game.Core.OnEarlyInitializeMelon();
            Assert.Equal("[AirframeAPI]\n# kept\n", File.ReadAllText(Game.ConfigPath));
        }

        [Fact]
        public void StartRegistersEachModByItsAssemblyAttributes()
        {
            var mods = RegistrationAPI.RegisteredMods;
            // AirframeAPI registers itself with CanJoinVanilla alone and is bound to Game.Core.
            Assert.Contains(mods, mod => mod.Name == "AirframeAPI" && mod.Version == "1.0.0" && mod.Tags == ModTags.CanJoinVanilla && mod.Melon == Game.Core);
            // UnityExplorer's manual tags replace its attribute's; the attribute's version preference stays.
            Assert.Contains(mods, mod => mod.Name == "UnityExplorer" && mod.Tags == ModTags.IsLocalClientOnly && mod.VersionPreference == VersionPreference.Newer);
        }

        [Fact]
        public void AnAttributeForABaseTypeTagsTheMelon()
        {
            var melon = Game.Melon<PlainMod>("BaseTyped");
            melon.Register();
            // The new melon's tags come from an attribute naming a type it derives from, and
            // Core's late hook is what registers it, with CanJoinVanilla and the Newer preference.
            Game.Core.OnLateInitializeMelon();
            Assert.Contains(RegistrationAPI.RegisteredMods, mod => mod.Melon == melon && mod.Tags == ModTags.CanJoinVanilla && mod.VersionPreference == VersionPreference.Newer);
        }
    }

    public class RegistrationTests
    {
        [Fact]
        public void RegisterRecordsEachModAndEngagesTheFailsafeForEachFault()
        {
            // Each case carries one fault, and Logged is a fragment of the expected log message;
            // several fragments start at a quote and stop mid-sentence so they match only the
            // message's opening.
            var cases = new (MelonBase Melon, ModTags Tags, string Logged)[]
            {
                (Game.Melon<PlainMod>("Bad Name"), ModTags.CanJoinVanilla, "'Bad Name could not be validated"),
                (Game.Melon<PlainMod>("NoTags"), ModTags.Unspecified, "'NoTags does not specify its ModTags'"),
                (Game.Melon<PlainMod>("WantsFailsafe"), ModTags.DesiresFailSafe, "'WantsFailsafe has DesiresFailSafe'"),
                (Game.Melon<PlainMod>("ReservedTag"), ModTags.Reserved, "'ReservedTag has a reserved tag'"),
                (Game.Melon<ToggleMod>("LocalRequired"), ModTags.IsLocalClientOnly | ModTags.IsRequiredToJoin | ModTags.CanBeDisabled, "'LocalRequired is tagged with LocalClientOnly"),
                (Game.Melon<PlainMod>("NoToggle"), ModTags.CanBeDisabled, "'NoToggle is tagged with CanBeDisabled but does not implement"),
                (Game.Melon<PlainPlugin>("Plugin"), ModTags.CanJoinVanilla, "'Plugin' Is a MelonPlugin"),
            };
            foreach (var (melon, tags, _) in cases)
            {
                RegistrationAPI.Register(melon, tags);
            }

            Assert.All(cases, registration => Assert.Contains(registration.Logged, Game.Log.ToString()));
            // A faulty mod is still recorded with the tags it was given; its fault engages the
            // failsafe but does not leave it out of RegisteredMods.
            Assert.All(cases, registration => Assert.Contains(RegistrationAPI.RegisteredMods, mod => mod.Melon == registration.Melon && mod.Tags == registration.Tags));
            Assert.True(RegistrationAPI.FailsafeActive);
            // Only a CanBeDisabled mod that implements IDisableable is disableable.
            Assert.Contains(RegistrationAPI.DisableableMods, mod => mod.Melon == Game.Toggle);
            Assert.DoesNotContain(RegistrationAPI.DisableableMods, mod => mod.Name == "NoToggle");
        }

        [Fact]
        public void ASecondMelonOfTheSameAssemblyIsIgnored()
        {
            var first = Game.Melon<PlainMod>("Twin");
            var second = Game.Melon<PlainMod>("TwinToo");
            // Sharing the first melon's MelonAssembly makes the second come from the same
            // assembly, so its registration is ignored.
            second.MelonAssembly = first.MelonAssembly;
            RegistrationAPI.Register(first, ModTags.CanJoinVanilla);
            RegistrationAPI.Register(second, ModTags.CanJoinVanilla);

            Assert.Contains(RegistrationAPI.RegisteredMods, mod => mod.Name == "Twin");
            Assert.DoesNotContain(RegistrationAPI.RegisteredMods, mod => mod.Name == "TwinToo");
        }

        [Fact]
        public void RequiredModsLeaveOutADisabledMod()
        {
            // Toggle is disabled outside the test that briefly enables it, so it is left out by
            // default and listed only when enabledOnly is false.
            Assert.DoesNotContain(RegistrationAPI.GetRequiredToJoinMods(), mod => mod.Melon == Game.Toggle);
            Assert.Contains(RegistrationAPI.GetRequiredToJoinMods(enabledOnly: false), mod => mod.Melon == Game.Toggle);
        }
    }

    public class LobbyTests
    {
        [Fact]
        public void LobbyShowsOnlyTheRoomsThatTheInstalledModsCanJoin()
        {
            var (client, controller) = Game.Connect();
            // Builds the AirframeAPI room property as a host would publish it.
            PhotonHashtable Registration(bool isPrivate, params RegistrationInfo[] mods) => new RoomRegistrationInfo(mods, isPrivate).ToHashtable();
            // ArrivesPrivate is what the game set before the lobby event, Private what must remain
            // after it. For example, Compatible arrives private and is opened because it requires
            // AirframeAPI 1.0.0, which is installed, while OtherVersion, requiring 1.1.0, stays
            // private. Vanilla arrives public and is closed, and Malformed, whose property is a
            // string, keeps the public flag it arrived with.
            var rooms = new (string Name, Il2CppSystem.Object? Registration, bool ArrivesPrivate, bool Private)[]
            {
                // UnityExplorer lacks CanJoinVanilla, so a room without AirframeAPI is hidden.
                ("Vanilla", null, false, true),
                ("Compatible", Registration(false, new RegistrationInfo("AirframeAPI", "1.0.0")), true, false),
                ("OtherVersion", Registration(false, new RegistrationInfo("AirframeAPI", "1.1.0")), true, true),
                ("MissingMod", Registration(false, new RegistrationInfo("NotInstalled", "1.0.0")), true, true),
                ("ActuallyPrivate", Registration(true), true, true),
                ("Malformed", "no registration", false, false),
            };
            var roomList = new PhotonHashtable();
            foreach (var room in rooms)
            {
                // A room without a registration gets an empty table, so it has no AirframeAPI key
                // at all.
                roomList[room.Name] = room.Registration is null ? new PhotonHashtable() : new PhotonHashtable { ["AirframeAPI"] = room.Registration };
                controller.availableRooms.Add(new PhotonControllerRoomData { name = room.Name, isPrivate = room.ArrivesPrivate });
            }
            var gameList = new EventData { Code = EventCode.GameList };
            gameList[ParameterCode.GameList] = roomList;
            client.OnEvent(gameList);

            // availableRooms was filled in the same order as rooms, so the flags compare position
            // by position.
            Assert.Equal(rooms.Select(room => room.Private), controller.availableRooms.Select(room => room.isPrivate));
        }
    }

    public class HostedRoomTests
    {
        static bool JoinPublishes(PhotonController controller, Room room)
        {
            controller.OnJoinedRoom();
            return room.CustomProperties.ContainsKey("AirframeAPI");
        }

        [Fact]
        public void MasterClientPublishesTheRoomsRequiredModsAndOthersDoNot()
        {
            var (client, controller) = Game.Connect();
            client.LocalPlayer.IsMasterClient = true;
            var room = Game.EnterRoom(client, 11);
            Game.Toggle.Enabled = true;
            try
            {
                controller.OnCreatedRoom();
            }
            finally
            {
                // Toggle is enabled only while the room is created and disabled again even if that
                // throws; the join afterwards still publishes Toggle, so the required mods are
                // captured at creation and published at join.
                Game.Toggle.Enabled = false;
            }

            Assert.True(JoinPublishes(controller, room));
            Assert.True(RoomRegistrationInfo.TryParseFromHashtable(room.CustomProperties["AirframeAPI"].Cast<PhotonHashtable>(), out var published));
            Assert.Equal("Toggle", published.RequiredMods.Single().Name);
            Assert.False(published.IsActuallyPrivate);
            // The room is shown private to the lobby although IsActuallyPrivate is false, because
            // publishing a modded room sets IS_PRIVATE_GAME.
            Assert.True(room.CustomProperties["IS_PRIVATE_GAME"].Unbox<bool>());
            Assert.Contains("AirframeAPI", room.PropertiesListedInLobby);

            client.LocalPlayer.IsMasterClient = false;
            // A client that is not master publishes nothing, even in a room with the code it
            // created earlier.
            Assert.False(JoinPublishes(controller, Game.EnterRoom(client, 11)));
        }

        [Fact]
        public void APrivateRoomWithoutRequiredModsIsPublishedPrivate()
        {
            var (client, controller) = Game.Connect();
            client.LocalPlayer.IsMasterClient = true;
            var room = Game.EnterRoom(client, 51, isPrivate: true);
            controller.OnCreatedRoom();

            // With no mod required, a private room is still published and keeps IS_PRIVATE_GAME
            // true.
            Assert.Empty(RegistrationAPI.GetRequiredToJoinMods());
            Assert.True(JoinPublishes(controller, room));
            Assert.True(room.CustomProperties["IS_PRIVATE_GAME"].Unbox<bool>());
        }

        [Fact]
        public void RememberedRegistrationIsRepublishedOnlyToItsRoomCode()
        {
            var (client, controller) = Game.Connect();
            client.LocalPlayer.IsMasterClient = true;
            Game.EnterRoom(client, 21);
            controller.OnCreatedRoom();
            // The registration remembered for code 21 is published in a new room with that code
            // but not in one with code 22, and after the code 22 join it is gone even for code 21.
            Assert.True(JoinPublishes(controller, Game.EnterRoom(client, 21)));
            Assert.False(JoinPublishes(controller, Game.EnterRoom(client, 22)));
            Assert.False(JoinPublishes(controller, Game.EnterRoom(client, 21)));

            Game.EnterRoom(client, 23);
            controller.OnCreatedRoom();
            bool raised = false;
            Events.MainMenuLoaded += () => raised = true;
            Game.Core.OnSceneWasLoaded(1, "MainMenu");
            Assert.True(raised);
            // Loading the main menu raises MainMenuLoaded and forgets the registration remembered
            // for code 23.
            Assert.False(JoinPublishes(controller, Game.EnterRoom(client, 23)));
        }

        [Fact]
        public void EventCode4AdoptsTheCurrentRoomsRegistration()
        {
            var (client, controller) = Game.Connect();
            var room = Game.EnterRoom(client, 31);
            room.CustomProperties["AirframeAPI"] = new RoomRegistrationInfo(new RegistrationInfo[] { new("Adopted", "3.0.0") }, true).ToHashtable();
            // An event with code 4 makes the client adopt the registration found on its current
            // room.
            client.OnEvent(new EventData { Code = 4 });

            // As master of a new room of that code, this client publishes the adopted registration.
            client.LocalPlayer.IsMasterClient = true;
            var next = Game.EnterRoom(client, 31);
            Assert.True(JoinPublishes(controller, next));
            Assert.True(RoomRegistrationInfo.TryParseFromHashtable(next.CustomProperties["AirframeAPI"].Cast<PhotonHashtable>(), out var adopted));
            Assert.Equal("Adopted", adopted.RequiredMods.Single().Name);
        }

        [Fact]
        public void JoiningARoomTellsTheOtherPlayersThisClientsMods()
        {
            var (client, controller) = Game.Connect();
            Game.EnterRoom(client, 41);
            controller.OnJoinedRoom();

            var registration = client.LocalPlayer.CustomProperties["AirframeAPI"].Cast<PhotonHashtable>();
            // The player's table carries SpecVersion 1, the API version and one entry per
            // registered mod, in registration order.
            Assert.Equal((byte)1, registration["SpecVersion"].Unbox<byte>());
            Assert.Equal("1.0.0", registration["API_Version"].Unbox<string>());
            var modNames = registration["Mods"].Cast<Il2CppReferenceArray<PhotonHashtable>>().Select(mod => mod["Name"].Unbox<string>());
            Assert.Equal(RegistrationAPI.RegisteredMods.Select(mod => mod.Name), modNames);
        }
    }
}
