namespace PRIBEREN.Data.Access;

/// <summary>
/// Guardián central de escritura para el modo de sólo lectura. Las escrituras
/// del sistema pueden habilitarse de forma explícita mediante un ámbito.
/// </summary>
public sealed class WriteAccessGuard
{
    /// <summary>
    /// The depth flows with the async call chain, so a scope grants writes only to its own flow,
    /// not to concurrent ones.
    /// </summary>
    private readonly AsyncLocal<int> _systemWriteDepth = new();
    private volatile bool _readOnly;

    public bool IsReadOnly => _readOnly;

    internal bool CanWrite => !_readOnly || _systemWriteDepth.Value > 0;

    public void SetReadOnly(bool value)
    {
        _readOnly = value;
    }

    public void DemandWriteAccess()
    {
        if (!CanWrite) throw new ReadOnlyModeException();
    }

    public IDisposable AllowSystemWrites()
    {
        _systemWriteDepth.Value++;
        return new SystemWriteScope(this);
    }

    private void ExitSystemWrite()
    {
        // This keeps the depth from going below zero.
        if (_systemWriteDepth.Value > 0)
        {
            _systemWriteDepth.Value--;
        }
    }

    private sealed class SystemWriteScope : IDisposable
    {
        private WriteAccessGuard? _owner;

        public SystemWriteScope(WriteAccessGuard owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // The exchange makes Dispose idempotent, so a second call does not decrement again.
            var owner = Interlocked.Exchange(ref _owner, null);
            owner?.ExitSystemWrite();
        }
    }
}
