namespace TaldaTo.Onboarding
{
    /// <summary>
    /// Desktop is the default value for an unset target.
    /// </summary>
    public enum CrossDeviceTarget
    {
        Desktop,
        Mobile,
    }

    /// <summary>
    /// Unspecified is first, so an unset platform never names a real one.
    /// </summary>
    public enum DesktopPlatform
    {
        Unspecified,
        Mac,
        Windows,
        Linux,
    }
}
