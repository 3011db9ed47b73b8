/*
 * Two cross-device target values; Desktop, listed first, is the default value.
 */
namespace BravelyAccount.Onboarding
{
    public enum CrossDeviceTarget
    {
        Desktop,
        Mobile,
    }
}
