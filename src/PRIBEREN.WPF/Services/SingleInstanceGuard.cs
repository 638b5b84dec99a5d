/*
 * Allows only one running instance per user session through a named mutex. The constructor tries
 * to take ownership without waiting, IsPrimaryInstance reports the result, and Dispose releases
 * the mutex only if it was acquired.
 */
using System;
using System.Threading;

namespace PRIBEREN.WPF.Services;

public sealed class SingleInstanceGuard : IDisposable
{
    /// <summary>
    /// The Local\ prefix limits the mutex to the current Windows session.
    /// </summary>
    public const string MutexName = @"Local\RENTATRO.PRIBEREN.Enterprise";
    private readonly Mutex _mutex;
    private bool _ownsMutex;
    private bool _disposed;

    public SingleInstanceGuard()
    {
        // With initiallyOwned true, a newly created mutex is already owned by this thread.
        _mutex = new Mutex(true, MutexName, out var createdNew);

        if (createdNew)
        {
            _ownsMutex = true;
            return;
        }

        try
        {
            // If the mutex already exists, a zero-timeout wait returns true only when no other
            // holder keeps it.
            _ownsMutex = _mutex.WaitOne(TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex means the previous owner exited without releasing it; the wait
            // still grants ownership to this thread.
            _ownsMutex = true;
        }
    }

    public bool IsPrimaryInstance => _ownsMutex;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        if (_ownsMutex)
        {
            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex; catching it lets Dispose still close the handle.
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
        }

        _mutex.Dispose();
        _ownsMutex = false;
        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
