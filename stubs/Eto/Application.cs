// Stand-in for Eto.Forms.Application (headless): one dedicated background UI thread with its own
// SynchronizationContext; Invoke runs on it synchronously, AsyncInvoke posts to it.
using System.Collections.Concurrent;

namespace Eto.Forms;

public class Application
{
    static readonly Lazy<Application> instance = new(() => new Application());
    public static Application Instance => instance.Value;

    readonly UiContext context;
    readonly Thread thread;

    /// <summary>
    /// Unlike Eto, whose Application the program constructs and runs on the calling thread, this
    /// one is created on first use of Instance. It then runs its loop on a background thread that
    /// it starts itself.
    /// </summary>
    Application()
    {
        context = new UiContext();
        thread = new Thread(() => { SynchronizationContext.SetSynchronizationContext(context); context.Run(); })
            { IsBackground = true, Name = "Eto UI" };
        context.Owner = thread;
        thread.Start();
    }

    internal bool IsOnUiThread => Thread.CurrentThread == thread;

    public void Invoke(Action action) => Invoke<object>(() => { action(); return null; });

    public T Invoke<T>(Func<T> func)
    {
        if (IsOnUiThread) return func();
        T result = default;
        Exception error = null;
        using var done = new ManualResetEventSlim();
        context.Post(_ => { try { result = func(); } catch (Exception ex) { error = ex; } finally { done.Set(); } }, null);
        done.Wait();
        if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        return result;
    }

    public void AsyncInvoke(Action action) => context.Post(_ => action(), null);

    /// <summary>A nested loop on the UI thread (what a modal dialog runs): processes posted work until done.</summary>
    internal void RunUntil(Func<bool> done) => context.RunUntil(done);

    sealed class UiContext : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback, object)> queue = new();
        public Thread Owner;

        public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == Owner) d(state);
            else Instance.Invoke(() => d(state));
        }

        public override SynchronizationContext CreateCopy() => this;

        public void Run()
        {
            foreach (var work in queue.GetConsumingEnumerable()) Execute(work);
        }

        public void RunUntil(Func<bool> done)
        {
            while (!done())
                if (queue.TryTake(out var work, 10)) Execute(work);
        }

        static void Execute((SendOrPostCallback Callback, object State) work)
        {
            try { work.Callback(work.State); }
            catch (Exception ex) { Console.Error.WriteLine("Unhandled exception on the UI thread: " + ex); }
        }
    }
}
