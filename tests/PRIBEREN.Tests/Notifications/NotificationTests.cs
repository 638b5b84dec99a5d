/*
 * Covers NotificationService and the pure NotificationRules helpers. The service test takes one
 * notification through create, a deduplicated re-create, read and archive for the session user.
 * Another test shows that calls fail when no session has started or when the target user does not
 * exist. The rule tests pin down text trimming, length limits, key normalization, and the
 * visibility and duplicate-window checks.
 */
using PRIBEREN.Data.Entities;
using PRIBEREN.Notifications;
using PRIBEREN.Security;
using Xunit;

namespace PRIBEREN.Tests.Notifications;

public class NotificationTests
{
    private static readonly DateTime Now = new(2026, 9, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task Notificacion_creada_se_lee_y_se_marca_como_leida()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var usuario = new Usuario { NombreCompleto = "Ana Pérez", UsuarioLogin = "ana", PasswordHash = "x" };
        context.Usuarios.Add(usuario);
        await context.SaveChangesAsync();
        var session = new CurrentUserSession();
        session.Start(usuario.UsuarioId, "ana", "Ana Pérez", false, [], []);
        using var service = new NotificationService(context, session);

        // The title is trimmed, and "finance" maps to NotificationType.Finance, as the assertions
        // below expect.
        var creada = await service.AddAsync(" Pago vencido ", "La factura 12 venció.", "Finanzas", "finance", "factura-12");
        // The same key in different case, inside the window, returns the existing notification
        // instead of creating a second one.
        var repetida = await service.AddAsync("Pago vencido", "Otra vez.", "Finanzas", dedupeKey: "FACTURA-12");

        Assert.Equal(creada.NotificationId, repetida.NotificationId);
        var pendiente = Assert.Single(await service.GetUnreadAsync());
        Assert.Equal("Pago vencido", pendiente.Titulo);
        Assert.Equal(NotificationType.Finance, pendiente.Tipo);
        Assert.True(await service.MarkAsReadAsync(creada.NotificationId));
        Assert.Equal(0, await service.CountUnreadAsync());
        // Marking it read keeps it in the full list; only archiving removes it from GetAllAsync.
        Assert.Single(await service.GetAllAsync());
        Assert.True(await service.ArchiveAsync(creada.NotificationId));
        Assert.Empty(await service.GetAllAsync());
        // Exactly three audit rows are expected from the Notificaciones module across all the
        // calls above.
        Assert.Equal(3, context.AuditoriaSistema.Count(a => a.Modulo == "Notificaciones"));
    }

    [Fact]
    public async Task Notificacion_para_usuario_inexistente_es_rechazada()
    {
        using var db = new TestDatabase();
        using var context = db.CreateDbContext();
        var session = new CurrentUserSession();
        using var service = new NotificationService(context, session);

        // No session was started, so user-scoped reads are refused with an authorization error.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => service.GetUnreadAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.AddForUserAsync(99, "Aviso", "Mensaje", "Sistema"));
    }

    [Fact]
    public void Reglas_de_texto_y_clave_de_deduplicacion()
    {
        Assert.Equal("Aviso", NotificationRules.RequireText("  Aviso ", "titulo", 10));
        Assert.Throws<ArgumentException>(() => NotificationRules.RequireText("   ", "titulo", 10));
        // 11 characters against a limit of 10 is refused.
        Assert.Throws<ArgumentException>(() => NotificationRules.RequireText(new string('a', 11), "titulo", 10));
        Assert.Null(NotificationRules.NormalizeDedupeKey("  "));
        // Keys are trimmed and upper-cased, which is why "factura-12" and "FACTURA-12" matched
        // above.
        Assert.Equal("NOMINA-2026", NotificationRules.NormalizeDedupeKey(" nomina-2026 "));
        Assert.Throws<ArgumentException>(() => NotificationRules.NormalizeDedupeKey(new string('k', 181)));
        // An unknown type falls back to Info instead of throwing.
        Assert.Equal(NotificationType.Info, NotificationType.Normalize("desconocido"));
    }

    [Fact]
    public void Reglas_de_visibilidad_y_duplicado()
    {
        Assert.True(NotificationRules.IsVisible(false, null, Now));
        Assert.False(NotificationRules.IsVisible(true, null, Now));
        // Setting either the flag or the timestamp hides the notification.
        Assert.False(NotificationRules.IsVisible(false, Now, Now));

        var cutoff = Now.AddHours(-12);
        // Keys compare without regard to case, and a notification created one hour ago falls
        // inside the 12-hour cutoff.
        Assert.True(NotificationRules.IsDuplicateCandidate("CLAVE", Now.AddHours(-1), false, null, "clave", cutoff, Now));
        // Thirteen hours ago is before the cutoff, so the notification no longer counts as a
        // duplicate.
        Assert.False(NotificationRules.IsDuplicateCandidate("CLAVE", Now.AddHours(-13), false, null, "CLAVE", cutoff, Now));
        Assert.False(NotificationRules.IsDuplicateCandidate("CLAVE", Now.AddHours(-1), true, null, "CLAVE", cutoff, Now));
        Assert.False(NotificationRules.IsDuplicateCandidate("CLAVE", Now.AddHours(-1), false, Now, "CLAVE", cutoff, Now));
    }
}
