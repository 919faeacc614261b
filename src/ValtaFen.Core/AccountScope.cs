/*
 * Holds the user and device IDs taken from a Device, plus a cancellation token that is signalled
 * when End runs.
 */
using System.Threading;

namespace ValtaFen.Core
{
    public sealed class AccountScope
    {
        public string UserID { get; }
        public string DeviceID { get; }
        public CancellationToken Token { get; }
        readonly CancellationTokenSource end = new CancellationTokenSource();
        internal AccountScope(Device device)
        {
            UserID = device.UserID;
            DeviceID = device.DeviceID;
            // Token comes from the private source, so only the internal End method can cancel it.
            Token = end.Token;
        }
        internal void End()
        {
            end.Cancel();
        }
    }
}
