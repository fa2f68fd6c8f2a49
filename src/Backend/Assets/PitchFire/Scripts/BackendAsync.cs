using System;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.FPS.Party.Backend
{
    public static class BackendAsync
    {
        /// <summary>Awaits a request, bounded by a timeout and by caller cancellation.</summary>
        public static async Task<T> WithTimeout<T>(Task<T> request, TimeSpan timeout, CancellationToken token)
        {
            // If caller cancellation wins the race, don't leave the late outcome unobserved.
            _ = request.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                var timer = Task.Delay(timeout, deadline.Token);
                Task first = await Task.WhenAny(request, timer);
                token.ThrowIfCancellationRequested();
                if (first != request) { throw new TimeoutException(); }
                deadline.Cancel();
                return await request;
            }
        }
    }
}
