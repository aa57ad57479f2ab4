using System;
using System.Threading.Tasks;

namespace MelsaVik.Identity
{
    /// <summary>
    /// Retry policy for whole-attempt sign-in operations, shared by every host. Whether a
    /// failure is worth retrying is the provider's call via <paramref name="shouldRetry"/>;
    /// without it every failure is retried.
    /// </summary>
    public static class HostSignInRetry
    {
        public const int DefaultRetries = 1;
        public const int DefaultRetryDelayMs = 1000;

        public static async Task<T> RunAsync<T>(Func<Task<T>> operation, int retries = DefaultRetries,
            int retryDelayMs = DefaultRetryDelayMs, Func<Exception, bool> shouldRetry = null)
        {
            if (operation == null)
                throw new ArgumentNullException(nameof(operation));

            Exception last = null;
            // The operation runs retries + 1 times in total. With the defaults that is two
            // attempts, one second apart, and no delay before the first.
            for (int attempt = 0; attempt <= retries; attempt++)
            {
                if (attempt > 0)
                    await Task.Delay(retryDelayMs);
                try
                {
                    return await operation();
                }
                catch (Exception ex)
                {
                    last = ex;
                    // A failure the predicate declines is rethrown at once, keeping its original
                    // stack.
                    if (shouldRetry != null && !shouldRetry(ex))
                        throw;
                }
            }

            // last is only null when retries is negative and the loop never runs.
            throw last ?? new InvalidOperationException("Sign-in failed.");
        }
    }
}
