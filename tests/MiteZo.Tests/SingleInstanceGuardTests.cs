using Xunit;

namespace MiteZo.Tests;

// A named Mutex is re-entrant for the thread that owns it, so each guard is acquired and
// disposed on its own thread.
public class SingleInstanceGuardTests
{
    private readonly string _name = "MiteZoTests_" + Guid.NewGuid().ToString("N");

    private bool AcquireOnOwnThread()
    {
        bool acquired = false;
        var thread = new Thread(() =>
        {
            using var guard = new SingleInstanceGuard(_name, _name);
            acquired = guard.TryAcquire();
        });
        thread.Start();
        thread.Join();
        return acquired;
    }

    [Fact]
    public void SecondGuardCannotAcquireUntilTheFirstIsDisposed()
    {
        bool first = false, whileHeld = true, afterDispose = false;
        // The first guard's thread stays alive after Dispose, so the last acquire follows the
        // Dispose and not the end of the owning thread.
        using var sync = new Barrier(2);
        var owner = new Thread(() =>
        {
            var guard = new SingleInstanceGuard(_name, _name);
            first = guard.TryAcquire();
            sync.SignalAndWait();
            sync.SignalAndWait();
            guard.Dispose();
            sync.SignalAndWait();
            sync.SignalAndWait();
        });
        owner.Start();
        sync.SignalAndWait();
        whileHeld = AcquireOnOwnThread();
        sync.SignalAndWait();
        sync.SignalAndWait();
        afterDispose = AcquireOnOwnThread();
        sync.SignalAndWait();
        owner.Join();

        Assert.True(first);
        Assert.False(whileHeld);
        Assert.True(afterDispose);
    }
}
