/*
 * Maps notifications to the Notificaciones table, capping the lengths of title, message, module,
 * type and ClaveDedupe.
 */
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Entities;

namespace PRIBEREN.Data.Context;

public partial class PriberenDbContext
{
    public DbSet<Notificacion> Notificaciones => Set<Notificacion>();

    partial void ConfigureSistema(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Notificacion>(entity =>
        {
            entity.ToTable("Notificaciones");
            entity.Property(x => x.Titulo).HasMaxLength(160);
            entity.Property(x => x.Mensaje).HasMaxLength(1000);
            entity.Property(x => x.Modulo).HasMaxLength(100);
            entity.Property(x => x.Tipo).HasMaxLength(30);
            entity.Property(x => x.ClaveDedupe).HasMaxLength(180);
            // No OnDelete is set, so EF's default applies. With a required UsuarioId that default
            // cascades, so deleting a user removes that user's notifications.
            entity.HasOne<Usuario>().WithMany().HasForeignKey(x => x.UsuarioId);
        });
    }
}
