/*
 * Defines six listening states, numbered zero through five in declaration order.
 */
namespace ValtaFen.Windows;

internal enum Listening
{
    /// <summary>
    /// Idle is zero, so default(Listening) and uninitialized fields yield Idle.
    /// </summary>
    Idle,
    Starting,
    Live,
    Pausing,
    Paused,
    Stopping,
}
