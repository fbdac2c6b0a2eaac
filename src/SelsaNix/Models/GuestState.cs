/*
 * Lists a guest's states in life-cycle order with fixed numbers 0 to 11, so stored numeric values
 * keep their meaning.
 */
namespace SelsaNix.Models
{
    public enum GuestState
    {
        BOOTING = 0,
        RUNNING = 1,
        SESSION_RESERVED = 2,
        REMOTE_CONNECTED = 3,
        LOGGED_IN = 4,
        SESSION_RELEASED = 5,
        REMOTE_DISCONNECTED = 6,
        LOGGED_OUT = 7,
        FORCESTOP = 8,
        STOPPING = 9,
        PERSISTED = 10,
        STOPPED = 11
    }
}
