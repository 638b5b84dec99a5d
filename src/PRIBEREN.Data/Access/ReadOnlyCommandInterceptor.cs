using System.Data.Common;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace PRIBEREN.Data.Access;

/// <summary>
/// Rechaza toda escritura (SaveChanges y comandos sin resultado) mientras el
/// <see cref="WriteAccessGuard"/> no permita escribir.
/// </summary>
public sealed class ReadOnlyCommandInterceptor : DbCommandInterceptor, ISaveChangesInterceptor
{
    private readonly WriteAccessGuard _writeGuard;

    public ReadOnlyCommandInterceptor(WriteAccessGuard writeGuard)
    {
        _writeGuard = writeGuard;
    }

    public InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        _writeGuard.DemandWriteAccess();
        return result;
    }

    public ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        _writeGuard.DemandWriteAccess();
        return ValueTask.FromResult(result);
    }

    public override InterceptionResult<int> NonQueryExecuting(
        DbCommand command,
        CommandEventData eventData,
        InterceptionResult<int> result)
    {
        _writeGuard.DemandWriteAccess();
        return result;
    }

    public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(
        DbCommand command,
        CommandEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        _writeGuard.DemandWriteAccess();
        return ValueTask.FromResult(result);
    }
}
