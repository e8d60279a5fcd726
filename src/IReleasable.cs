namespace Nokia.Wezen
{
    /// <summary>
    /// An object whose user gives it up by releasing it.
    /// </summary>
    public interface IReleasable
    {
        /// <summary>
        /// Releases the object.
        /// </summary>
        void Release();
    }
}
