namespace GalaSoft.MvvmLight
{
    /// <summary>
    /// This interface is meant for objects that need a predictable
    /// way to be cleaned up. For example, it is used to cleanup
    /// references in the ViewModelLocator but any class can implement
    /// the interface as well.
    /// <para> </para>
    /// The views are not designed to be cleaned up, because there are
    /// generally very few views in an application, and they are used
    /// during the whole app lifetime.
    /// </summary>
    public interface ICleanup
    {
        /// <summary>
        /// Clean up / unregister / etc...
        /// </summary>
        void Cleanup();
    }
}
