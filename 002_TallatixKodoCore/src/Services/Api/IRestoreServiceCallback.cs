/*
 * Callback the duplex service invokes. Because the call is one-way, the service does not wait for
 * a reply from the client.
 */
namespace Tallatix.Kodo.Core.Services.Api
{
    using System.ServiceModel;

    public interface IRestoreServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void DataRestored(long bytesRead);
    }
}
