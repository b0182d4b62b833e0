// Stand-in for the Enterprise Library Transient Fault Handling block: the retry policy, its strategy and the
// error detection contract. A call is repeated while the detection strategy calls its error transient, up to
// the strategy's retry count with its interval between tries; the retries are handed on to Polly.

using System;
using Polly;

namespace Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling
{
    /// <summary>Decides whether an error is transient, that is worth another try.</summary>
    public interface ITransientErrorDetectionStrategy
    {
        bool IsTransient(Exception ex);
    }

    /// <summary>How often and how far apart a transient error is retried.</summary>
    public class RetryStrategy
    {
        public RetryStrategy(int retryCount, TimeSpan retryInterval)
        {
            RetryCount = retryCount;
            RetryInterval = retryInterval;
        }

        public int RetryCount { get; }

        public TimeSpan RetryInterval { get; }
    }

    public class RetryPolicy
    {
        public RetryPolicy(ITransientErrorDetectionStrategy errorDetectionStrategy, RetryStrategy retryStrategy)
        {
            ErrorDetectionStrategy = errorDetectionStrategy;
            RetryStrategy = retryStrategy;
        }

        public ITransientErrorDetectionStrategy ErrorDetectionStrategy { get; }

        public RetryStrategy RetryStrategy { get; }

        /// <summary>Runs the action, retrying transient errors; the last error, or any other, surfaces.</summary>
        public TResult ExecuteAction<TResult>(Func<TResult> func)
        {
            return Policy.Handle<Exception>(ErrorDetectionStrategy.IsTransient)
                .WaitAndRetry(RetryStrategy.RetryCount, attempt => RetryStrategy.RetryInterval)
                .Execute(func);
        }
    }
}
