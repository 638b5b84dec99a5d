/*
 * Maps users, roles, permissions, the two join tables between them, institutions and the audit
 * log. Access runs Usuario → UsuarioRol → Rol → RolPermiso → Permiso, and both join entities are
 * exposed as collections on Usuario and Rol. Only UsuarioRol and AuditoriaSistema declare their
 * keys; the rest rely on EF's key convention. Users block deleting their institution, and audit
 * rows block deleting their user.
 */
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Entities;

namespace PRIBEREN.Data.Context;

public partial class PriberenDbContext
{
    public DbSet<Usuario> Usuarios => Set<Usuario>();
    public DbSet<Rol> Roles => Set<Rol>();
    public DbSet<Permiso> Permisos => Set<Permiso>();
    public DbSet<UsuarioRol> UsuarioRoles => Set<UsuarioRol>();
    public DbSet<RolPermiso> RolPermisos => Set<RolPermiso>();
    public DbSet<AuditoriaSistema> AuditoriaSistema => Set<AuditoriaSistema>();
    public DbSet<Institucion> Instituciones => Set<Institucion>();

    partial void ConfigureSeguridad(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Institucion>(entity =>
        {
            entity.ToTable("Instituciones");
            entity.Property(x => x.Nombre).HasMaxLength(200);
        });

        modelBuilder.Entity<Usuario>(entity =>
        {
            entity.ToTable("Usuarios");
            entity.Property(x => x.NombreCompleto).HasMaxLength(150);
            entity.Property(x => x.UsuarioLogin).HasMaxLength(100);
            entity.Property(x => x.Correo).HasMaxLength(150);
            // The cap applies to the stored hash text, so whatever hashing scheme is used must
            // produce at most 512 characters.
            entity.Property(x => x.PasswordHash).HasMaxLength(512);
            entity.HasOne<Institucion>().WithMany().HasForeignKey(x => x.InstitucionId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Rol>(entity =>
        {
            entity.ToTable("Roles");
            entity.Property(x => x.NombreRol).HasMaxLength(100);
            entity.Property(x => x.Descripcion).HasMaxLength(250);
        });

        modelBuilder.Entity<Permiso>(entity =>
        {
            entity.ToTable("Permisos");
            entity.Property(x => x.Codigo).HasMaxLength(100);
            entity.Property(x => x.NombrePermiso).HasMaxLength(150);
            entity.Property(x => x.Modulo).HasMaxLength(100);
            entity.Property(x => x.Descripcion).HasMaxLength(250);
        });

        modelBuilder.Entity<UsuarioRol>(entity =>
        {
            entity.ToTable("UsuarioRoles");
            // Composite key: each user-role pair can be stored only once, so adding the same role
            // to a user twice fails.
            entity.HasKey(x => new { x.UsuarioId, x.RolId });
            // Neither join link sets OnDelete, so EF's default applies. That default cascades when
            // the foreign key is required, and deleting a user or role then removes its join rows.
            entity.HasOne<Usuario>().WithMany(x => x.UsuarioRoles).HasForeignKey(x => x.UsuarioId);
            entity.HasOne(x => x.Rol).WithMany().HasForeignKey(x => x.RolId);
        });

        // Unlike UsuarioRol, no key is declared here. RolPermiso relies on EF's key convention
        // rather than a composite key on RolId and PermisoId.
        modelBuilder.Entity<RolPermiso>(entity =>
        {
            entity.ToTable("RolPermisos");
            entity.HasOne<Rol>().WithMany(x => x.RolPermisos).HasForeignKey(x => x.RolId);
            entity.HasOne(x => x.Permiso).WithMany().HasForeignKey(x => x.PermisoId);
        });

        modelBuilder.Entity<AuditoriaSistema>(entity =>
        {
            entity.ToTable("AuditoriaSistema");
            entity.HasKey(x => x.AuditoriaId);
            entity.Property(x => x.Modulo).HasMaxLength(100);
            entity.Property(x => x.Accion).HasMaxLength(100);
            entity.Property(x => x.TablaAfectada).HasMaxLength(100);
            entity.Property(x => x.RegistroId).HasMaxLength(100);
            // 45 characters fit the longest textual IPv6 form, the one with an embedded IPv4 part;
            // a plain IPv4 address needs at most 15.
            entity.Property(x => x.IpAddress).HasMaxLength(45);
            entity.Property(x => x.Equipo).HasMaxLength(120);
            // Fecha leads, so the index serves audit queries over a date range, optionally
            // narrowed to one user. A filter on the user alone cannot seek on it.
            entity.HasIndex(x => new { x.Fecha, x.UsuarioId }).HasDatabaseName("IX_AuditoriaSistema_Fecha_Usuario");
            entity.HasOne(x => x.Usuario).WithMany().HasForeignKey(x => x.UsuarioId).OnDelete(DeleteBehavior.Restrict);
        });
    }
}
