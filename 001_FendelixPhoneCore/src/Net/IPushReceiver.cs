/*
 * Contract for a push receiver that is set up, authorized, started and stopped.
 */
namespace Fendelix.Phone.Core.Net
{
    public interface IPushReceiver
    {
        void Setup(INetworkManager network, ILogger logger);

        void Authorize();

        void Start();

        void Stop();
    }
}
