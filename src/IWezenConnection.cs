namespace Nokia.Wezen.Connectivity
{
    /// <summary>
    /// Connection to the device.
    /// </summary>
    public interface IWezenConnection
    {
        /// <summary>
        /// Gets the id of the connection.
        /// </summary>
        /// <returns>Connection id.</returns>
        string GetConnectionId();
    }
}
