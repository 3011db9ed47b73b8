/*
 * Enumerates four states, Idle, Sending, Sent and Unavailable, numbered zero to three.
 */
namespace BravelyAccountGtk;

public enum CrossDeviceEmailState
{
    Idle,
    Sending,
    Sent,
    Unavailable
}
