// Stand-in for the device's connectivity layer and the device, which can't be had here: the
// device is played by a function given by the caller.
using System;

namespace Nokia.Connectivity.Messaging
{
    /// <summary>
    /// The messaging channel to the device.
    /// </summary>
    public class DtlMessaging
    {
        /// <summary>
        /// Constructor stores the function that plays the device.
        /// </summary>
        /// <param name="device">Handed the bytes of each message sent; returns the reply bytes, or null for no reply.</param>
        public DtlMessaging(Func<byte[], byte[]> device)
        {
            Device = device;
        }

        /// <summary>
        /// The function that plays the device.
        /// </summary>
        internal Func<byte[], byte[]> Device { get; private set; }
    }
}
