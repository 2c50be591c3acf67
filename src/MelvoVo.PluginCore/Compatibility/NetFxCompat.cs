/*
 * Framework-gap helpers: range clamps, file reads and writes that run the synchronous File calls
 * on the thread pool, and WaitAsync extensions that stop waiting on a task when a token fires. The
 * HttpContent and HttpClient extensions start their request without a token and route it through
 * WaitAsync. Cancelling therefore abandons the wait but does not stop the underlying work.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MelvoVo.PluginCore.Compatibility
{
    /// <summary>
    /// Async/cancellation/IO helpers for targets where newer framework APIs such as
    /// <c>Task.WaitAsync(CancellationToken)</c> are not available.
    /// </summary>
    public static class NetFxCompat
    {
        /// <summary>
        /// The range check comes before the value check, so a reversed range throws even when the
        /// value is in range; for example, Clamp(15, 0, 10) returns 10.
        /// </summary>
        public static int Clamp(int value, int min, int max)
        {
            if (min > max)
            {
                throw new ArgumentException("min cannot be greater than max.");
            }

            if (value < min)
            {
                return min;
            }

            if (value > max)
            {
                return max;
            }

            return value;
        }

        public static double Clamp(double value, double min, double max)
        {
            if (min > max)
            {
                throw new ArgumentException("min cannot be greater than max.");
            }

            // NaN is passed through unchanged instead of being pinned to a limit.
            if (double.IsNaN(value))
            {
                return value;
            }

            if (value < min)
            {
                return min;
            }

            if (value > max)
            {
                return max;
            }

            return value;
        }

        public static Task<byte[]> ReadAllBytesAsync(string path, CancellationToken ct)
        {
            // An already-cancelled token yields a cancelled task without queuing any work.
            if (ct.IsCancellationRequested)
            {
                return Task.FromCanceled<byte[]>(ct);
            }

            // The token only stops the work from starting; once File.ReadAllBytes is running, it
            // finishes regardless.
            return Task.Run(() => File.ReadAllBytes(path), ct);
        }

        public static Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
            {
                return Task.FromCanceled(ct);
            }

            return Task.Run(() => File.WriteAllBytes(path, bytes), ct);
        }

        /// <summary>
        /// Where Task has its own WaitAsync, C# overload rules choose that instance method over
        /// this extension.
        /// </summary>
        public static Task WaitAsync(this Task task, CancellationToken ct)
        {
            return WaitWithCancellationAsync(task, ct);
        }

        public static Task<T> WaitAsync<T>(this Task<T> task, CancellationToken ct)
        {
            return WaitWithCancellationAsync(task, ct);
        }

        /// <summary>
        /// The read itself gets no token; on cancellation the caller stops waiting while the read
        /// keeps running.
        /// </summary>
        public static Task<string> ReadAsStringAsync(this HttpContent content, CancellationToken ct)
        {
            return content.ReadAsStringAsync().WaitAsync(ct);
        }

        public static Task<byte[]> GetByteArrayAsync(this HttpClient http, string requestUri, CancellationToken ct)
        {
            return http.GetByteArrayAsync(requestUri).WaitAsync(ct);
        }

        private static async Task WaitWithCancellationAsync(Task task, CancellationToken ct)
        {
            // Fast path: a token that can never fire, or a finished task, is awaited directly with
            // no registration.
            if (!ct.CanBeCanceled || task.IsCompleted)
            {
                await task.ConfigureAwait(false);
                return;
            }

            // This completion source is only ever completed, as cancelled, by the token callback.
            var cancellationTask = new TaskCompletionSource<bool>();
            // Disposing the registration when the wait ends keeps the callback from outliving it.
            using (ct.Register(() => cancellationTask.TrySetCanceled()))
            {
                var completed = await Task.WhenAny(task, cancellationTask.Task).ConfigureAwait(false);
                // Awaiting the winner rethrows its fault, or the cancellation if the token fired
                // first; a losing original task is left running unobserved.
                await completed.ConfigureAwait(false);
            }
        }

        private static async Task<T> WaitWithCancellationAsync<T>(Task<T> task, CancellationToken ct)
        {
            if (!ct.CanBeCanceled || task.IsCompleted)
            {
                return await task.ConfigureAwait(false);
            }

            // It is typed as T so that WhenAny over two Task<T> returns the winner with its result
            // type.
            var cancellationTask = new TaskCompletionSource<T>();
            using (ct.Register(() => cancellationTask.TrySetCanceled()))
            {
                var completed = await Task.WhenAny(task, cancellationTask.Task).ConfigureAwait(false);
                return await completed.ConfigureAwait(false);
            }
        }
    }
}
