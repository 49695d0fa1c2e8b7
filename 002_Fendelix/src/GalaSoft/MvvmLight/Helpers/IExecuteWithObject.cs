namespace GalaSoft.MvvmLight.Helpers
{
    /// <summary>
    /// An interface to call a method specified by a delegate.
    /// </summary>
    public interface IExecuteWithObject
    {
        /// <summary>
        /// Call the internal method with the given parameter..
        /// </summary>
        /// <param name="parameter">The parameter that will be passd to the method.</param>
        void ExecuteWithObject(object parameter);
    }
}
