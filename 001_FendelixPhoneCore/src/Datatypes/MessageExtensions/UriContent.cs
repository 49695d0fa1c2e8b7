namespace Fendelix.Phone.Core.Datatypes.MessageExtensions
{
    /// <summary>
    /// One launchable uri of a content message, for the platform it names. A lower Priority sorts
    /// first; null means no priority was given.
    /// </summary>
    public class UriContent
    {
        public string Platform { get; set; }
        public string Uri { get; set; }
        public int? Priority { get; set; }
    }
}
