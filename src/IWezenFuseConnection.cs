using Nokia.Connectivity.Messaging;

namespace Nokia.Wezen.Connectivity.FuseAdaptation
{
    /// <summary>
    /// Connection to the device that supplies the device messaging.
    /// </summary>
    public interface IWezenFuseConnection : IWezenConnection
    {
        /// <summary>
        /// Gets the messaging channel to the device.
        /// </summary>
        /// <returns>Device messaging.</returns>
        DtlMessaging GetDtlMessaging();
    }
}
