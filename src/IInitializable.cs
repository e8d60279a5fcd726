namespace Nokia.Wezen
{
    /// <summary>
    /// An object that must be initialized before it is used.
    /// </summary>
    public interface IInitializable
    {
        /// <summary>
        /// Initializes the object.
        /// </summary>
        void Initialize();
    }
}
