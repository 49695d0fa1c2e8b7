/*
 * Numbering starts at 1, so Open is 3 and Closed is 5.
 */
namespace Fendelix.Phone.Core.Net.Streaming
{
    public enum StreamState
    {
        Initial = 1,
        Connecting,
        Open,
        Closing,
        Closed
    }
}
