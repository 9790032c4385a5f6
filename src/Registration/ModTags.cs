namespace AirframeAPI.Registration
{
    /// <summary>
    /// How a mod takes part in multiplayer. A mod without any tag engages the failsafe.
    /// </summary>
    [Flags]
    public enum ModTags
    {
        Unspecified = 0,
        /// <summary>Every player of a room needs this mod.</summary>
        IsRequiredToJoin = 1 << 0,
        /// <summary>This mod can join rooms without AirframeAPI.</summary>
        CanJoinVanilla = 1 << 1,
        /// <summary>This mod only affects the local client.</summary>
        IsLocalClientOnly = 1 << 2,
        /// <summary>This mod implements AirframeAPI.Interfaces.IDisableable.</summary>
        CanBeDisabled = 1 << 3,
        DesiresFailSafe = 1 << 4,
        Reserved = 1 << 5,
    }

    /// <summary>
    /// Which versions of a remote mod count as compatible with the local one.
    /// </summary>
    public enum VersionPreference
    {
        Same,
        Newer,
        Older,
    }
}
