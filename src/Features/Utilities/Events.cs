namespace AirframeAPI.Features.Utilities
{
    public static class Events
    {
        /// <summary>
        /// Raised when the main menu scene is loaded.
        /// </summary>
        public static event Action? MainMenuLoaded;

        internal static void InvokeMainMenuLoaded() => MainMenuLoaded?.Invoke();
    }
}
