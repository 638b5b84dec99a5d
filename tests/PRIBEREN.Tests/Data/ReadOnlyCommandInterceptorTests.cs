/*
 * Checks that `ReadOnlyCommandInterceptor` lets writes through while `WriteAccessGuard` allows
 * them. In read-only mode it stops writes from `SaveChanges`, `SaveChangesAsync` and raw SQL. An
 * `AllowSystemWrites` scope re-enables writes only until that scope is disposed.
 */
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Entities;
using Xunit;

namespace PRIBEREN.Tests.Data;

public class ReadOnlyCommandInterceptorTests
{
    private static Rol NuevoRol() => new() { NombreRol = "Docente" };

    [Fact]
    public void Escritura_aceptada_con_licencia_y_rechazada_en_solo_lectura()
    {
        var guard = new WriteAccessGuard();
        // The interceptor is registered on the test database and shares this `guard` instance, so
        // toggling the guard affects this context.
        using var db = new TestDatabase(new ReadOnlyCommandInterceptor(guard));
        using var context = db.CreateDbContext();

        context.Roles.Add(NuevoRol());
        Assert.Equal(1, context.SaveChanges());

        guard.SetReadOnly(true);
        context.Roles.Add(NuevoRol());
        Assert.Throws<ReadOnlyModeException>(() => context.SaveChanges());
        // The test method is synchronous, so the async assertion is waited on with
        // `GetAwaiter().GetResult()`.
        Assert.ThrowsAsync<ReadOnlyModeException>(() => context.SaveChangesAsync()).GetAwaiter().GetResult();
        Assert.Throws<ReadOnlyModeException>(() => context.Database.ExecuteSqlRaw("DELETE FROM Roles;"));
        // Only the first role exists: the blocked saves added nothing, and the raw DELETE never
        // ran.
        Assert.Equal(1, context.Roles.AsNoTracking().Count());
    }

    [Fact]
    public void Escritura_del_sistema_pasa_en_solo_lectura_dentro_de_su_ambito()
    {
        var guard = new WriteAccessGuard();
        using var db = new TestDatabase(new ReadOnlyCommandInterceptor(guard));
        using var context = db.CreateDbContext();
        guard.SetReadOnly(true);

        // Writes pass while the scope is open, even though the guard is read-only.
        using (guard.AllowSystemWrites())
        {
            context.Roles.Add(NuevoRol());
            Assert.Equal(1, context.SaveChanges());
        }

        // Once the scope is disposed, the guard's read-only state applies again.
        context.Roles.Add(NuevoRol());
        Assert.Throws<ReadOnlyModeException>(() => context.SaveChanges());
    }
}
