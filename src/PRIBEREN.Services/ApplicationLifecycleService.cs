using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Hosting;
using PRIBEREN.Security;

namespace PRIBEREN.Services;

/// <summary>
/// Servicio hospedado del ciclo de vida del programa: al detenerse cierra la sesión
/// y libera las conexiones de SQL Server.
/// </summary>
public sealed class ApplicationLifecycleService : IHostedService
{
    private readonly CurrentUserSession _session;

    public ApplicationLifecycleService(CurrentUserSession session)
    {
        _session = session;
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// On host shutdown the session is cleared, then idle pooled SQL Server connections are
    /// released, so no pooled login outlives the program.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _session.Clear();
        SqlConnection.ClearAllPools();
        return Task.CompletedTask;
    }
}
