using AirframeAPI.Extensions;
using AirframeAPI.Interfaces;

using Il2CppPhoton.Client;

using MelonLoader;

using System.Linq;

#pragma warning disable CA1716 // Identifiers should not match keywords

namespace AirframeAPI.Registration
{
    /// <summary>
    /// Declared on the assembly. RegisterAttributeBasedMelons matches MelonType against the melon's
    /// runtime type or one of its base types.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AirframeModTagsAttribute:Attribute
    {
        /// <summary>
        /// Specify the Melon type this attribute is for
        /// Example: <c>typeof(AirframeAPI_Core)</c> or <c>typeof(MelonMod)</c>
        /// </summary>
        public Type MelonType { get; init; }

        /// <summary>
        /// The Tags for this mod
        /// </summary>
        public ModTags Tags { get;init; }

        /// <summary>
        /// The Version preference behavior. defaults to <see cref="VersionPreference.Same"/>
        /// </summary>
        public VersionPreference VersionPreference { get; init; }
        public AirframeModTagsAttribute(Type melonType, ModTags tags, VersionPreference versionPreference = VersionPreference.Same)
        {
            Tags = tags;
            MelonType = melonType;
            VersionPreference = versionPreference;
        }
    }

    /// <summary>
    /// Used to inform other clients about this players mod setup<br/>
    /// Specification Version 1
    /// </summary>
    public record PhotonPlayerRegistrationInfo
    {
        /// <summary>
        /// Version of this PhotonPlayer Registration Protocol
        /// </summary>
        public const byte SpecVersion = 1;

        /// <summary>
        /// Version of this API (and its Spec)
        /// </summary>
        public const string API_Version = BuildInfo.Version;

        /// <summary>
        /// The sequence is kept as given and enumerated on each ToHashtable call.
        /// BuildLocalPlayerRegistration passes the live registration list, so later registrations
        /// appear too.
        /// </summary>
        public IEnumerable<RegistrationInfo> Mods;

        public PhotonPlayerRegistrationInfo(IEnumerable<RegistrationInfo> mods)
        {
            Mods = mods;
        }

        public PhotonHashtable ToHashtable()
        {
            // The keys are the member names. Renaming SpecVersion, API_Version or Mods changes
            // what other clients receive.
            var result = new PhotonHashtable(3)
            {
                [nameof(SpecVersion)] = SpecVersion,
                [nameof(API_Version)] = API_Version,
                [nameof(Mods)] = Mods.Select(info => info.ToHashtable()).ToIl2CppReferenceArray().Cast<Il2CppSystem.Object>()
            };
            return result;
        }
    }

    public static class RegistrationAPI
    {
#pragma warning restore CA1716 // Identifiers should not match keywords

        /// <summary>
        /// Regex for alphanumeric characters
        /// </summary>
        /// <remarks>
        /// <c>"^[a-zA-Z0-9_]*$"</c>
        /// </remarks>
        public const string AlphanumericRegex = @"^[a-zA-Z0-9_]*$";

        /// <summary>
        /// Used to prevent local registration so as to possibly prevent repeat failsafe calls
        /// </summary>
        static HashSet<string> _registeredMelonHashes = new(MelonTypeBase<MelonMod>.RegisteredMelons.Count);

        /// <summary>
        /// A list of all registered mods 
        /// <para>
        /// Note: this doesn't necessary mean these mods are present and running
        /// </para>
        /// </summary>
        /// <remarks>
        /// <c>may be enabled or disabled</c>
        /// </remarks>
        static List<RegistrationInfo> _registeredMods = new(MelonTypeBase<MelonMod>.RegisteredMelons.Count);

        /// <summary>
        /// A list of all <see cref="ModTags.CanBeDisabled"/>
        /// </summary>
        static List<RegistrationInfo> _disabableMods = new(MelonTypeBase<MelonMod>.RegisteredMelons.Count);

        /// <summary>
        /// Keyed by assembly hash. Register returns early on a known hash, so Add never sees a
        /// duplicate key from there.
        /// </summary>
        static Dictionary<string, MelonBase> _hashToMelon = new(MelonTypeBase<MelonMod>.RegisteredMelons.Count);

        /// <summary>
        /// These tags replace any attribute-declared tags for a melon with a matching Info.Name.
        /// </summary>
        static Dictionary<string,ModTags> _manualMelonTags = new()
        {
            ["UnityExplorer"] = ModTags.IsLocalClientOnly,
        };


        /// <see cref="_registeredMods"/>
        public static IReadOnlyList<RegistrationInfo> RegisteredMods => _registeredMods;
        /// <see cref="_disabableMods"/>
        public static IReadOnlyList<RegistrationInfo> DisableableMods => _disabableMods;

        /// <summary>
        /// Only EngageFailsafe sets this, and only to true. Nothing here clears it.
        /// </summary>
        public static bool FailsafeActive { get; private set; } = false;


        /// <summary>
        /// Engaging the failsafe does not stop registration. Register still records the mod
        /// afterwards.
        /// </summary>
        public static void EngageFailsafe(string reason = "Unspecified")
        {
            AirframeAPI_Core.Logger.BigError($"Entering Fail safe because '{reason}'");

            FailsafeActive = true;
        }

