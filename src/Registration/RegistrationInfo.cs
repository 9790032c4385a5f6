using AirframeAPI.Extensions;

using Il2CppInterop.Runtime.InteropTypes.Arrays;

using Il2CppPhoton.Client;

using MelonLoader;

using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace AirframeAPI.Registration
{
    /// <summary>
    /// One mod's registration. Only Name and Version are sent to other clients, so a mod read
    /// from another client has no Tags, the default VersionPreference and no Melon.
    /// </summary>
    public record RegistrationInfo(string Name, string Version, ModTags Tags = ModTags.Unspecified, VersionPreference VersionPreference = VersionPreference.Same, MelonBase? Melon = null)
    {
        public static RegistrationInfo FromMelon(MelonBase melon, ModTags tags, VersionPreference versionPreference)
            => new(melon.Info.Name, melon.Info.Version, tags, versionPreference, melon);

        public bool CheckValidity([NotNullWhen(false)] out string? invalidReason)
        {
            if (string.IsNullOrEmpty(Name) || !Regex.IsMatch(Name, RegistrationAPI.AlphanumericRegex))
            {
                invalidReason = $"{nameof(Name)} '{Name}' is empty or not alphanumeric";
            }
            else if (!System.Version.TryParse(Version, out _))
            {
                invalidReason = $"{nameof(Version)} '{Version}' is not a version";
            }
            else
            {
                invalidReason = null;
            }
            return invalidReason == null;
        }

        /// <summary>
        /// Called on the local mod: its VersionPreference decides whether a newer or older remote
        /// version is accepted besides the same one.
        /// </summary>
        public bool CheckCompatibility(RegistrationInfo remote)
        {
            if (!System.Version.TryParse(Version, out var localVersion)
             || !System.Version.TryParse(remote.Version, out var remoteVersion))
            {
                return false;
            }

            int order = remoteVersion.CompareTo(localVersion);
            return order == 0
                || (order > 0 && VersionPreference == VersionPreference.Newer)
                || (order < 0 && VersionPreference == VersionPreference.Older);
        }

        public PhotonHashtable ToHashtable()
        {
            // The keys are the member names, as in PhotonPlayerRegistrationInfo.
            return new PhotonHashtable(2)
            {
                [nameof(Name)] = Name,
                [nameof(Version)] = Version
            };
        }

        public static bool TryParseFromHashtable(PhotonHashtable hashtable, [NotNullWhen(true)] out RegistrationInfo? info)
        {
            info = hashtable.TryUnbox(nameof(Name), out string name) && hashtable.TryUnbox(nameof(Version), out string version)
                ? new(name, version)
                : null;
            return info != null;
        }
    }

    /// <summary>
    /// A hosted room's registration, published to other clients as the room's AirframeAPI property.
    /// </summary>
    public record RoomRegistrationInfo(IEnumerable<RegistrationInfo> RequiredMods, bool IsActuallyPrivate)
    {
        public PhotonHashtable ToHashtable()
        {
            return new PhotonHashtable(2)
            {
                [nameof(RequiredMods)] = RequiredMods.Select(info => info.ToHashtable()).ToIl2CppReferenceArray().Cast<Il2CppSystem.Object>(),
                [nameof(IsActuallyPrivate)] = IsActuallyPrivate
            };
        }

        /// <summary>
        /// False for a missing key, a wrong type, or a mod entry that does not parse.
        /// </summary>
        public static bool TryParseFromHashtable(PhotonHashtable hashtable, [NotNullWhen(true)] out RoomRegistrationInfo? info)
        {
            info = null;
            if (!hashtable.TryUnbox(nameof(IsActuallyPrivate), out bool isPrivate)
             || !hashtable.TryGetValue(nameof(RequiredMods), out var rawMods)
             || rawMods.TryCast<Il2CppReferenceArray<PhotonHashtable>>() is not { } modTables)
            {
                return false;
            }

            var requiredMods = new List<RegistrationInfo>();
            foreach (var modTable in modTables)
            {
                if (!RegistrationInfo.TryParseFromHashtable(modTable, out var mod))
                {
                    return false;
                }
                requiredMods.Add(mod);
            }

            info = new(requiredMods, isPrivate);
            return true;
        }
    }
}
