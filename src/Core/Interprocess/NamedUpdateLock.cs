namespace LastHope.Bootstrapper.Core.Interprocess;

/// <summary>
/// Keeps two runs from updating one installation at once. A named Mutex may be released only by
/// the thread that took it, while the run's awaits resume on other threads, so a thread of its own
/// takes the mutex, holds it for the run and releases it.
/// </summary>
public sealed class NamedUpdateLock
{
    private readonly string _name;

    public NamedUpdateLock(string name)
    {
        _name = name;
    }

    /// <summary>
    /// Takes the lock without waiting. Returns a handle that releases it when disposed, or null
    /// when another run holds it.
    /// </summary>
    public IDisposable? TryAcquire()
    {
        var mutex = new Mutex(initiallyOwned: false, _name);
        var decided = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        var taken = false;
        var owner = new Thread(() =>
        {
            try
            {
                taken = mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // A run that died while holding the lock leaves it to this thread.
                taken = true;
            }

            decided.Set();
            if (taken)
            {
                release.Wait();
                mutex.ReleaseMutex();
            }
        })
        {
            IsBackground = true,
            Name = "Update lock owner",
        };
        owner.Start();
        decided.Wait();
        decided.Dispose();

        var handle = new ReleaseHandle(mutex, owner, release);
        if (taken)
        {
            return handle;
        }

        handle.Dispose();
        return null;
    }

    private sealed class ReleaseHandle : IDisposable
    {
        private readonly Mutex _mutex;
        private readonly Thread _owner;
        private readonly ManualResetEventSlim _release;

        public ReleaseHandle(Mutex mutex, Thread owner, ManualResetEventSlim release)
        {
            _mutex = mutex;
            _owner = owner;
            _release = release;
        }

        public void Dispose()
        {
            _release.Set();
            _owner.Join();
            _release.Dispose();
            _mutex.Dispose();
        }
    }
}
