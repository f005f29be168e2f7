using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Tallatix.Kodo.Core.Infrastructure.Extensions;

namespace Tallatix.Kodo.Core.Services.Remote.Handlers
{
    /// http request timeout handler
    public class TimeoutHandler : DelegatingHandler
    {
        /// default timeout in seconds
        public static readonly int DefaultTimeoutInSeconds = 300;

        /// default timeout
        public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(DefaultTimeoutInSeconds);

        /// method for sending a http request
        /// <param name="request">request to be send</param>
        /// <param name="cancellationToken">cancellation token</param>
        /// <return>request asynchronous task</return>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // The source is null when the timeout is infinite. A using block accepts null and
            // skips disposal.
            using (var cts = GetCancellationTokenSource(request, cancellationToken))
            {
                try
                {
                    // With no timer, the caller's token is passed through unchanged.
                    return await base.SendAsync(request, cts?.Token ?? cancellationToken);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Cancellation that did not come from the caller means the timer fired, so it
                    // surfaces as a TimeoutException. Caller cancellations propagate unchanged.
                    throw new TimeoutException();
                }
            }
        }

        /// get cancellation token source for the request timeout
        /// <param name="request">request</param>
        /// <param name="cancellationToken">cancellation token</param>
        /// <returns>cancellation token source</returns>
        private CancellationTokenSource GetCancellationTokenSource(HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // A per-request timeout overrides DefaultTimeout, which is 300 seconds unless set.
            var timeout = request.GetTimeout() ?? DefaultTimeout;
            if (timeout == Timeout.InfiniteTimeSpan)
            {
                // No need to create a CTS if there's no timeout
                return null;
            }
            // Linked so the caller's cancellation still cancels the request while the timer runs.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(timeout);
            return cts;
        }
    }
}