        /// <summary>
        /// Builds a list of all required to join mods
        /// </summary>
        /// <param name="enabledOnly">
        /// Should this method filter out disable-able mods that are currently disabled?? <see cref="ModTags.CanBeDisabled"/>
        /// </param>
        /// <returns>a list of all required to join mods</returns>
        public static List<RegistrationInfo> GetRequiredToJoinMods(bool enabledOnly = true)
        {
            var result = new List<RegistrationInfo>(_registeredMods.Count);

            foreach (var regInfo in RegisteredMods)
            {
                if (regInfo.Tags.HasTag(ModTags.IsRequiredToJoin))
                {
                    // A CanBeDisabled mod is left out only when enabledOnly is set and it reports
                    // Enabled as false. If it does not implement IDisableable, it is kept.
                    if(enabledOnly && regInfo.Tags.HasTag(ModTags.CanBeDisabled))
                    {
                        if (regInfo.Melon is IDisableable isDisableable
                         && isDisableable.Enabled == false)
                        {
                            continue;
                        }
                    }
                    result.Add(regInfo);
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the enabled state at call time, so the result can differ between calls.
        /// </summary>
        internal static RoomRegistrationInfo BuildRoomRegistration(bool isPrivate = false) => new(GetRequiredToJoinMods(), isPrivate);
        internal static PhotonPlayerRegistrationInfo BuildLocalPlayerRegistration() => new(RegisteredMods);

        /// <param name="versionPreference">Optional: marks newer or older mods as compatible preventing version locking.</param>
        public static void Register(MelonBase melon,ModTags tags,VersionPreference versionPreference = VersionPreference.Same)
        {
            var melonInfo = melon.Info;

            // Keyed by assembly hash, so a second melon from the same assembly is ignored as well.
            if(_registeredMelonHashes.Contains(melon.MelonAssembly.Hash))
            {
                return;
            }

            // Non-mod melons are accepted with only a warning, unlike
            // RegisterAttributeBasedMelons, which skips them.
            if(melon.MelonTypeName != "Mod")
            {
                AirframeAPI_Core.Logger.Warning($"'{melon.Info.Name}' Is a Melon{melon.MelonTypeName} instead of a '{nameof(MelonMod)}'");
            }

            var info = RegistrationInfo.FromMelon(melon,tags,versionPreference);

            // All checks run even after one fails, so a single mod can log several failsafe
            // reasons.
            if(info.CheckValidity(out string? invalidReason) == false)
            {
                EngageFailsafe($"{melonInfo.Name} could not be validated '{invalidReason}' ");
            }

            if(info.Tags == ModTags.Unspecified)
            {
                EngageFailsafe($"{melonInfo.Name} does not specify its {nameof(ModTags)}");
            }

            if(info.Tags.HasTag(ModTags.DesiresFailSafe))
            {
                EngageFailsafe($"{melonInfo.Name} has {nameof(ModTags.DesiresFailSafe)}");
            }

            if(info.Tags.HasTag(ModTags.Reserved))
            {
                EngageFailsafe($"{melonInfo.Name} has a reserved tag");
            }

            if(info.Tags.HasTag(ModTags.IsLocalClientOnly) && info.Tags.HasTag(ModTags.IsRequiredToJoin))
            {
                EngageFailsafe($"{melonInfo.Name} is tagged with LocalClientOnly, but also has {nameof(ModTags.IsRequiredToJoin)}");
            }

            if(info.Tags.HasTag(ModTags.CanBeDisabled))
            {
                // A CanBeDisabled mod without IDisableable is still registered but never added to
                // DisableableMods.
                if(melon is not IDisableable)
                {
                    EngageFailsafe($"{melonInfo.Name} is tagged with {nameof(ModTags.CanBeDisabled)} but does not implement AirframeAPI.Interfaces.{nameof(IDisableable)}");
                }
                else
                {
                    _disabableMods.Add(info);
                }
            }

            // The hash is recorded only after the checks, so they run once per assembly.
            _registeredMelonHashes.Add(melon.MelonAssembly.Hash);
            _hashToMelon.Add(melon.MelonAssembly.Hash, melon);
            _registeredMods.Add(info);
        }


        internal static void RegisterAttributeBasedMelons()
        {
            foreach (MelonBase melon in MelonBase.RegisteredMelons)
            {
                if (melon.MelonTypeName != "Mod"
                 || _registeredMelonHashes.Contains(melon.MelonAssembly.Hash))
                {
                    continue;
                }

                var tagAttributes = melon.MelonAssembly.Assembly.GetCustomAttributes(false)
                    .OfType<AirframeModTagsAttribute>();

                ModTags tags = ModTags.Unspecified;
                VersionPreference versionPreference = VersionPreference.Same;

                var melonTagAttribute =  tagAttributes
                    .FirstOrDefault(attr => attr.MelonType.IsAssignableFrom(melon.GetType()),null);
                

                if (melonTagAttribute != null)
                {
                    tags = melonTagAttribute.Tags;
                    versionPreference = melonTagAttribute.VersionPreference;
                }

                if(_manualMelonTags.TryGetValue(melon.Info.Name, out var manualTags))
                {
                    // Manual tags override the attribute's tags but keep its VersionPreference, or
                    // Same if there is no attribute.
                    tags = manualTags;
                }
                Register(melon,tags,versionPreference);
            }
        }
    }
}
