sealed partial class LicenseSettings
{
    internal enum MatchAlgorithm2
    {
        Default
    }
}

sealed partial class LicenseContext
{
    /// <summary>
    /// The tests expect IntegrationOnly, or DemoMode2.None, to verify without writing a trial
    /// license file.
    /// </summary>
    internal enum LicenseState2
    {
        Normal,
        IntegrationOnly
    }

    internal enum DemoMode2
    {
        None,
        AutoInstall
    }
}
