namespace AirframeAPI.Interfaces
{
    /// <summary>
    /// Implemented by mods tagged <see cref="Registration.ModTags.CanBeDisabled"/>.
    /// </summary>
    public interface IDisableable
    {
        bool Enabled { get; }
    }
}
