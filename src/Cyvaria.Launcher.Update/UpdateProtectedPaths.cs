namespace Cyvaria.Launcher.Update
{
    /// <summary>
    /// Client directories protected by product contract.
    /// </summary>
    public static class UpdateProtectedPaths
    {
        /// <summary>
        /// Absolute Windows paths fixed here, not read from configuration or environment.
        /// </summary>
        public static IReadOnlyList<string> Default { get; } = new[]
        {
            @"C:\CYVARIA-DEV\Client",
            @"C:\Program Files (x86)\Dravok Client",
        };
    }
}
