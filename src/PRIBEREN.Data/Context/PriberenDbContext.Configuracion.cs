using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Entities;

namespace PRIBEREN.Data.Context;

public partial class PriberenDbContext
{
    public DbSet<Configuracion> Configuraciones => Set<Configuracion>();
    public DbSet<ConfiguracionSistema> ConfiguracionSistema => Set<ConfiguracionSistema>();

    partial void ConfigureConfiguracion(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Configuracion>(entity =>
        {
            entity.ToTable("Configuraciones");
            entity.Property(x => x.NombreInstitucion).HasMaxLength(200);
            entity.Property(x => x.Rnc).HasMaxLength(30);
            entity.Property(x => x.Telefono).HasMaxLength(30);
            entity.Property(x => x.Correo).HasMaxLength(256);
            entity.Property(x => x.Direccion).HasMaxLength(300);
            entity.Property(x => x.LogoPath).HasMaxLength(500);
            entity.Property(x => x.ServidorSmtp).HasMaxLength(200);
            entity.Property(x => x.UsuarioSmtp).HasMaxLength(200);
            entity.Property(x => x.PasswordSmtp).HasMaxLength(500);
            entity.Property(x => x.ServidorBd).HasMaxLength(200);
            entity.Property(x => x.BaseDatos).HasMaxLength(128);
            entity.Property(x => x.UsuarioBd).HasMaxLength(128);
            entity.Property(x => x.PasswordBd).HasMaxLength(500);
        });

        modelBuilder.Entity<ConfiguracionSistema>(entity =>
        {
            entity.ToTable("ConfiguracionSistema");
            entity.Property(x => x.Clave).HasMaxLength(150);
            entity.Property(x => x.Descripcion).HasMaxLength(250);
        });
    }
}
