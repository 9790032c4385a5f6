/*
 * Checks RegistrationInfo's compatibility and validity rules and the round trip of
 * RoomRegistrationInfo through its hashtable, with no client or room involved.
 */
using AirframeAPI.Extensions;
using AirframeAPI.Registration;

using Il2CppPhoton.Client;

using Xunit;

namespace AirframeAPI.Tests
{
    public class RegistrationRulesTests
    {
        [Fact]
        public void CompatibilityFollowsTheLocalVersionPreference()
        {
            // The local mod is at 1.2.0 with the given preference, and each remote version is
            // compared against it.
            RegistrationInfo Local(VersionPreference preference) => new("Mod", "1.2.0", ModTags.IsRequiredToJoin, preference);
            RegistrationInfo older = new("Mod", "1.1.0"), same = new("Mod", "1.2.0"), newer = new("Mod", "1.3.0"), broken = new("Mod", "latest");

            Assert.True(Local(VersionPreference.Same).CheckCompatibility(same));
            Assert.False(Local(VersionPreference.Same).CheckCompatibility(newer));
            Assert.False(Local(VersionPreference.Same).CheckCompatibility(older));
            Assert.True(Local(VersionPreference.Newer).CheckCompatibility(newer));
            Assert.False(Local(VersionPreference.Newer).CheckCompatibility(older));
            Assert.True(Local(VersionPreference.Older).CheckCompatibility(older));
            Assert.False(Local(VersionPreference.Older).CheckCompatibility(newer));
            // Same accepts only 1.2.0, Newer accepts 1.3.0 and refuses 1.1.0, Older does the
            // reverse, and a version that does not parse, such as "latest", is refused.
            Assert.False(Local(VersionPreference.Newer).CheckCompatibility(broken));
        }

        [Fact]
        public void ValidityNeedsAnAlphanumericNameAndAVersion()
        {
            // Underscores and digits are allowed in a name, and a valid registration gives a null
            // reason.
            Assert.True(new RegistrationInfo("My_Mod2", "1.0.0").CheckValidity(out var reason));
            Assert.Null(reason);
            Assert.False(new RegistrationInfo("", "1.0.0").CheckValidity(out reason));
            Assert.Contains("Name", reason);
            Assert.False(new RegistrationInfo("My Mod", "1.0.0").CheckValidity(out reason));
            Assert.Contains("Name", reason);
            Assert.False(new RegistrationInfo("MyMod", "v1").CheckValidity(out reason));
            Assert.Contains("Version", reason);
        }

        [Fact]
        public void RoomRegistrationSurvivesItsHashtableAndAMalformedOneIsRejected()
        {
            var room = new RoomRegistrationInfo(new RegistrationInfo[] { new("First", "1.0.0"), new("Second", "2.1") }, true);

            Assert.True(RoomRegistrationInfo.TryParseFromHashtable(room.ToHashtable(), out var parsed));
            Assert.True(parsed.IsActuallyPrivate);
            // RequiredMods must survive in order and compare equal element by element.
            Assert.Equal(room.RequiredMods, parsed.RequiredMods);

            var badMod = new[] { new PhotonHashtable { ["Name"] = "First" } }.ToIl2CppReferenceArray();
            // Each table fails in one way: RequiredMods is missing, IsActuallyPrivate is an int
            // rather than a bool, RequiredMods is a string rather than an array, or a mod lacks
            // its Version.
            var malformed = new[]
            {
                new PhotonHashtable { ["IsActuallyPrivate"] = true },
                new PhotonHashtable { ["RequiredMods"] = room.ToHashtable()["RequiredMods"], ["IsActuallyPrivate"] = 1 },
                new PhotonHashtable { ["RequiredMods"] = "First", ["IsActuallyPrivate"] = true },
                new PhotonHashtable { ["RequiredMods"] = badMod, ["IsActuallyPrivate"] = true },
            };
            Assert.All(malformed, hashtable => Assert.False(RoomRegistrationInfo.TryParseFromHashtable(hashtable, out _)));
        }
    }
}
