/*
 * Exercises the security helpers through their static entry points against a fixed clock: password
 * rules and hashing, login and recovery lockout, and single-use password-change tickets. The
 * lockout tests pass a prior failure count into RegisterFailure. They then check the returned
 * state with IsCurrentlyLocked and RemainingLockMinutes at offsets from that fixed instant, so
 * each boundary is hit exactly.
 */
using PRIBEREN.Security;
using Xunit;

namespace PRIBEREN.Tests.Security;

public class PasswordAndLockoutTests
{
    /// <summary>
    /// A fixed UTC instant makes every lock and expiry comparison deterministic, and all the
    /// offsets below are added to it.
    /// </summary>
    private static readonly DateTime Now = new(2026, 9, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Each row breaks one rule and expects the returned message to contain the fragment. The third
    /// row differs from the username "admin" only in case, so the match must ignore case.
    /// </summary>
    [Theory]
    [InlineData("Corta1!", "al menos 12")]
    [InlineData("sinmayusculas1!", "mayúscula, minúscula, número y símbolo")]
    [InlineData("Admin-Segura-2026", "nombre de usuario")]
    public void PasswordPolicy_rechaza_cada_regla(string password, string expected)
    {
        Assert.Contains(expected, PasswordPolicy.Validate(password, "admin"));
    }

    [Fact]
    public void PasswordPolicy_acepta_una_contraseña_completa()
    {
        // When every rule passes, Validate returns null rather than a message.
        Assert.Null(PasswordPolicy.Validate("Priberen-Segura-2026", "admin"));
    }

    [Fact]
    public void PasswordHasher_verifica_la_contraseña_y_rechaza_otra_o_un_hash_invalido()
    {
        var hash = PasswordHasher.HashPassword("Priberen-Segura-2026");

        Assert.True(PasswordHasher.VerifyPassword("Priberen-Segura-2026", hash));
        Assert.False(PasswordHasher.VerifyPassword("Priberen-Segura-2027", hash));
        // A stored hash that is not in the expected format yields false instead of throwing.
        Assert.False(PasswordHasher.VerifyPassword("Priberen-Segura-2026", "no-es-bcrypt"));
    }

    [Fact]
    public void Login_se_bloquea_al_quinto_fallo_durante_quince_minutos()
    {
        // The count is passed in, not stored. From 3 earlier failures the fourth returns 4 and no
        // lock, and feeding that 4 back gives the fifth, which locks.
        var cuarto = LoginSecurityPolicy.RegisterFailure(3, Now);
        var quinto = LoginSecurityPolicy.RegisterFailure(cuarto.FailedAttempts, Now);

        Assert.False(cuarto.IsLocked);
        Assert.Null(cuarto.LockedUntilUtc);
        Assert.True(quinto.IsLocked);
        Assert.Equal(Now.AddMinutes(15), quinto.LockedUntilUtc);
        Assert.True(LoginSecurityPolicy.IsCurrentlyLocked(true, quinto.LockedUntilUtc, Now.AddMinutes(14)));
        // The lock end is exclusive: at +14 minutes it still holds, and at exactly +15 it has
        // lifted.
        Assert.False(LoginSecurityPolicy.IsCurrentlyLocked(true, quinto.LockedUntilUtc, Now.AddMinutes(15)));
        // At 14 min 1 s, 59 seconds remain and the result is 1, so partial minutes round up.
        Assert.Equal(1, LoginSecurityPolicy.RemainingLockMinutes(quinto.LockedUntilUtc, Now.AddMinutes(14).AddSeconds(1)));
    }

    [Fact]
    public void Login_bloqueo_administrativo_sin_vencimiento_no_caduca()
    {
        // Locked with no expiry stays locked a year later, and a null expiry without the flag is
        // not a lock.
        Assert.True(LoginSecurityPolicy.IsCurrentlyLocked(true, null, Now.AddYears(1)));
        Assert.False(LoginSecurityPolicy.IsCurrentlyLocked(false, null, Now));
    }

    [Fact]
    public void Recuperacion_se_bloquea_al_quinto_fallo_durante_treinta_minutos()
    {
        var cuarto = RecoverySecurityPolicy.RegisterFailure(3, Now);
        var quinto = RecoverySecurityPolicy.RegisterFailure(4, Now);

        Assert.Null(cuarto.LockedUntilUtc);
        Assert.Equal(Now.AddMinutes(30), quinto.LockedUntilUtc);
        Assert.True(RecoverySecurityPolicy.IsCurrentlyLocked(quinto.LockedUntilUtc, Now.AddMinutes(29)));
        // Same exclusive boundary, here at 30 minutes.
        Assert.False(RecoverySecurityPolicy.IsCurrentlyLocked(quinto.LockedUntilUtc, Now.AddMinutes(30)));
        // At the moment of locking the full 30 minutes remain.
        Assert.Equal(30, RecoverySecurityPolicy.RemainingLockMinutes(quinto.LockedUntilUtc, Now));
    }

    [Fact]
    public void Ticket_de_cambio_de_contraseña_sirve_una_vez_para_su_usuario_y_vence()
    {
        var store = new PasswordChangeTicketStore();

        var ticket = store.Issue(7, Now);
        // An attempt by another user fails and also spends the ticket, so the owner's next attempt
        // fails too.
        Assert.False(store.TryConsume(ticket, 8, Now));
        Assert.False(store.TryConsume(ticket, 7, Now));

        var vencido = store.Issue(7, Now);
        Assert.False(store.TryConsume(vencido, 7, Now.AddMinutes(6)));

        var valido = store.Issue(7, Now);
        // A ticket still works at exactly 5 minutes, while one tried at 6 has expired.
        Assert.True(store.TryConsume(valido, 7, Now.AddMinutes(5)));
    }
}
