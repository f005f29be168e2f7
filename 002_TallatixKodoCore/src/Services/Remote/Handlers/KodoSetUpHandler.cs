using Serilog;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Tallatix.Kodo.Core.Infrastructure.Extensions;

namespace Tallatix.Kodo.Core.Services.Remote.Handlers
{
    /// kodo request set up handler
    public class KodoSetUpHandler : DelegatingHandler
    {
        /// method for sending a rest request
        /// <param name="request">request to send</param>
        /// <param name="cancellationToken">cancellation token</param>
        /// <returns>request asynchronous task</returns>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            try
            {
                // The language is set before the request moves down the chain, so inner handlers
                // and the server see it.
                request.SetLanguage();

                return await base.SendAsync(request, cancellationToken);
            }
            catch (Exception e)
            {
                // Every failure is logged with the target URI, including cancellations and
                // timeouts raised further down.
                Log.Error(e,
                    "Failed to get response URL: {requestRequestUri}",
                    request.RequestUri);
                // A bare rethrow keeps the original exception and stack trace for callers.
                throw;
            }
        }
        /// print info about request in debug mode
        /// <param name="request">request</param>
        protected void PrintRestInfoInDebug(HttpRequestMessage request)
        {
        }
    }
}
