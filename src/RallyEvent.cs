/*
 * Declares enums for a rally's phase and for its two event types.
 */
namespace Rally
{
    public enum RallyPhase { Idle, Countdown, Racing }

    public enum RallyEventType { MountainRally1, MountainRally2 }
}
