/*
 * Creates the whole SQL Server schema behind PriberenDbContext. Up builds each table with its key,
 * column types, defaults and foreign keys, then adds the indexes; Down drops the same tables
 * again. Up orders the tables by their foreign keys: tables with no outgoing keys come first, and
 * each dependent table comes after the tables it points to, because SQL Server rejects a key whose
 * referenced table does not exist yet. Indexes are created only after every table is in place;
 * most go through CreateIndex, and two unique ones go through raw SQL. Down drops dependents
 * before their principals, and the two methods share nothing but the MigrationBuilder each one
 * receives.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PRIBEREN.Data.Context;

#nullable disable

namespace PRIBEREN.Data.Migrations;

[DbContext(typeof(PriberenDbContext))]
[Migration("20260722221651_InitialPriberenSchema_1262")]
public partial class InitialPriberenSchema_1262 : Migration
{
    /// <summary>
    /// Up creates all tables first and all indexes after. Among the tables the order matters:
    /// moving a dependent table above its principal, such as Pagos above Facturas or Cursos above
    /// Secciones, makes its FOREIGN KEY clause name a table that does not exist yet, and the apply
    /// fails. Tables that no other table references and that reference nothing, such as
    /// Configuraciones or EsquemaVersiones, could move without effect.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // One row per activated equipment. EquipoId has no default and gets a unique index through
        // raw SQL further down, so each row needs its own distinct value and a second row for the
        // same equipment fails with a duplicate key error. MachineKey defaults to an empty string
        // and its index below is not unique, so rows that omit it all share '' without conflict.
        // FechaUltimaValidacion defaults to SYSUTCDATETIME(), which is UTC and not the server's
        // local time. VersionEsquema defaults to 1 here but to 2 in InstalacionesSistema.
        migrationBuilder.CreateTable(
            name: "ActivacionesSistema",
            columns: table => new
            {
                ActivacionId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EquipoId = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                MachineKey = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false, defaultValue: ""),
                TrialInicio = table.Column<DateTime>(type: "datetime2", nullable: false),
                TrialFin = table.Column<DateTime>(type: "datetime2", nullable: false),
                TipoLicencia = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                SerialActivado = table.Column<string>(type: "nvarchar(max)", nullable: true),
                FechaActivacion = table.Column<DateTime>(type: "datetime2", nullable: true),
                FechaExpiracion = table.Column<DateTime>(type: "datetime2", nullable: false),
                Estado = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                FechaUltimaValidacion = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "SYSUTCDATETIME()"),
                FirmaActivacion = table.Column<string>(type: "nvarchar(max)", nullable: false, defaultValue: ""),
                VersionEsquema = table.Column<int>(type: "int", nullable: false, defaultValue: 1)
            },
            constraints: table =>
            {
                // With the identity seed and increment "1, 1", the first inserted row gets
                // ActivacionId 1 and the next gets 2. Values lost to deleted rows or rolled-back
                // inserts are not handed out again unless the identity is reseeded, so gaps in the
                // sequence are normal. The same pattern holds for each "SqlServer:Identity" column
                // in this migration.
                table.PrimaryKey("PK_ActivacionesSistema", x => x.ActivacionId);
            });

        // Authors, which Libros references through a required AutorId with a restricting key. An
        // author who still has books cannot be deleted until those books are removed or pointed at
        // another author. All three text columns are NOT NULL without defaults, so an insert has
        // to send at least an empty string for Nacionalidad and Especialidad.
        migrationBuilder.CreateTable(
            name: "Autores",
            columns: table => new
            {
                AutorId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Nombre = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                Nacionalidad = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: false),
                Especialidad = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Autores", x => x.AutorId);
            });

        // Codigo is a computed column: SQL Server builds it from CONCAT('COMP-', [CompetenciaId])
        // each time it is read, so CompetenciaId 7 yields 'COMP-7' and 12 yields 'COMP-12', with
        // no zero padding. It is not marked as stored, so the value is not persisted, and an
        // INSERT or UPDATE that names Codigo is rejected. The application can only read it.
        migrationBuilder.CreateTable(
            name: "Calificaciones_Competencias",
            columns: table => new
            {
                CompetenciaId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Codigo = table.Column<string>(type: "nvarchar(max)", nullable: false, computedColumnSql: "CONCAT('COMP-', [CompetenciaId])"),
                Nombre = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Tipo = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Area = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Estado = table.Column<string>(type: "nvarchar(max)", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Calificaciones_Competencias", x => x.CompetenciaId);
            });

        // Grading scale rows with a computed Codigo built the same way, so EscalaId 3 reads as
        // 'ESC-3'. Desde and Hasta are decimal(18,2), so a bound such as 89.995 is rounded to two
        // places when saved. No check constraint compares Desde with Hasta, and nothing stops the
        // ranges of two rows from overlapping.
        migrationBuilder.CreateTable(
            name: "Calificaciones_Escalas",
            columns: table => new
            {
                EscalaId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Codigo = table.Column<string>(type: "nvarchar(max)", nullable: false, computedColumnSql: "CONCAT('ESC-', [EscalaId])"),
                Literal = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Desde = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Hasta = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Resultado = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Estado = table.Column<string>(type: "nvarchar(max)", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Calificaciones_Escalas", x => x.EscalaId);
            });

        // Book categories, referenced by Libros through a required CategoriaLibroId with a
        // restricting key. Setting Activo to false leaves the books that point here untouched. A
        // hard delete fails for as long as any book uses the category. Descripcion is the only
        // nullable column.
        migrationBuilder.CreateTable(
            name: "CategoriasLibros",
            columns: table => new
            {
                CategoriaLibroId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Nombre = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                Descripcion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                Activo = table.Column<bool>(type: "bit", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_CategoriasLibros", x => x.CategoriaLibroId);
            });

        // Drivers. Rutas.ChoferId is nullable and restricting, so a route can exist with no
        // driver. A driver assigned to any route cannot be deleted until that route's ChoferId is
        // cleared or the route itself is deleted.
        migrationBuilder.CreateTable(
            name: "Choferes",
            columns: table => new
            {
                ChoferId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                NombreCompleto = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                Licencia = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: true),
                Telefono = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                Activo = table.Column<bool>(type: "bit", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Choferes", x => x.ChoferId);
            });

        // Payment concepts that invoice lines may point to through the nullable
        // FacturaDetalles.ConceptoPagoId. MontoDefault is NOT NULL with no default, so a concept
        // without a price must still carry a value such as 0.00. Deleting a concept that any
        // invoice line references is blocked by the restricting key on FacturaDetalles.
        migrationBuilder.CreateTable(
            name: "ConceptosPago",
            columns: table => new
            {
                ConceptoPagoId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Nombre = table.Column<string>(type: "nvarchar(160)", maxLength: 160, nullable: false),
                Descripcion = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                MontoDefault = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Activo = table.Column<bool>(type: "bit", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ConceptosPago", x => x.ConceptoPagoId);
            });

        // Institution-wide settings in one wide row: contact data, school-year dates, SMTP and
        // database connection fields, and three display or behaviour flags. Every column is NOT
        // NULL with no default, so an insert must supply each string, even as empty text, and both
        // school-year dates. No foreign key, unique index or check limits how many rows exist, so
        // code that reads a single configuration has to pick the row itself.
        migrationBuilder.CreateTable(
            name: "Configuraciones",
            columns: table => new
            {
                ConfiguracionId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                NombreInstitucion = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                Rnc = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                Telefono = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                Correo = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                Direccion = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: false),
                LogoPath = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                FechaInicioEscolar = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaFinEscolar = table.Column<DateTime>(type: "datetime2", nullable: false),
                ServidorSmtp = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                PuertoSmtp = table.Column<int>(type: "int", nullable: false),
                UsuarioSmtp = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                PasswordSmtp = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                ServidorBd = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                BaseDatos = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                UsuarioBd = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                PasswordBd = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                TemaOscuro = table.Column<bool>(type: "bit", nullable: false),
                BackupAutomatico = table.Column<bool>(type: "bit", nullable: false),
                Notificaciones = table.Column<bool>(type: "bit", nullable: false),
                FechaActualizacion = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Configuraciones", x => x.ConfiguracionId);
            });

        // Key/value settings scoped by InstitucionId. That column is a plain int with no foreign
        // key to Instituciones, so the database accepts ids that match no institution. There is no
        // unique index on (InstitucionId, Clave), so the same key can appear twice for one
        // institution. Valor is nullable nvarchar(max), so a key can be stored with no value at
        // all.
        migrationBuilder.CreateTable(
            name: "ConfiguracionSistema",
            columns: table => new
            {
                ConfiguracionSistemaId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                InstitucionId = table.Column<int>(type: "int", nullable: false),
                Clave = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                Valor = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Descripcion = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ConfiguracionSistema", x => x.ConfiguracionSistemaId);
            });

        // Departments, referenced by both Cargos and Empleados through nullable DepartamentoId
        // columns with restricting keys. A department that either table still uses cannot be
        // deleted. A position or an employee, on the other hand, may have no department.
        migrationBuilder.CreateTable(
            name: "Departamentos",
            columns: table => new
            {
                DepartamentoId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Nombre = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                Descripcion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Activo = table.Column<bool>(type: "bit", nullable: false),
                FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Departamentos", x => x.DepartamentoId);
            });

        // Teachers, referenced by CursoMaterias.DocenteId through a nullable restricting key, so a
        // teacher assigned to any course subject cannot be deleted. The code and contact columns
        // are nvarchar(max) and carry no unique index, so the database lets two teachers share a
        // code or a Cedula. The only index, added below, leads with FechaCreacion.
        migrationBuilder.CreateTable(
            name: "Docentes",
            columns: table => new
            {
                DocenteId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                CodigoDocente = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Codigo = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Nombres = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                Apellidos = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                Cedula = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Telefono = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Correo = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Direccion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                TituloAcademico = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Especialidad = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Estado = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Activo = table.Column<bool>(type: "bit", nullable: false),
                FechaIngreso = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Docentes", x => x.DocenteId);
            });

        // Nursing-room supply stock. Cantidad and StockMinimo are plain ints with no check, so
        // negative values can be stored. RowVersion is rewritten by SQL Server on each insert and
        // update and is marked as a row version, so EF Core treats it as a concurrency token: an
        // update built from a row loaded before someone else's save matches no row, and EF raises
        // DbUpdateConcurrencyException instead of overwriting. UsuarioId has no foreign key.
        migrationBuilder.CreateTable(
            name: "EnfermeriaInventario",
            columns: table => new
            {
                EnfermeriaInventarioId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Codigo = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                Articulo = table.Column<string>(type: "nvarchar(180)", maxLength: 180, nullable: false),
                Cantidad = table.Column<int>(type: "int", nullable: false),
                StockMinimo = table.Column<int>(type: "int", nullable: false),
                Estado = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                Activo = table.Column<bool>(type: "bit", nullable: false),
                UsuarioId = table.Column<int>(type: "int", nullable: true),
                FechaRegistroUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaActualizacionUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_EnfermeriaInventario", x => x.EnfermeriaInventarioId);
            });

        // Same stock layout as EnfermeriaInventario plus a required FechaVencimiento, and the same
        // rowversion check. If two sessions load a row whose RowVersion is X, the first save
        // matches X and bumps the value. The second save then affects zero rows and fails, so its
        // change is not silently applied on top.
        migrationBuilder.CreateTable(
            name: "EnfermeriaMedicamentos",
            columns: table => new
            {
                EnfermeriaMedicamentoId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Codigo = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                Nombre = table.Column<string>(type: "nvarchar(180)", maxLength: 180, nullable: false),
                Cantidad = table.Column<int>(type: "int", nullable: false),
                StockMinimo = table.Column<int>(type: "int", nullable: false),
                FechaVencimiento = table.Column<DateTime>(type: "datetime2", nullable: false),
                Estado = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                Activo = table.Column<bool>(type: "bit", nullable: false),
                UsuarioId = table.Column<int>(type: "int", nullable: true),
                FechaRegistroUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaActualizacionUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_EnfermeriaMedicamentos", x => x.EnfermeriaMedicamentoId);
            });

        // One row per recorded schema version. Version gets a unique index through raw SQL below,
        // so writing the same version text twice fails with a duplicate key error.
        // FechaAplicacionUtc defaults to SYSUTCDATETIME(), so an insert that omits it gets the
        // server's current UTC time. Huella is required and capped at 128 characters.
        migrationBuilder.CreateTable(
            name: "EsquemaVersiones",
            columns: table => new
            {
                EsquemaVersionId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Version = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                FechaAplicacionUtc = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "SYSUTCDATETIME()"),
                Huella = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_EsquemaVersiones", x => x.EsquemaVersionId);
            });

        // Students, referenced by thirteen foreign keys in this migration. Ten of those keys
        // restrict deletes, among them Facturas, Inscripciones and ConsultasMedicas; three
        // cascade: EstudianteTutores, AsistenciaEstudiantes and Calificaciones. Deleting a student
        // therefore fails while any restricting child row exists; once none exist, the cascading
        // rows go with the student. CodigoEstudiante and Matricula are nvarchar(max) with no
        // unique index.
        migrationBuilder.CreateTable(
            name: "Estudiantes",
            columns: table => new
            {
                EstudianteId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                CodigoEstudiante = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Matricula = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Nombres = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                Apellidos = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                Sexo = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Telefono = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Correo = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Direccion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                CursoActual = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Estado = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Activo = table.Column<bool>(type: "bit", nullable: false),
                FechaIngreso = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                // The student's identity key is what every one of those thirteen foreign keys
                // stores. Reseeding or copying rows with different ids would break those links.
                table.PrimaryKey("PK_Estudiantes", x => x.EstudianteId);
            });

        // Installation state. InstalacionId has no identity annotation, so every insert must
        // supply the key. Each other NOT NULL column has a default: VersionEsquema 2,
        // ConfiguracionCompletada false, empty text for TrialEquipoId, TrialFirma and
        // RecoveryCodeHash, 0 for RecoveryIntentosFallidos, and SYSUTCDATETIME() for the three UTC
        // timestamps. An insert of just InstalacionId therefore succeeds, with TrialInicioUtc
        // equal to TrialFinUtc, a zero-length trial window. InstitucionId and
        // AdministradorUsuarioId carry no foreign keys.
        migrationBuilder.CreateTable(
            name: "InstalacionesSistema",
            columns: table => new
            {
                InstalacionId = table.Column<int>(type: "int", nullable: false),
                VersionEsquema = table.Column<int>(type: "int", nullable: false, defaultValue: 2),
                ConfiguracionCompletada = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                InstitucionId = table.Column<int>(type: "int", nullable: true),
                AdministradorUsuarioId = table.Column<int>(type: "int", nullable: true),
                TrialEquipoId = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false, defaultValue: ""),
                TrialInicioUtc = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "SYSUTCDATETIME()"),
                TrialFinUtc = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "SYSUTCDATETIME()"),
                TrialFirma = table.Column<string>(type: "nvarchar(max)", nullable: false, defaultValue: ""),
                RecoveryCodeHash = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false, defaultValue: ""),
                UltimaValidacionUtc = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "SYSUTCDATETIME()"),
                FechaConfiguracionUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                RecoveryIntentosFallidos = table.Column<int>(type: "int", nullable: false, defaultValue: 0),
                RecoveryBloqueadoHastaUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                RecoveryUltimoIntentoUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
            },
            constraints: table =>
            {
                // Because there is no identity, the inserted value is the stored value, and a
                // second insert with the same InstalacionId fails on this key rather than getting
                // a new number.
                table.PrimaryKey("PK_InstalacionesSistema", x => x.InstalacionId);
            });

        // Institutions. Usuarios.InstitucionId is a nullable restricting reference, so an
        // institution that has users cannot be deleted, while a user may have no institution. RNC
        // and the contact columns are nullable nvarchar(max). ConfiguracionSistema.InstitucionId
        // does not reference this table.
        migrationBuilder.CreateTable(
            name: "Instituciones",
            columns: table => new
            {
                InstitucionId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Nombre = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                RNC = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Telefono = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Correo = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Direccion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Activo = table.Column<bool>(type: "bit", nullable: false),
                FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Instituciones", x => x.InstitucionId);
            });

        // License records. SerialHash gets a filtered unique index below: any number of rows may
        // leave it NULL, but two rows with the same non-null hash are rejected. Serial and
        // FirmaDigital are nvarchar(max) and not indexed. FechaCreacion defaults to
        // SYSUTCDATETIME(). FechaExpiracion is required, while FechaActivacion and EquipoId may be
        // NULL.
        migrationBuilder.CreateTable(
            name: "LicenciasSistema",
            columns: table => new
            {
                LicenciaId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                TipoLicencia = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                Serial = table.Column<string>(type: "nvarchar(max)", nullable: false),
                FirmaDigital = table.Column<string>(type: "nvarchar(max)", nullable: true),
                SerialHash = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                LicenseKeyId = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                PayloadLicenseId = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                FechaActivacion = table.Column<DateTime>(type: "datetime2", nullable: true),
                FechaExpiracion = table.Column<DateTime>(type: "datetime2", nullable: false),
                Estado = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "SYSUTCDATETIME()"),
                EquipoId = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                UsuarioActivacion = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: true),
                UsuarioCreacion = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: true),
                Observacion = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_LicenciasSistema", x => x.LicenciaId);
            });

        // Subjects, linked to courses through CursoMaterias with a restricting key, so a subject
        // used in any course cannot be deleted. Codigo is nvarchar(max) and not unique, and
        // Descripcion is the only nullable column.
        migrationBuilder.CreateTable(
            name: "Materias",
            columns: table => new
            {
                MateriaId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Codigo = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Nombre = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Descripcion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Activo = table.Column<bool>(type: "bit", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Materias", x => x.MateriaId);
            });

        // Top of the chain NivelesAcademicos, Grados, Secciones, Cursos, in which each link is a
        // required, restricting foreign key. A level can be deleted only after its grades, and a
        // grade only after its sections, its courses and the enrollments that name it. Orden is a
        // plain int with no uniqueness, so two levels may share an order value.
        migrationBuilder.CreateTable(
            name: "NivelesAcademicos",
            columns: table => new
            {
                NivelAcademicoId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Nombre = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Descripcion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                Orden = table.Column<int>(type: "int", nullable: false),
                Activo = table.Column<bool>(type: "bit", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_NivelesAcademicos", x => x.NivelAcademicoId);
            });

        // School periods, referenced by Cursos, Inscripciones and SolicitudesInscripcion, each
        // with a restricting key, so a period in use cannot be deleted. Activo and Cerrado are
        // independent bits, and no check relates FechaInicio to FechaFin; both rules are left to
        // whatever writes the rows.
        migrationBuilder.CreateTable(
            name: "PeriodosEscolares",
            columns: table => new
            {
                PeriodoEscolarId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Nombre = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Tipo = table.Column<string>(type: "nvarchar(max)", nullable: false),
                FechaInicio = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaFin = table.Column<DateTime>(type: "datetime2", nullable: false),
                Activo = table.Column<bool>(type: "bit", nullable: false),
                Cerrado = table.Column<bool>(type: "bit", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PeriodosEscolares", x => x.PeriodoEscolarId);
            });

        // Permission catalog. RolPermisos cascades from here, so deleting a permission also
        // removes every role's assignment of it. Codigo is capped at 100 characters, but this
        // migration gives it no unique index.
        migrationBuilder.CreateTable(
            name: "Permisos",
            columns: table => new
            {
                PermisoId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Codigo = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                NombrePermiso = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                Modulo = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                Descripcion = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                Activo = table.Column<bool>(type: "bit", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Permisos", x => x.PermisoId);
            });

        // Roles. Deleting a role cascades to both RolPermisos and UsuarioRoles, so a single DELETE
        // removes the role's permissions and every user's membership in it. This table has no
        // outgoing foreign key of its own.
        migrationBuilder.CreateTable(
            name: "Roles",
            columns: table => new
            {
                RolId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                NombreRol = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                Descripcion = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                Activo = table.Column<bool>(type: "bit", nullable: false),
                FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Roles", x => x.RolId);
            });

        // Evaluation types with a weight in Porcentaje, stored as decimal(18,2), so 25 is kept as
        // 25.00. No constraint makes the weights of active types add up to any total. Evaluaciones
        // references this table with a restricting key.
        migrationBuilder.CreateTable(
            name: "TiposEvaluacion",
            columns: table => new
            {
                TipoEvaluacionId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Nombre = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Porcentaje = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Activo = table.Column<bool>(type: "bit", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TiposEvaluacion", x => x.TipoEvaluacionId);
            });

        // Guardians. They are linked to students only through EstudianteTutores, whose key to this
        // table cascades, so deleting a tutor removes that tutor's links but leaves the students
        // in place. Nombres and Apellidos are required nvarchar(max).
        migrationBuilder.CreateTable(
            name: "Tutores",
            columns: table => new
            {
                TutorId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Nombres = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Apellidos = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Cedula = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Telefono = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Correo = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Direccion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                TipoTutor = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Activo = table.Column<bool>(type: "bit", nullable: false),
                FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Tutores", x => x.TutorId);
            });

        // Vehicles. Rutas references this table through a nullable key and
        // TransporteMantenimientos through a required one, and both keys restrict. A vehicle with
        // maintenance records or an assigned route cannot be deleted. Placa is required but not
        // unique here.
        migrationBuilder.CreateTable(
            name: "Vehiculos",
            columns: table => new
            {
                VehiculoId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Placa = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                Marca = table.Column<string>(type: "nvarchar(120)", maxLength: 120, nullable: true),
                Modelo = table.Column<string>(type: "nvarchar(120)", maxLength: 120, nullable: true),
                Capacidad = table.Column<int>(type: "int", nullable: false),
                Estado = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                Activo = table.Column<bool>(type: "bit", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Vehiculos", x => x.VehiculoId);
            });

        // Indicators, each belonging to one competency through the required CompetenciaId. Codigo
        // is computed from the indicator's own id, not the competency's, so IndicadorId 15 reads
        // as 'IND-15' whatever competency it belongs to.
        migrationBuilder.CreateTable(
            name: "Calificaciones_Indicadores",
            columns: table => new
            {
                IndicadorId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Codigo = table.Column<string>(type: "nvarchar(max)", nullable: false, computedColumnSql: "CONCAT('IND-', [IndicadorId])"),
                CompetenciaId = table.Column<int>(type: "int", nullable: false),
                Descripcion = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Nivel = table.Column<string>(type: "nvarchar(max)", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Calificaciones_Indicadores", x => x.IndicadorId);
                // On SQL Server, ReferentialAction.Restrict is written as ON DELETE NO ACTION, so
                // deleting a competency that still has indicators fails. The indicators have to go
                // first, which is also why Down drops this table before
                // Calificaciones_Competencias.
                table.ForeignKey(
                    name: "FK_Calificaciones_Indicadores_Calificaciones_Competencias_CompetenciaId",
                    column: x => x.CompetenciaId,
                    principalTable: "Calificaciones_Competencias",
                    principalColumn: "CompetenciaId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Books, each required to have one author and one category. CantidadTotal and
        // CantidadDisponible are independent ints with no check, so the schema does not keep the
        // available count between 0 and the total. ISBN is nullable and not unique.
        // PrestamosLibros references books with a restricting key.
        migrationBuilder.CreateTable(
            name: "Libros",
            columns: table => new
            {
                LibroId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Titulo = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: false),
                ISBN = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true),
                AutorId = table.Column<int>(type: "int", nullable: false),
                CategoriaLibroId = table.Column<int>(type: "int", nullable: false),
                CantidadTotal = table.Column<int>(type: "int", nullable: false),
                CantidadDisponible = table.Column<int>(type: "int", nullable: false),
                Estado = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Libros", x => x.LibroId);
                // Required and restricting: a book cannot be saved without an existing author, and
                // that author cannot be deleted while the book points to it.
                table.ForeignKey(
                    name: "FK_Libros_Autores_AutorId",
                    column: x => x.AutorId,
                    principalTable: "Autores",
                    principalColumn: "AutorId",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_Libros_CategoriasLibros_CategoriaLibroId",
                    column: x => x.CategoriaLibroId,
                    principalTable: "CategoriasLibros",
                    principalColumn: "CategoriaLibroId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Job positions, each with an optional department. SalarioBase is required here, and
        // Empleados has its own SalarioBase column; no constraint ties the two values together.
        migrationBuilder.CreateTable(
            name: "Cargos",
            columns: table => new
            {
                CargoId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Nombre = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                Descripcion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                SalarioBase = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Activo = table.Column<bool>(type: "bit", nullable: false),
                DepartamentoId = table.Column<int>(type: "int", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Cargos", x => x.CargoId);
                // DepartamentoId is nullable, so a NULL value passes this check; only a non-null
                // value has to match an existing Departamentos row.
                table.ForeignKey(
                    name: "FK_Cargos_Departamentos_DepartamentoId",
                    column: x => x.DepartamentoId,
                    principalTable: "Departamentos",
                    principalColumn: "DepartamentoId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Allergies per student. The required EstudianteId has a restricting key, so a student
        // with allergy rows cannot be deleted. Activa lets a row be switched off without deleting
        // it. UsuarioId carries no foreign key.
        migrationBuilder.CreateTable(
            name: "EnfermeriaAlergias",
            columns: table => new
            {
                EnfermeriaAlergiaId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EstudianteId = table.Column<int>(type: "int", nullable: false),
                Nombre = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: false),
                Nivel = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                Activa = table.Column<bool>(type: "bit", nullable: false),
                UsuarioId = table.Column<int>(type: "int", nullable: true),
                FechaRegistroUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaActualizacionUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_EnfermeriaAlergias", x => x.EnfermeriaAlergiaId);
                table.ForeignKey(
                    name: "FK_EnfermeriaAlergias_Estudiantes_EstudianteId",
                    column: x => x.EstudianteId,
                    principalTable: "Estudiantes",
                    principalColumn: "EstudianteId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Medical records for students. The EstudianteId index below is not unique, so the schema
        // allows several records for one student. TipoSangre is limited to 10 characters.
        migrationBuilder.CreateTable(
            name: "ExpedientesMedicos",
            columns: table => new
            {
                ExpedienteMedicoId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EstudianteId = table.Column<int>(type: "int", nullable: false),
                TipoSangre = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                Alergias = table.Column<string>(type: "nvarchar(max)", nullable: true),
                CondicionesMedicas = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Medicamentos = table.Column<string>(type: "nvarchar(max)", nullable: true),
                ContactoEmergencia = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                TelefonoEmergencia = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ExpedientesMedicos", x => x.ExpedienteMedicoId);
                table.ForeignKey(
                    name: "FK_ExpedientesMedicos_Estudiantes_EstudianteId",
                    column: x => x.EstudianteId,
                    principalTable: "Estudiantes",
                    principalColumn: "EstudianteId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Login accounts. UsuarioLogin is capped at 100 characters and has no unique index in this
        // migration. PasswordHash allows up to 512 characters. Bloqueado, IntentosFallidos and
        // BloqueadoHasta are independent columns, so the lockout state is whatever was last
        // written. Most tables that reference users restrict deletes, so a user who created
        // invoices, payments or audit rows cannot be deleted; Notificaciones and UsuarioRoles rows
        // cascade instead.
        migrationBuilder.CreateTable(
            name: "Usuarios",
            columns: table => new
            {
                UsuarioId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                InstitucionId = table.Column<int>(type: "int", nullable: true),
                NombreCompleto = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                UsuarioLogin = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                Correo = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: true),
                PasswordHash = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: false),
                Activo = table.Column<bool>(type: "bit", nullable: false),
                Bloqueado = table.Column<bool>(type: "bit", nullable: false),
                IntentosFallidos = table.Column<int>(type: "int", nullable: false),
                BloqueadoHasta = table.Column<DateTime>(type: "datetime2", nullable: true),
                RequiereCambioPassword = table.Column<bool>(type: "bit", nullable: false),
                EsCuentaMaestra = table.Column<bool>(type: "bit", nullable: false),
                UltimoAcceso = table.Column<DateTime>(type: "datetime2", nullable: true),
                FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Usuarios", x => x.UsuarioId);
                // InstitucionId is nullable and restricting: users without an institution are
                // allowed, and an institution cannot be removed while any user points to it.
                table.ForeignKey(
                    name: "FK_Usuarios_Instituciones_InstitucionId",
                    column: x => x.InstitucionId,
                    principalTable: "Instituciones",
                    principalColumn: "InstitucionId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Grades within a level. Orden is an int the schema does not make unique, so two grades of
        // the same level can share an order value and their sort order then depends on the query.
        migrationBuilder.CreateTable(
            name: "Grados",
            columns: table => new
            {
                GradoId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                NivelAcademicoId = table.Column<int>(type: "int", nullable: false),
                Nombre = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Orden = table.Column<int>(type: "int", nullable: false),
                Activo = table.Column<bool>(type: "bit", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Grados", x => x.GradoId);
                // Required and restricting: sections, courses and enrollments all hang off grades,
                // so a level cannot be deleted while it has grades.
                table.ForeignKey(
                    name: "FK_Grados_NivelesAcademicos_NivelAcademicoId",
                    column: x => x.NivelAcademicoId,
                    principalTable: "NivelesAcademicos",
                    principalColumn: "NivelAcademicoId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Enrollment requests that link a student to a period. The composite index on
        // (EstudianteId, PeriodoEscolarId, TipoSolicitud) is not unique, so repeated requests of
        // the same type by one student for one period are stored side by side. FechaActualizacion
        // stays NULL until it is written.
        migrationBuilder.CreateTable(
            name: "SolicitudesInscripcion",
            columns: table => new
            {
                SolicitudInscripcionId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EstudianteId = table.Column<int>(type: "int", nullable: false),
                PeriodoEscolarId = table.Column<int>(type: "int", nullable: false),
                FechaSolicitud = table.Column<DateTime>(type: "datetime2", nullable: false),
                TipoSolicitud = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                Estado = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                Observacion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaActualizacion = table.Column<DateTime>(type: "datetime2", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SolicitudesInscripcion", x => x.SolicitudInscripcionId);
                // Restricting: a student with requests cannot be deleted, although
                // EstudianteTutores, AsistenciaEstudiantes and Calificaciones rows would cascade.
                table.ForeignKey(
                    name: "FK_SolicitudesInscripcion_Estudiantes_EstudianteId",
                    column: x => x.EstudianteId,
                    principalTable: "Estudiantes",
                    principalColumn: "EstudianteId",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_SolicitudesInscripcion_PeriodosEscolares_PeriodoEscolarId",
                    column: x => x.PeriodoEscolarId,
                    principalTable: "PeriodosEscolares",
                    principalColumn: "PeriodoEscolarId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Role-permission link with its own identity key. Because the key is a surrogate, the pair
        // (RolId, PermisoId) carries no uniqueness constraint here, unlike UsuarioRoles, whose key
        // is the pair itself.
        migrationBuilder.CreateTable(
            name: "RolPermisos",
            columns: table => new
            {
                RolPermisoId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                RolId = table.Column<int>(type: "int", nullable: false),
                PermisoId = table.Column<int>(type: "int", nullable: false),
                FechaAsignacion = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RolPermisos", x => x.RolPermisoId);
                // Cascade: deleting a permission deletes its link rows. This and the key to Roles
                // below come from two different parent tables, so SQL Server accepts both
                // cascades.
                table.ForeignKey(
                    name: "FK_RolPermisos_Permisos_PermisoId",
                    column: x => x.PermisoId,
                    principalTable: "Permisos",
                    principalColumn: "PermisoId",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_RolPermisos_Roles_RolId",
                    column: x => x.RolId,
                    principalTable: "Roles",
                    principalColumn: "RolId",
                    onDelete: ReferentialAction.Cascade);
            });

        // Student-guardian link. Both foreign keys cascade, so deleting either the student or the
        // tutor removes the link. EsPrincipal and PuedeRetirar are plain bits, so nothing limits a
        // student to one principal tutor.
        migrationBuilder.CreateTable(
            name: "EstudianteTutores",
            columns: table => new
            {
                EstudianteTutorId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EstudianteId = table.Column<int>(type: "int", nullable: false),
                TutorId = table.Column<int>(type: "int", nullable: false),
                EsPrincipal = table.Column<bool>(type: "bit", nullable: false),
                PuedeRetirar = table.Column<bool>(type: "bit", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_EstudianteTutores", x => x.EstudianteTutorId);
                table.ForeignKey(
                    name: "FK_EstudianteTutores_Estudiantes_EstudianteId",
                    column: x => x.EstudianteId,
                    principalTable: "Estudiantes",
                    principalColumn: "EstudianteId",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_EstudianteTutores_Tutores_TutorId",
                    column: x => x.TutorId,
                    principalTable: "Tutores",
                    principalColumn: "TutorId",
                    onDelete: ReferentialAction.Cascade);
            });

        // Bus routes. ChoferId and VehiculoId are optional. HoraSalida and HoraRegreso are SQL
        // time values mapped to TimeSpan, so a departure of 07:15 is stored as 07:15:00 with no
        // date. RutaEstudiantes cascades from this table, while TransporteIncidencias restricts.
        migrationBuilder.CreateTable(
            name: "Rutas",
            columns: table => new
            {
                RutaId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                NombreRuta = table.Column<string>(type: "nvarchar(180)", maxLength: 180, nullable: false),
                ChoferId = table.Column<int>(type: "int", nullable: true),
                VehiculoId = table.Column<int>(type: "int", nullable: true),
                HoraSalida = table.Column<TimeSpan>(type: "time", nullable: true),
                HoraRegreso = table.Column<TimeSpan>(type: "time", nullable: true),
                Activo = table.Column<bool>(type: "bit", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Rutas", x => x.RutaId);
                // Nullable and restricting: a route may have no driver, but a driver cannot be
                // deleted while a route still names them.
                table.ForeignKey(
                    name: "FK_Rutas_Choferes_ChoferId",
                    column: x => x.ChoferId,
                    principalTable: "Choferes",
                    principalColumn: "ChoferId",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_Rutas_Vehiculos_VehiculoId",
                    column: x => x.VehiculoId,
                    principalTable: "Vehiculos",
                    principalColumn: "VehiculoId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Maintenance records per vehicle, with a required VehiculoId. Codigo is limited to 20
        // characters and not unique here, and UsuarioId has no foreign key.
        migrationBuilder.CreateTable(
            name: "TransporteMantenimientos",
            columns: table => new
            {
                TransporteMantenimientoId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Codigo = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                VehiculoId = table.Column<int>(type: "int", nullable: false),
                Descripcion = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false),
                Fecha = table.Column<DateTime>(type: "datetime2", nullable: false),
                Estado = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                UsuarioId = table.Column<int>(type: "int", nullable: true),
                FechaRegistroUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaActualizacionUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TransporteMantenimientos", x => x.TransporteMantenimientoId);
                table.ForeignKey(
                    name: "FK_TransporteMantenimientos_Vehiculos_VehiculoId",
                    column: x => x.VehiculoId,
                    principalTable: "Vehiculos",
                    principalColumn: "VehiculoId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Employees, each with an optional position and an optional department held in two
        // separate keys; nothing checks that the position's own DepartamentoId matches the
        // employee's. CodigoEmpleado is capped at 20 characters. Contratos, NominaDetalles,
        // PrestamosLibros, BibliotecaMultas and each RRHH_ table restrict deletes against this
        // table.
        migrationBuilder.CreateTable(
            name: "Empleados",
            columns: table => new
            {
                EmpleadoId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                CodigoEmpleado = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                Nombres = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                Apellidos = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                Cedula = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Telefono = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Correo = table.Column<string>(type: "nvarchar(max)", nullable: true),
                FechaIngreso = table.Column<DateTime>(type: "datetime2", nullable: true),
                SalarioBase = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Activo = table.Column<bool>(type: "bit", nullable: false),
                Estado = table.Column<string>(type: "nvarchar(max)", nullable: false),
                FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false),
                DepartamentoId = table.Column<int>(type: "int", nullable: true),
                CargoId = table.Column<int>(type: "int", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Empleados", x => x.EmpleadoId);
                // Nullable and restricting: a position that any employee holds cannot be deleted,
                // and Down accordingly drops Empleados before Cargos.
                table.ForeignKey(
                    name: "FK_Empleados_Cargos_CargoId",
                    column: x => x.CargoId,
                    principalTable: "Cargos",
                    principalColumn: "CargoId",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_Empleados_Departamentos_DepartamentoId",
                    column: x => x.DepartamentoId,
                    principalTable: "Departamentos",
                    principalColumn: "DepartamentoId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Audit trail on a bigint identity, so the key can pass int's limit of 2,147,483,647 rows.
        // UsuarioId is nullable, so entries can be written with no user. ValorAnterior and
        // ValorNuevo are nvarchar(max). IpAddress is capped at 45 characters, the length of the
        // longest textual IPv6 form.
        migrationBuilder.CreateTable(
            name: "AuditoriaSistema",
            columns: table => new
            {
                AuditoriaId = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                UsuarioId = table.Column<int>(type: "int", nullable: true),
                Modulo = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                Accion = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                TablaAfectada = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                RegistroId = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                ValorAnterior = table.Column<string>(type: "nvarchar(max)", nullable: true),
                ValorNuevo = table.Column<string>(type: "nvarchar(max)", nullable: true),
                IpAddress = table.Column<string>(type: "nvarchar(45)", maxLength: 45, nullable: true),
                Equipo = table.Column<string>(type: "nvarchar(120)", maxLength: 120, nullable: true),
                Fecha = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_AuditoriaSistema", x => x.AuditoriaId);
                // Restricting: a user with audit rows cannot be deleted. A NULL UsuarioId is
                // accepted, since SQL Server checks a foreign key only for non-null values.
                table.ForeignKey(
                    name: "FK_AuditoriaSistema_Usuarios_UsuarioId",
                    column: x => x.UsuarioId,
                    principalTable: "Usuarios",
                    principalColumn: "UsuarioId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Cash movements, also keyed by bigint. OrigenId is a bigint with no foreign key, so the
        // database does not check it, or OrigenTipo, against any table. A cancellation sets
        // FechaAnulacionUtc and MotivoAnulacion on the row and leaves the row in place.
        migrationBuilder.CreateTable(
            name: "CajaMovimientos",
            columns: table => new
            {
                CajaMovimientoId = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                CodigoMovimiento = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                Tipo = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                OrigenTipo = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                OrigenId = table.Column<long>(type: "bigint", nullable: true),
                Concepto = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: false),
                Fecha = table.Column<DateTime>(type: "datetime2", nullable: false),
                Monto = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Estado = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                Observacion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                UsuarioId = table.Column<int>(type: "int", nullable: true),
                FechaRegistro = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaAnulacionUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                MotivoAnulacion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_CajaMovimientos", x => x.CajaMovimientoId);
                table.ForeignKey(
                    name: "FK_CajaMovimientos_Usuarios_UsuarioId",
                    column: x => x.UsuarioId,
                    principalTable: "Usuarios",
                    principalColumn: "UsuarioId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Medical visits. Anulada and MotivoAnulacion let a visit be voided in place.
        // EnfermeriaEmergencias can point here through a nullable restricting key, so a visit
        // linked to an emergency cannot be deleted.
        migrationBuilder.CreateTable(
            name: "ConsultasMedicas",
            columns: table => new
            {
                ConsultaMedicaId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EstudianteId = table.Column<int>(type: "int", nullable: false),
                FechaConsulta = table.Column<DateTime>(type: "datetime2", nullable: false),
                Motivo = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                Diagnostico = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                Estado = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                EsEmergencia = table.Column<bool>(type: "bit", nullable: false),
                Anulada = table.Column<bool>(type: "bit", nullable: false),
                MotivoAnulacion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                UsuarioId = table.Column<int>(type: "int", nullable: true),
                FechaRegistroUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaActualizacionUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ConsultasMedicas", x => x.ConsultaMedicaId);
                table.ForeignKey(
                    name: "FK_ConsultasMedicas_Estudiantes_EstudianteId",
                    column: x => x.EstudianteId,
                    principalTable: "Estudiantes",
                    principalColumn: "EstudianteId",
                    onDelete: ReferentialAction.Restrict);
                // UsuarioId is nullable and restricting, so visits can have no user, but a user
                // who recorded visits cannot be deleted.
                table.ForeignKey(
                    name: "FK_ConsultasMedicas_Usuarios_UsuarioId",
                    column: x => x.UsuarioId,
                    principalTable: "Usuarios",
                    principalColumn: "UsuarioId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Payables. Monto and MontoPagado are separate decimal(18,2) columns, so a balance such as
        // 1,500.00 − 600.00 = 900.00 exists only when computed at read time, and nothing limits
        // MontoPagado to Monto. Codigo is capped at 30 characters and not unique here.
        migrationBuilder.CreateTable(
            name: "CuentasPorPagar",
            columns: table => new
            {
                CuentaPorPagarId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Codigo = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                Proveedor = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                Concepto = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: false),
                FechaVencimiento = table.Column<DateTime>(type: "datetime2", nullable: false),
                Monto = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                MontoPagado = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Estado = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                UsuarioId = table.Column<int>(type: "int", nullable: true),
                FechaRegistro = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaAnulacionUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                MotivoAnulacion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_CuentasPorPagar", x => x.CuentaPorPagarId);
                table.ForeignKey(
                    name: "FK_CuentasPorPagar_Usuarios_UsuarioId",
                    column: x => x.UsuarioId,
                    principalTable: "Usuarios",
                    principalColumn: "UsuarioId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Expenses, laid out like Ingresos with a code, concept, category, amount and cancellation
        // fields. CodigoEgreso has no unique index. UsuarioId is a nullable restricting reference.
        migrationBuilder.CreateTable(
            name: "Egresos",
            columns: table => new
            {
                EgresoId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                CodigoEgreso = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                Concepto = table.Column<string>(type: "nvarchar(220)", maxLength: 220, nullable: false),
                Categoria = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: false),
                Fecha = table.Column<DateTime>(type: "datetime2", nullable: false),
                Monto = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Estado = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                UsuarioId = table.Column<int>(type: "int", nullable: true),
                FechaRegistro = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaAnulacionUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                MotivoAnulacion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Egresos", x => x.EgresoId);
                table.ForeignKey(
                    name: "FK_Egresos_Usuarios_UsuarioId",
                    column: x => x.UsuarioId,
                    principalTable: "Usuarios",
                    principalColumn: "UsuarioId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Invoices with Subtotal, Descuento, Mora and Total stored as separate decimal(18,2)
        // columns. The schema does not derive Total from the others, so a result such as 1,000.00
        // − 100.00 + 50.00 = 950.00 is whatever the writer saves. NumeroFactura is capped at 30
        // characters and not unique here.
        migrationBuilder.CreateTable(
            name: "Facturas",
            columns: table => new
            {
                FacturaId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                NumeroFactura = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                EstudianteId = table.Column<int>(type: "int", nullable: false),
                FechaFactura = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaVencimiento = table.Column<DateTime>(type: "datetime2", nullable: false),
                Subtotal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Descuento = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Mora = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Total = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Estado = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                UsuarioId = table.Column<int>(type: "int", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Facturas", x => x.FacturaId);
                // Restricting: a student with invoices cannot be deleted, and this key is one
                // reason why a cascading delete from Estudiantes can be blocked.
                table.ForeignKey(
                    name: "FK_Facturas_Estudiantes_EstudianteId",
                    column: x => x.EstudianteId,
                    principalTable: "Estudiantes",
                    principalColumn: "EstudianteId",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_Facturas_Usuarios_UsuarioId",
                    column: x => x.UsuarioId,
                    principalTable: "Usuarios",
                    principalColumn: "UsuarioId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Income records with the same layout as Egresos. Category and concept are free text of up
        // to 80 and 220 characters, with no link to ConceptosPago.
        migrationBuilder.CreateTable(
            name: "Ingresos",
            columns: table => new
            {
                IngresoId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                CodigoIngreso = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                Concepto = table.Column<string>(type: "nvarchar(220)", maxLength: 220, nullable: false),
                Categoria = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: false),
                Fecha = table.Column<DateTime>(type: "datetime2", nullable: false),
                Monto = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Estado = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                UsuarioId = table.Column<int>(type: "int", nullable: true),
                FechaRegistro = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaAnulacionUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                MotivoAnulacion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Ingresos", x => x.IngresoId);
                table.ForeignKey(
                    name: "FK_Ingresos_Usuarios_UsuarioId",
                    column: x => x.UsuarioId,
                    principalTable: "Usuarios",
                    principalColumn: "UsuarioId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Payroll runs. UsuarioGeneracionId and UsuarioProcesoId both reference Usuarios through
        // separate restricting keys; two cascading keys from the same parent would be rejected by
        // SQL Server. RowVersion gives the rows the same optimistic concurrency check as the
        // nursing stock tables. NominaDetalles rows cascade from this table. Observaciones is
        // required, while the payment fields are nullable.
        migrationBuilder.CreateTable(
            name: "Nominas",
            columns: table => new
            {
                NominaId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                NumeroNomina = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                Periodo = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: false),
                FechaGeneracion = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaInicio = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaFin = table.Column<DateTime>(type: "datetime2", nullable: false),
                PeriodoInicio = table.Column<DateTime>(type: "datetime2", nullable: false),
                PeriodoFin = table.Column<DateTime>(type: "datetime2", nullable: false),
                TotalBruto = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                TotalDescuentos = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                TotalDeducciones = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                TotalNeto = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Estado = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                Procesada = table.Column<bool>(type: "bit", nullable: false),
                Observaciones = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false),
                UsuarioGeneracionId = table.Column<int>(type: "int", nullable: true),
                UsuarioProcesoId = table.Column<int>(type: "int", nullable: true),
                FechaProcesamientoUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                FechaAnulacionUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                MotivoAnulacion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                FechaPago = table.Column<DateTime>(type: "datetime2", nullable: true),
                MetodoPago = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true),
                ReferenciaPago = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                ObservacionPago = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Nominas", x => x.NominaId);
                // Restricting: a user who generated a payroll run cannot be deleted. The key to
                // UsuarioProcesoId right below applies the same rule.
                table.ForeignKey(
                    name: "FK_Nominas_Usuarios_UsuarioGeneracionId",
                    column: x => x.UsuarioGeneracionId,
                    principalTable: "Usuarios",
                    principalColumn: "UsuarioId",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_Nominas_Usuarios_UsuarioProcesoId",
                    column: x => x.UsuarioProcesoId,
                    principalTable: "Usuarios",
                    principalColumn: "UsuarioId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Per-user notifications on a bigint key. UsuarioId is required and cascades, so deleting
        // a user removes that user's notifications. ClaveDedupe is nullable, not indexed and not
        // unique, so the database does not block two notifications with the same key.
        migrationBuilder.CreateTable(
            name: "Notificaciones",
            columns: table => new
            {
                NotificacionId = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                UsuarioId = table.Column<int>(type: "int", nullable: false),
                Titulo = table.Column<string>(type: "nvarchar(160)", maxLength: 160, nullable: false),
                Mensaje = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false),
                Modulo = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                Tipo = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                ClaveDedupe = table.Column<string>(type: "nvarchar(180)", maxLength: 180, nullable: true),
                Leida = table.Column<bool>(type: "bit", nullable: false),
                Archivada = table.Column<bool>(type: "bit", nullable: false),
                FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaLecturaUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                FechaArchivadaUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                FechaExpiracionUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Notificaciones", x => x.NotificacionId);
                // This cascade means that deleting a user is not blocked by notifications, unlike
                // the restricting keys from audit and finance tables.
                table.ForeignKey(
                    name: "FK_Notificaciones_Usuarios_UsuarioId",
                    column: x => x.UsuarioId,
                    principalTable: "Usuarios",
                    principalColumn: "UsuarioId",
                    onDelete: ReferentialAction.Cascade);
            });

        // Log of generated report files. Sha256 is capped at 64 characters, the length of a
        // SHA-256 digest written as hexadecimal (32 bytes times 2 characters). RutaArchivo and
        // FiltroResumen are required.
        migrationBuilder.CreateTable(
            name: "ReportesGenerados",
            columns: table => new
            {
                ReporteGeneradoId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                UsuarioId = table.Column<int>(type: "int", nullable: true),
                CodigoReporte = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                NombreReporte = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                TipoReporte = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                RutaArchivo = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                CantidadRegistros = table.Column<int>(type: "int", nullable: false),
                FiltroResumen = table.Column<string>(type: "nvarchar(400)", maxLength: 400, nullable: false),
                Sha256 = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                FechaGeneracion = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ReportesGenerados", x => x.ReporteGeneradoId);
                table.ForeignKey(
                    name: "FK_ReportesGenerados_Usuarios_UsuarioId",
                    column: x => x.UsuarioId,
                    principalTable: "Usuarios",
                    principalColumn: "UsuarioId",
                    onDelete: ReferentialAction.Restrict);
            });

        // User-role link without a surrogate key; the pair of foreign keys is the identity of the
        // row.
        migrationBuilder.CreateTable(
            name: "UsuarioRoles",
            columns: table => new
            {
                UsuarioId = table.Column<int>(type: "int", nullable: false),
                RolId = table.Column<int>(type: "int", nullable: false),
                FechaAsignacion = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                // Composite primary key on (UsuarioId, RolId): assigning role 3 to user 5 twice
                // fails on the second insert. Its leading column is UsuarioId, so lookups by user
                // seek on this key, and the separate IX_UsuarioRoles_RolId index below serves
                // lookups by role.
                table.PrimaryKey("PK_UsuarioRoles", x => new { x.UsuarioId, x.RolId });
                table.ForeignKey(
                    name: "FK_UsuarioRoles_Roles_RolId",
                    column: x => x.RolId,
                    principalTable: "Roles",
                    principalColumn: "RolId",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_UsuarioRoles_Usuarios_UsuarioId",
                    column: x => x.UsuarioId,
                    principalTable: "Usuarios",
                    principalColumn: "UsuarioId",
                    onDelete: ReferentialAction.Cascade);
            });

        // Sections of a grade. Capacidad is an int that the schema does not compare with the
        // number of enrollment rows for the section. Aula is nullable.
        migrationBuilder.CreateTable(
            name: "Secciones",
            columns: table => new
            {
                SeccionId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                GradoId = table.Column<int>(type: "int", nullable: false),
                Nombre = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Aula = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Capacidad = table.Column<int>(type: "int", nullable: false),
                Activo = table.Column<bool>(type: "bit", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Secciones", x => x.SeccionId);
                table.ForeignKey(
                    name: "FK_Secciones_Grados_GradoId",
                    column: x => x.GradoId,
                    principalTable: "Grados",
                    principalColumn: "GradoId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Route membership. Deleting a route cascades and drops its memberships, while deleting a
        // student who is on a route is blocked. DireccionRecogida is optional.
        migrationBuilder.CreateTable(
            name: "RutaEstudiantes",
            columns: table => new
            {
                RutaEstudianteId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                RutaId = table.Column<int>(type: "int", nullable: false),
                EstudianteId = table.Column<int>(type: "int", nullable: false),
                DireccionRecogida = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                Activo = table.Column<bool>(type: "bit", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RutaEstudiantes", x => x.RutaEstudianteId);
                table.ForeignKey(
                    name: "FK_RutaEstudiantes_Estudiantes_EstudianteId",
                    column: x => x.EstudianteId,
                    principalTable: "Estudiantes",
                    principalColumn: "EstudianteId",
                    onDelete: ReferentialAction.Restrict);
                // Cascade from Rutas. A route delete can still fail, because TransporteIncidencias
                // restricts and the whole DELETE statement is rejected if any incident row exists.
                table.ForeignKey(
                    name: "FK_RutaEstudiantes_Rutas_RutaId",
                    column: x => x.RutaId,
                    principalTable: "Rutas",
                    principalColumn: "RutaId",
                    onDelete: ReferentialAction.Cascade);
            });

        // Transport incidents per route, with a required RutaId. A route with incidents cannot be
        // deleted, even though its RutaEstudiantes rows would cascade. UsuarioId has no foreign
        // key.
        migrationBuilder.CreateTable(
            name: "TransporteIncidencias",
            columns: table => new
            {
                TransporteIncidenciaId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Codigo = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                RutaId = table.Column<int>(type: "int", nullable: false),
                Descripcion = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false),
                Fecha = table.Column<DateTime>(type: "datetime2", nullable: false),
                Estado = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                UsuarioId = table.Column<int>(type: "int", nullable: true),
                FechaRegistroUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaActualizacionUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TransporteIncidencias", x => x.TransporteIncidenciaId);
                table.ForeignKey(
                    name: "FK_TransporteIncidencias_Rutas_RutaId",
                    column: x => x.RutaId,
                    principalTable: "Rutas",
                    principalColumn: "RutaId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Employment contracts. FechaFin is nullable, so a contract can have no end date.
        // Observacion is required nvarchar(max), so an empty string is the minimum value. Salario
        // is separate from Empleados.SalarioBase.
        migrationBuilder.CreateTable(
            name: "Contratos",
            columns: table => new
            {
                ContratoId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EmpleadoId = table.Column<int>(type: "int", nullable: false),
                TipoContrato = table.Column<string>(type: "nvarchar(max)", nullable: false),
                FechaInicio = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaFin = table.Column<DateTime>(type: "datetime2", nullable: true),
                Salario = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Estado = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Observacion = table.Column<string>(type: "nvarchar(max)", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Contratos", x => x.ContratoId);
                table.ForeignKey(
                    name: "FK_Contratos_Empleados_EmpleadoId",
                    column: x => x.EmpleadoId,
                    principalTable: "Empleados",
                    principalColumn: "EmpleadoId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Loans of one book. EstudianteId and EmpleadoId are both nullable and restricting, and no
        // check requires exactly one of them, so the schema accepts a loan with neither borrower
        // or with both. FechaDevolucionReal stays NULL until it is written.
        migrationBuilder.CreateTable(
            name: "PrestamosLibros",
            columns: table => new
            {
                PrestamoLibroId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                LibroId = table.Column<int>(type: "int", nullable: false),
                EstudianteId = table.Column<int>(type: "int", nullable: true),
                EmpleadoId = table.Column<int>(type: "int", nullable: true),
                FechaPrestamo = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaDevolucionEsperada = table.Column<DateTime>(type: "datetime2", nullable: true),
                FechaDevolucionReal = table.Column<DateTime>(type: "datetime2", nullable: true),
                Estado = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PrestamosLibros", x => x.PrestamoLibroId);
                // Restricting key on the nullable EmpleadoId: an employee with loans cannot be
                // deleted, while a loan with a NULL employee passes the check.
                table.ForeignKey(
                    name: "FK_PrestamosLibros_Empleados_EmpleadoId",
                    column: x => x.EmpleadoId,
                    principalTable: "Empleados",
                    principalColumn: "EmpleadoId",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_PrestamosLibros_Estudiantes_EstudianteId",
                    column: x => x.EstudianteId,
                    principalTable: "Estudiantes",
                    principalColumn: "EstudianteId",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_PrestamosLibros_Libros_LibroId",
                    column: x => x.LibroId,
                    principalTable: "Libros",
                    principalColumn: "LibroId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Employee attendance. Fecha is a SQL date with no time part, and entry and exit are time
        // values. FechaRegistro is datetime, not the datetime2 used elsewhere, so it keeps time
        // only to about 1/300 of a second. It defaults to CURRENT_TIMESTAMP, the server's local
        // time rather than UTC.
        migrationBuilder.CreateTable(
            name: "RRHH_Asistencias",
            columns: table => new
            {
                AsistenciaId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EmpleadoId = table.Column<int>(type: "int", nullable: false),
                Fecha = table.Column<DateTime>(type: "date", nullable: false),
                HoraEntrada = table.Column<TimeSpan>(type: "time", nullable: true),
                HoraSalida = table.Column<TimeSpan>(type: "time", nullable: true),
                Estado = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                Observacion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                FechaRegistro = table.Column<DateTime>(type: "datetime", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RRHH_Asistencias", x => x.AsistenciaId);
                // This key's name, FK_RRHH_Asistencias_Empleados, leaves out the column suffix
                // used by most keys here, as do the other RRHH_ keys. A later migration that drops
                // or renames it must use this exact name.
                table.ForeignKey(
                    name: "FK_RRHH_Asistencias_Empleados",
                    column: x => x.EmpleadoId,
                    principalTable: "Empleados",
                    principalColumn: "EmpleadoId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Training records per employee. Horas is a whole-number int, unlike the decimal hours in
        // RRHH_PermisosControl. FechaRegistro is datetime2 but defaults to CURRENT_TIMESTAMP,
        // which is local server time, not UTC.
        migrationBuilder.CreateTable(
            name: "RRHH_CapacitacionesDesarrollo",
            columns: table => new
            {
                CapacitacionId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EmpleadoId = table.Column<int>(type: "int", nullable: false),
                Nombre = table.Column<string>(type: "nvarchar(180)", maxLength: 180, nullable: false),
                Tipo = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: false),
                Horas = table.Column<int>(type: "int", nullable: false),
                Fecha = table.Column<DateTime>(type: "date", nullable: false),
                Estado = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                FechaRegistro = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RRHH_CapacitacionesDesarrollo", x => x.CapacitacionId);
                table.ForeignKey(
                    name: "FK_RRHH_CapacitacionesDesarrollo_Empleados",
                    column: x => x.EmpleadoId,
                    principalTable: "Empleados",
                    principalColumn: "EmpleadoId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Personnel documents. FechaEmision is required and FechaVencimiento optional, both as
        // dates. Observacion is NOT NULL, so an insert without notes must send an empty string.
        migrationBuilder.CreateTable(
            name: "RRHH_DocumentosPersonal",
            columns: table => new
            {
                DocumentoId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EmpleadoId = table.Column<int>(type: "int", nullable: false),
                TipoDocumento = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                NombreDocumento = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                FechaEmision = table.Column<DateTime>(type: "date", nullable: false),
                FechaVencimiento = table.Column<DateTime>(type: "date", nullable: true),
                Estado = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                Observacion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                FechaRegistro = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RRHH_DocumentosPersonal", x => x.DocumentoId);
                table.ForeignKey(
                    name: "FK_RRHH_DocumentosPersonal_Empleados",
                    column: x => x.EmpleadoId,
                    principalTable: "Empleados",
                    principalColumn: "EmpleadoId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Performance evaluations. Puntuacion is a plain int with no range check, and Resultado is
        // free text of up to 50 characters.
        migrationBuilder.CreateTable(
            name: "RRHH_EvaluacionesControl",
            columns: table => new
            {
                EvaluacionControlId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EmpleadoId = table.Column<int>(type: "int", nullable: false),
                Area = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                Fecha = table.Column<DateTime>(type: "date", nullable: false),
                Puntuacion = table.Column<int>(type: "int", nullable: false),
                Resultado = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                Observacion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                FechaRegistro = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RRHH_EvaluacionesControl", x => x.EvaluacionControlId);
                table.ForeignKey(
                    name: "FK_RRHH_EvaluacionesControl_Empleados",
                    column: x => x.EmpleadoId,
                    principalTable: "Empleados",
                    principalColumn: "EmpleadoId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Personnel record entries per employee, each with a required date and a description of up
        // to 500 characters.
        migrationBuilder.CreateTable(
            name: "RRHH_ExpedientesPersonal",
            columns: table => new
            {
                ExpedienteId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EmpleadoId = table.Column<int>(type: "int", nullable: false),
                TipoDocumento = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                FechaDocumento = table.Column<DateTime>(type: "date", nullable: false),
                Descripcion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                Estado = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                FechaRegistro = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RRHH_ExpedientesPersonal", x => x.ExpedienteId);
                table.ForeignKey(
                    name: "FK_RRHH_ExpedientesPersonal_Empleados",
                    column: x => x.EmpleadoId,
                    principalTable: "Empleados",
                    principalColumn: "EmpleadoId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Job history. Origen and Destino are required free text of up to 200 characters, not keys
        // to Cargos or Departamentos.
        migrationBuilder.CreateTable(
            name: "RRHH_HistorialLaboral",
            columns: table => new
            {
                HistorialId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EmpleadoId = table.Column<int>(type: "int", nullable: false),
                TipoMovimiento = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                Fecha = table.Column<DateTime>(type: "date", nullable: false),
                Origen = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                Destino = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                Observacion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                FechaRegistro = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RRHH_HistorialLaboral", x => x.HistorialId);
                table.ForeignKey(
                    name: "FK_RRHH_HistorialLaboral_Empleados",
                    column: x => x.EmpleadoId,
                    principalTable: "Empleados",
                    principalColumn: "EmpleadoId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Leave records spanning FechaInicio to FechaFin as dates. No check keeps FechaFin on or
        // after FechaInicio, and nothing stops two leaves of one employee from overlapping.
        // Observacion is required.
        migrationBuilder.CreateTable(
            name: "RRHH_LicenciasControl",
            columns: table => new
            {
                LicenciaControlId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EmpleadoId = table.Column<int>(type: "int", nullable: false),
                TipoLicencia = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: false),
                FechaInicio = table.Column<DateTime>(type: "date", nullable: false),
                FechaFin = table.Column<DateTime>(type: "date", nullable: false),
                Estado = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                FechaRegistro = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                Observacion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RRHH_LicenciasControl", x => x.LicenciaControlId);
                table.ForeignKey(
                    name: "FK_RRHH_LicenciasControl_Empleados",
                    column: x => x.EmpleadoId,
                    principalTable: "Empleados",
                    principalColumn: "EmpleadoId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Permission requests. Horas is decimal(9,2), so 1.5 hours is stored as 1.50 and the
        // largest value is 9,999,999.99. Motivo is required.
        migrationBuilder.CreateTable(
            name: "RRHH_PermisosControl",
            columns: table => new
            {
                PermisoControlId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EmpleadoId = table.Column<int>(type: "int", nullable: false),
                TipoPermiso = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: false),
                Fecha = table.Column<DateTime>(type: "date", nullable: false),
                Horas = table.Column<decimal>(type: "decimal(9,2)", precision: 9, scale: 2, nullable: false),
                Estado = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                Motivo = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                FechaRegistro = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RRHH_PermisosControl", x => x.PermisoControlId);
                table.ForeignKey(
                    name: "FK_RRHH_PermisosControl_Empleados",
                    column: x => x.EmpleadoId,
                    principalTable: "Empleados",
                    principalColumn: "EmpleadoId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Disciplinary records with a type of fault and a type of sanction, both free text. The
        // date is a SQL date and Observacion is required.
        migrationBuilder.CreateTable(
            name: "RRHH_SancionesControl",
            columns: table => new
            {
                SancionControlId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EmpleadoId = table.Column<int>(type: "int", nullable: false),
                TipoFalta = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: false),
                TipoSancion = table.Column<string>(type: "nvarchar(120)", maxLength: 120, nullable: false),
                Fecha = table.Column<DateTime>(type: "date", nullable: false),
                Estado = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                Observacion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                FechaRegistro = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RRHH_SancionesControl", x => x.SancionControlId);
                table.ForeignKey(
                    name: "FK_RRHH_SancionesControl_Empleados",
                    column: x => x.EmpleadoId,
                    principalTable: "Empleados",
                    principalColumn: "EmpleadoId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Vacation periods. FechaRegistro is a date column that defaults to CURRENT_TIMESTAMP, so
        // only the date part of the server's local time is kept and the time of day is dropped.
        migrationBuilder.CreateTable(
            name: "RRHH_VacacionesControl",
            columns: table => new
            {
                VacacionControlId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EmpleadoId = table.Column<int>(type: "int", nullable: false),
                FechaInicio = table.Column<DateTime>(type: "date", nullable: false),
                FechaFin = table.Column<DateTime>(type: "date", nullable: false),
                Estado = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                FechaRegistro = table.Column<DateTime>(type: "date", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                Observacion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_RRHH_VacacionesControl", x => x.VacacionControlId);
                table.ForeignKey(
                    name: "FK_RRHH_VacacionesControl_Empleados",
                    column: x => x.EmpleadoId,
                    principalTable: "Empleados",
                    principalColumn: "EmpleadoId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Emergencies per student, optionally linked to one medical visit. Both keys restrict, so
        // neither the student nor the linked visit can be deleted while the emergency exists.
        // FechaAtencionUtc stays NULL until it is written.
        migrationBuilder.CreateTable(
            name: "EnfermeriaEmergencias",
            columns: table => new
            {
                EnfermeriaEmergenciaId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                ConsultaMedicaId = table.Column<int>(type: "int", nullable: true),
                EstudianteId = table.Column<int>(type: "int", nullable: false),
                Motivo = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                Contacto = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: false),
                Estado = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                FechaHoraUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaAtencionUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                UsuarioId = table.Column<int>(type: "int", nullable: true),
                FechaRegistroUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaActualizacionUtc = table.Column<DateTime>(type: "datetime2", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_EnfermeriaEmergencias", x => x.EnfermeriaEmergenciaId);
                table.ForeignKey(
                    name: "FK_EnfermeriaEmergencias_ConsultasMedicas_ConsultaMedicaId",
                    column: x => x.ConsultaMedicaId,
                    principalTable: "ConsultasMedicas",
                    principalColumn: "ConsultaMedicaId",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_EnfermeriaEmergencias_Estudiantes_EstudianteId",
                    column: x => x.EstudianteId,
                    principalTable: "Estudiantes",
                    principalColumn: "EstudianteId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Invoice lines. Cantidad is decimal(18,2), so fractional quantities such as 0.50 are
        // allowed. TotalLinea is stored, not computed, so 2.00 × 1,250.00 = 2,500.00 holds only if
        // the writer saves it that way. ConceptoPagoId is optional, and Descripcion can stand in
        // for it.
        migrationBuilder.CreateTable(
            name: "FacturaDetalles",
            columns: table => new
            {
                FacturaDetalleId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                FacturaId = table.Column<int>(type: "int", nullable: false),
                ConceptoPagoId = table.Column<int>(type: "int", nullable: true),
                Descripcion = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                Cantidad = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                PrecioUnitario = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                TotalLinea = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_FacturaDetalles", x => x.FacturaDetalleId);
                table.ForeignKey(
                    name: "FK_FacturaDetalles_ConceptosPago_ConceptoPagoId",
                    column: x => x.ConceptoPagoId,
                    principalTable: "ConceptosPago",
                    principalColumn: "ConceptoPagoId",
                    onDelete: ReferentialAction.Restrict);
                // Cascade: deleting an invoice deletes its lines. The delete is still blocked when
                // the invoice has payments, because Pagos restricts.
                table.ForeignKey(
                    name: "FK_FacturaDetalles_Facturas_FacturaId",
                    column: x => x.FacturaId,
                    principalTable: "Facturas",
                    principalColumn: "FacturaId",
                    onDelete: ReferentialAction.Cascade);
            });

        // Payments, each against one invoice. ReciboNumero is required but not unique here.
        // Cancellation is recorded in FechaAnulacionUtc and MotivoAnulacion while the row stays.
        migrationBuilder.CreateTable(
            name: "Pagos",
            columns: table => new
            {
                PagoId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                FacturaId = table.Column<int>(type: "int", nullable: false),
                ReciboNumero = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                MetodoPago = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: false),
                MontoPagado = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                FechaPago = table.Column<DateTime>(type: "datetime2", nullable: false),
                Referencia = table.Column<string>(type: "nvarchar(250)", maxLength: 250, nullable: true),
                Estado = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                UsuarioId = table.Column<int>(type: "int", nullable: true),
                FechaAnulacionUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                MotivoAnulacion = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Pagos", x => x.PagoId);
                // Restricting: an invoice with payments cannot be deleted, so the cascade to
                // FacturaDetalles never runs for a paid invoice.
                table.ForeignKey(
                    name: "FK_Pagos_Facturas_FacturaId",
                    column: x => x.FacturaId,
                    principalTable: "Facturas",
                    principalColumn: "FacturaId",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_Pagos_Usuarios_UsuarioId",
                    column: x => x.UsuarioId,
                    principalTable: "Usuarios",
                    principalColumn: "UsuarioId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Payroll lines for employees within a run. There is no unique index on (NominaId,
        // EmpleadoId), so an employee can appear twice in the same run. Every amount, including
        // the totals and NetoPagar, is its own decimal(18,2) column, and none is computed from the
        // others.
        migrationBuilder.CreateTable(
            name: "NominaDetalles",
            columns: table => new
            {
                NominaDetalleId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                NominaId = table.Column<int>(type: "int", nullable: false),
                EmpleadoId = table.Column<int>(type: "int", nullable: false),
                SalarioBase = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                HorasExtras = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Bonificacion = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Bonificaciones = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Comision = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                AFP = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                SFS = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                ISR = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                OtrosDescuentos = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                TotalDevengado = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                TotalDescuentos = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Deducciones = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                NetoPagar = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                SalarioNeto = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_NominaDetalles", x => x.NominaDetalleId);
                table.ForeignKey(
                    name: "FK_NominaDetalles_Empleados_EmpleadoId",
                    column: x => x.EmpleadoId,
                    principalTable: "Empleados",
                    principalColumn: "EmpleadoId",
                    onDelete: ReferentialAction.Restrict);
                // Cascade: deleting a payroll run deletes its lines. The restricting key to
                // Empleados above means that an employee who appears in any run cannot be deleted.
                table.ForeignKey(
                    name: "FK_NominaDetalles_Nominas_NominaId",
                    column: x => x.NominaId,
                    principalTable: "Nominas",
                    principalColumn: "NominaId",
                    onDelete: ReferentialAction.Cascade);
            });

        // A course ties a period, a grade and a section, each through a required restricting key.
        // No constraint checks that SeccionId belongs to the same GradoId.
        migrationBuilder.CreateTable(
            name: "Cursos",
            columns: table => new
            {
                CursoId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                PeriodoEscolarId = table.Column<int>(type: "int", nullable: false),
                GradoId = table.Column<int>(type: "int", nullable: false),
                SeccionId = table.Column<int>(type: "int", nullable: false),
                Nombre = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Activo = table.Column<bool>(type: "bit", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Cursos", x => x.CursoId);
                table.ForeignKey(
                    name: "FK_Cursos_Grados_GradoId",
                    column: x => x.GradoId,
                    principalTable: "Grados",
                    principalColumn: "GradoId",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_Cursos_PeriodosEscolares_PeriodoEscolarId",
                    column: x => x.PeriodoEscolarId,
                    principalTable: "PeriodosEscolares",
                    principalColumn: "PeriodoEscolarId",
                    onDelete: ReferentialAction.Restrict);
                // Restricting: a section used by a course cannot be deleted, which is why Down
                // drops Cursos before Secciones.
                table.ForeignKey(
                    name: "FK_Cursos_Secciones_SeccionId",
                    column: x => x.SeccionId,
                    principalTable: "Secciones",
                    principalColumn: "SeccionId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Enrollments hold GradoId and SeccionId separately, and the database does not check that
        // the section belongs to that grade. Pagada is a bit flag with no link to Facturas or
        // Pagos. All four keys restrict.
        migrationBuilder.CreateTable(
            name: "Inscripciones",
            columns: table => new
            {
                InscripcionId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EstudianteId = table.Column<int>(type: "int", nullable: false),
                PeriodoEscolarId = table.Column<int>(type: "int", nullable: false),
                GradoId = table.Column<int>(type: "int", nullable: false),
                SeccionId = table.Column<int>(type: "int", nullable: false),
                TipoInscripcion = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Estado = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Observacion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                FechaInscripcion = table.Column<DateTime>(type: "datetime2", nullable: false),
                Pagada = table.Column<bool>(type: "bit", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Inscripciones", x => x.InscripcionId);
                table.ForeignKey(
                    name: "FK_Inscripciones_Estudiantes_EstudianteId",
                    column: x => x.EstudianteId,
                    principalTable: "Estudiantes",
                    principalColumn: "EstudianteId",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_Inscripciones_Grados_GradoId",
                    column: x => x.GradoId,
                    principalTable: "Grados",
                    principalColumn: "GradoId",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_Inscripciones_PeriodosEscolares_PeriodoEscolarId",
                    column: x => x.PeriodoEscolarId,
                    principalTable: "PeriodosEscolares",
                    principalColumn: "PeriodoEscolarId",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_Inscripciones_Secciones_SeccionId",
                    column: x => x.SeccionId,
                    principalTable: "Secciones",
                    principalColumn: "SeccionId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Library fines. The loan, student and employee keys are all nullable and restricting, so
        // a fine can exist without a loan, and a loan that has fines cannot be deleted.
        migrationBuilder.CreateTable(
            name: "BibliotecaMultas",
            columns: table => new
            {
                BibliotecaMultaId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                Codigo = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                PrestamoLibroId = table.Column<int>(type: "int", nullable: true),
                EstudianteId = table.Column<int>(type: "int", nullable: true),
                EmpleadoId = table.Column<int>(type: "int", nullable: true),
                Motivo = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                Monto = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Estado = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                FechaRegistroUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                FechaPagoUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                UsuarioId = table.Column<int>(type: "int", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_BibliotecaMultas", x => x.BibliotecaMultaId);
                table.ForeignKey(
                    name: "FK_BibliotecaMultas_Empleados_EmpleadoId",
                    column: x => x.EmpleadoId,
                    principalTable: "Empleados",
                    principalColumn: "EmpleadoId",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_BibliotecaMultas_Estudiantes_EstudianteId",
                    column: x => x.EstudianteId,
                    principalTable: "Estudiantes",
                    principalColumn: "EstudianteId",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_BibliotecaMultas_PrestamosLibros_PrestamoLibroId",
                    column: x => x.PrestamoLibroId,
                    principalTable: "PrestamosLibros",
                    principalColumn: "PrestamoLibroId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Student attendance per course. Deleting a student cascades and removes these rows, while
        // a course with attendance cannot be deleted. No unique index stops two rows for the same
        // student, course and Fecha.
        migrationBuilder.CreateTable(
            name: "AsistenciaEstudiantes",
            columns: table => new
            {
                AsistenciaEstudianteId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EstudianteId = table.Column<int>(type: "int", nullable: false),
                CursoId = table.Column<int>(type: "int", nullable: false),
                Fecha = table.Column<DateTime>(type: "datetime2", nullable: false),
                Estado = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Observacion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                FechaRegistro = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_AsistenciaEstudiantes", x => x.AsistenciaEstudianteId);
                table.ForeignKey(
                    name: "FK_AsistenciaEstudiantes_Cursos_CursoId",
                    column: x => x.CursoId,
                    principalTable: "Cursos",
                    principalColumn: "CursoId",
                    onDelete: ReferentialAction.Restrict);
                // Cascade from Estudiantes, one of the three cascading keys from that table. The
                // delete still fails if any restricting child row of the student remains.
                table.ForeignKey(
                    name: "FK_AsistenciaEstudiantes_Estudiantes_EstudianteId",
                    column: x => x.EstudianteId,
                    principalTable: "Estudiantes",
                    principalColumn: "EstudianteId",
                    onDelete: ReferentialAction.Cascade);
            });

        // Subjects taught in a course, with an optional teacher. All three keys restrict, and
        // Evaluaciones depends on this table, so a course subject with evaluations cannot be
        // deleted.
        migrationBuilder.CreateTable(
            name: "CursoMaterias",
            columns: table => new
            {
                CursoMateriaId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                CursoId = table.Column<int>(type: "int", nullable: false),
                MateriaId = table.Column<int>(type: "int", nullable: false),
                DocenteId = table.Column<int>(type: "int", nullable: true),
                Descripcion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Activo = table.Column<bool>(type: "bit", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_CursoMaterias", x => x.CursoMateriaId);
                table.ForeignKey(
                    name: "FK_CursoMaterias_Cursos_CursoId",
                    column: x => x.CursoId,
                    principalTable: "Cursos",
                    principalColumn: "CursoId",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_CursoMaterias_Docentes_DocenteId",
                    column: x => x.DocenteId,
                    principalTable: "Docentes",
                    principalColumn: "DocenteId",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_CursoMaterias_Materias_MateriaId",
                    column: x => x.MateriaId,
                    principalTable: "Materias",
                    principalColumn: "MateriaId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Evaluations for one course subject and one evaluation type. PuntajeMaximo is
        // decimal(18,2), and no check relates it to the type's Porcentaje.
        migrationBuilder.CreateTable(
            name: "Evaluaciones",
            columns: table => new
            {
                EvaluacionId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                CursoMateriaId = table.Column<int>(type: "int", nullable: false),
                TipoEvaluacionId = table.Column<int>(type: "int", nullable: false),
                Titulo = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Descripcion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Fecha = table.Column<DateTime>(type: "datetime2", nullable: false),
                PuntajeMaximo = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Evaluaciones", x => x.EvaluacionId);
                table.ForeignKey(
                    name: "FK_Evaluaciones_CursoMaterias_CursoMateriaId",
                    column: x => x.CursoMateriaId,
                    principalTable: "CursoMaterias",
                    principalColumn: "CursoMateriaId",
                    onDelete: ReferentialAction.Restrict);
                table.ForeignKey(
                    name: "FK_Evaluaciones_TiposEvaluacion_TipoEvaluacionId",
                    column: x => x.TipoEvaluacionId,
                    principalTable: "TiposEvaluacion",
                    principalColumn: "TipoEvaluacionId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Grades. Nota is decimal(18,2) with no check against Evaluaciones.PuntajeMaximo, so a
        // Nota of 105.00 on a 100.00 maximum can be stored. No unique index limits a student to
        // one grade per evaluation.
        migrationBuilder.CreateTable(
            name: "Calificaciones",
            columns: table => new
            {
                CalificacionId = table.Column<int>(type: "int", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                EstudianteId = table.Column<int>(type: "int", nullable: false),
                EvaluacionId = table.Column<int>(type: "int", nullable: false),
                Nota = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                Observacion = table.Column<string>(type: "nvarchar(max)", nullable: true),
                FechaRegistro = table.Column<DateTime>(type: "datetime2", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Calificaciones", x => x.CalificacionId);
                // Cascade from Estudiantes: a student's grades go with the student, provided no
                // restricting child row blocks the delete.
                table.ForeignKey(
                    name: "FK_Calificaciones_Estudiantes_EstudianteId",
                    column: x => x.EstudianteId,
                    principalTable: "Estudiantes",
                    principalColumn: "EstudianteId",
                    onDelete: ReferentialAction.Cascade);
                // Restricting: an evaluation that has grades cannot be deleted, and Down drops
                // Calificaciones before Evaluaciones.
                table.ForeignKey(
                    name: "FK_Calificaciones_Evaluaciones_EvaluacionId",
                    column: x => x.EvaluacionId,
                    principalTable: "Evaluaciones",
                    principalColumn: "EvaluacionId",
                    onDelete: ReferentialAction.Restrict);
            });

        // Non-unique index on MachineKey. Rows that omit the column all hold the default '', which
        // this index accepts any number of times.
        migrationBuilder.CreateIndex(
            name: "IX_ActivacionesSistema_MachineKey",
            table: "ActivacionesSistema",
            column: "MachineKey");

        // SQL, not CreateIndex: without a target model the generator would add WHERE [EquipoId] IS NOT NULL to a NOT NULL column.
        migrationBuilder.Sql("CREATE UNIQUE INDEX [UX_ActivacionesSistema_EquipoId] ON [ActivacionesSistema] ([EquipoId]);");

        // SQL Server does not index foreign key columns by itself. Indexes like this one let a
        // delete on the parent table, here Cursos, check for child rows without scanning the whole
        // child table, and let joins from the parent seek straight to its children.
        migrationBuilder.CreateIndex(
            name: "IX_AsistenciaEstudiantes_CursoId",
            table: "AsistenciaEstudiantes",
            column: "CursoId");

        migrationBuilder.CreateIndex(
            name: "IX_AsistenciaEstudiantes_EstudianteId",
            table: "AsistenciaEstudiantes",
            column: "EstudianteId");

        // The leading column is Fecha, so a query for one day's attendance can seek on this index
        // and read EstudianteId from it. A query by EstudianteId alone cannot seek on it and uses
        // IX_AsistenciaEstudiantes_EstudianteId instead.
        migrationBuilder.CreateIndex(
            name: "IX_AsistenciaEstudiantes_Fecha_Estudiante",
            table: "AsistenciaEstudiantes",
            columns: new[] { "Fecha", "EstudianteId" });

        // Audit rows are found by date first and user second. Filtering on a date range with or
        // without a user can use this index, while a user-only lookup falls back to
        // IX_AuditoriaSistema_UsuarioId.
        migrationBuilder.CreateIndex(
            name: "IX_AuditoriaSistema_Fecha_Usuario",
            table: "AuditoriaSistema",
            columns: new[] { "Fecha", "UsuarioId" });

        migrationBuilder.CreateIndex(
            name: "IX_AuditoriaSistema_UsuarioId",
            table: "AuditoriaSistema",
            column: "UsuarioId");

        migrationBuilder.CreateIndex(
            name: "IX_BibliotecaMultas_EmpleadoId",
            table: "BibliotecaMultas",
            column: "EmpleadoId");

        migrationBuilder.CreateIndex(
            name: "IX_BibliotecaMultas_EstudianteId",
            table: "BibliotecaMultas",
            column: "EstudianteId");

        migrationBuilder.CreateIndex(
            name: "IX_BibliotecaMultas_PrestamoLibroId",
            table: "BibliotecaMultas",
            column: "PrestamoLibroId");

        // Leads with Fecha and then Estado, so a filter such as one month's movements in one state
        // seeks on the date range and checks Estado inside the index.
        migrationBuilder.CreateIndex(
            name: "IX_CajaMovimientos_Fecha_Estado",
            table: "CajaMovimientos",
            columns: new[] { "Fecha", "Estado" });

        migrationBuilder.CreateIndex(
            name: "IX_CajaMovimientos_UsuarioId",
            table: "CajaMovimientos",
            column: "UsuarioId");

        migrationBuilder.CreateIndex(
            name: "IX_Calificaciones_EstudianteId",
            table: "Calificaciones",
            column: "EstudianteId");

        migrationBuilder.CreateIndex(
            name: "IX_Calificaciones_EvaluacionId",
            table: "Calificaciones",
            column: "EvaluacionId");

        // Despite "Fecha" in its name, this index leads with FechaRegistro, the time a grade was
        // recorded, not an evaluation date.
        migrationBuilder.CreateIndex(
            name: "IX_Calificaciones_Fecha_Estudiante",
            table: "Calificaciones",
            columns: new[] { "FechaRegistro", "EstudianteId" });

        migrationBuilder.CreateIndex(
            name: "IX_Calificaciones_Indicadores_CompetenciaId",
            table: "Calificaciones_Indicadores",
            column: "CompetenciaId");

        migrationBuilder.CreateIndex(
            name: "IX_Cargos_DepartamentoId",
            table: "Cargos",
            column: "DepartamentoId");

        migrationBuilder.CreateIndex(
            name: "IX_ConsultasMedicas_EstudianteId",
            table: "ConsultasMedicas",
            column: "EstudianteId");

        // Leads with FechaConsulta, so listing visits in a date range can seek here, while
        // per-student lookups use IX_ConsultasMedicas_EstudianteId.
        migrationBuilder.CreateIndex(
            name: "IX_ConsultasMedicas_Fecha_Estudiante",
            table: "ConsultasMedicas",
            columns: new[] { "FechaConsulta", "EstudianteId" });

        migrationBuilder.CreateIndex(
            name: "IX_ConsultasMedicas_UsuarioId",
            table: "ConsultasMedicas",
            column: "UsuarioId");

        migrationBuilder.CreateIndex(
            name: "IX_Contratos_EmpleadoId",
            table: "Contratos",
            column: "EmpleadoId");

        migrationBuilder.CreateIndex(
            name: "IX_CuentasPorPagar_UsuarioId",
            table: "CuentasPorPagar",
            column: "UsuarioId");

        migrationBuilder.CreateIndex(
            name: "IX_CursoMaterias_CursoId",
            table: "CursoMaterias",
            column: "CursoId");

        migrationBuilder.CreateIndex(
            name: "IX_CursoMaterias_DocenteId",
            table: "CursoMaterias",
            column: "DocenteId");

        migrationBuilder.CreateIndex(
            name: "IX_CursoMaterias_MateriaId",
            table: "CursoMaterias",
            column: "MateriaId");

        migrationBuilder.CreateIndex(
            name: "IX_Cursos_GradoId",
            table: "Cursos",
            column: "GradoId");

        migrationBuilder.CreateIndex(
            name: "IX_Cursos_PeriodoEscolarId",
            table: "Cursos",
            column: "PeriodoEscolarId");

        migrationBuilder.CreateIndex(
            name: "IX_Cursos_SeccionId",
            table: "Cursos",
            column: "SeccionId");

        // Ordered by FechaCreacion, then Nombres and Apellidos. A search by name alone cannot seek
        // on it, because the name columns come second and third.
        migrationBuilder.CreateIndex(
            name: "IX_Docentes_Fecha_Nombre",
            table: "Docentes",
            columns: new[] { "FechaCreacion", "Nombres", "Apellidos" });

        migrationBuilder.CreateIndex(
            name: "IX_Egresos_UsuarioId",
            table: "Egresos",
            column: "UsuarioId");

        migrationBuilder.CreateIndex(
            name: "IX_Empleados_CargoId",
            table: "Empleados",
            column: "CargoId");

        migrationBuilder.CreateIndex(
            name: "IX_Empleados_DepartamentoId",
            table: "Empleados",
            column: "DepartamentoId");

        // Ordered by FechaCreacion, Activo and Nombres. Filtering on Activo or Nombres without a
        // FechaCreacion range can still scan the index but cannot seek on it.
        migrationBuilder.CreateIndex(
            name: "IX_Empleados_Fecha_Activo_Nombre",
            table: "Empleados",
            columns: new[] { "FechaCreacion", "Activo", "Nombres" });

        migrationBuilder.CreateIndex(
            name: "IX_EnfermeriaAlergias_EstudianteId",
            table: "EnfermeriaAlergias",
            column: "EstudianteId");

        migrationBuilder.CreateIndex(
            name: "IX_EnfermeriaEmergencias_ConsultaMedicaId",
            table: "EnfermeriaEmergencias",
            column: "ConsultaMedicaId");

        migrationBuilder.CreateIndex(
            name: "IX_EnfermeriaEmergencias_EstudianteId",
            table: "EnfermeriaEmergencias",
            column: "EstudianteId");

        // SQL, not CreateIndex: without a target model the generator would add WHERE [Version] IS NOT NULL to a NOT NULL column.
        migrationBuilder.Sql("CREATE UNIQUE INDEX [UX_EsquemaVersiones_Version] ON [EsquemaVersiones] ([Version]);");

        // Same shape as the Docentes index: creation date first, then names, so it serves listings
        // by date more than name searches.
        migrationBuilder.CreateIndex(
            name: "IX_Estudiantes_Fecha_Nombre",
            table: "Estudiantes",
            columns: new[] { "FechaCreacion", "Nombres", "Apellidos" });

        migrationBuilder.CreateIndex(
            name: "IX_EstudianteTutores_EstudianteId",
            table: "EstudianteTutores",
            column: "EstudianteId");

        migrationBuilder.CreateIndex(
            name: "IX_EstudianteTutores_TutorId",
            table: "EstudianteTutores",
            column: "TutorId");

        migrationBuilder.CreateIndex(
            name: "IX_Evaluaciones_CursoMateriaId",
            table: "Evaluaciones",
            column: "CursoMateriaId");

        migrationBuilder.CreateIndex(
            name: "IX_Evaluaciones_TipoEvaluacionId",
            table: "Evaluaciones",
            column: "TipoEvaluacionId");

        migrationBuilder.CreateIndex(
            name: "IX_ExpedientesMedicos_EstudianteId",
            table: "ExpedientesMedicos",
            column: "EstudianteId");

        migrationBuilder.CreateIndex(
            name: "IX_FacturaDetalles_ConceptoPagoId",
            table: "FacturaDetalles",
            column: "ConceptoPagoId");

        migrationBuilder.CreateIndex(
            name: "IX_FacturaDetalles_FacturaId",
            table: "FacturaDetalles",
            column: "FacturaId");

        migrationBuilder.CreateIndex(
            name: "IX_Facturas_EstudianteId",
            table: "Facturas",
            column: "EstudianteId");

        // Leads with FechaFactura and then Estado, so a query for one period's invoices in a given
        // state seeks on the date and checks the state inside the index.
        migrationBuilder.CreateIndex(
            name: "IX_Facturas_Fecha_Estado",
            table: "Facturas",
            columns: new[] { "FechaFactura", "Estado" });

        migrationBuilder.CreateIndex(
            name: "IX_Facturas_UsuarioId",
            table: "Facturas",
            column: "UsuarioId");

        migrationBuilder.CreateIndex(
            name: "IX_Grados_NivelAcademicoId",
            table: "Grados",
            column: "NivelAcademicoId");

        migrationBuilder.CreateIndex(
            name: "IX_Ingresos_UsuarioId",
            table: "Ingresos",
            column: "UsuarioId");

        migrationBuilder.CreateIndex(
            name: "IX_Inscripciones_EstudianteId",
            table: "Inscripciones",
            column: "EstudianteId");

        migrationBuilder.CreateIndex(
            name: "IX_Inscripciones_GradoId",
            table: "Inscripciones",
            column: "GradoId");

        migrationBuilder.CreateIndex(
            name: "IX_Inscripciones_PeriodoEscolarId",
            table: "Inscripciones",
            column: "PeriodoEscolarId");

        migrationBuilder.CreateIndex(
            name: "IX_Inscripciones_SeccionId",
            table: "Inscripciones",
            column: "SeccionId");

        migrationBuilder.CreateIndex(
            name: "IX_Libros_AutorId",
            table: "Libros",
            column: "AutorId");

        migrationBuilder.CreateIndex(
            name: "IX_Libros_CategoriaLibroId",
            table: "Libros",
            column: "CategoriaLibroId");

        // Filtered unique index: rows with NULL SerialHash fall outside the filter, so several
        // licenses without a hash can coexist, while a second row with an existing non-null hash
        // is rejected. Without the filter, SQL Server would allow only one NULL.
        migrationBuilder.CreateIndex(
            name: "UX_LicenciasSistema_SerialHash",
            table: "LicenciasSistema",
            column: "SerialHash",
            unique: true,
            filter: "[SerialHash] IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_NominaDetalles_EmpleadoId",
            table: "NominaDetalles",
            column: "EmpleadoId");

        migrationBuilder.CreateIndex(
            name: "IX_NominaDetalles_NominaId",
            table: "NominaDetalles",
            column: "NominaId");

        // Leads with FechaGeneracion and then Estado, so it serves listing payroll runs by
        // generation date and state.
        migrationBuilder.CreateIndex(
            name: "IX_Nominas_Fecha_Estado",
            table: "Nominas",
            columns: new[] { "FechaGeneracion", "Estado" });

        migrationBuilder.CreateIndex(
            name: "IX_Nominas_UsuarioGeneracionId",
            table: "Nominas",
            column: "UsuarioGeneracionId");

        migrationBuilder.CreateIndex(
            name: "IX_Nominas_UsuarioProcesoId",
            table: "Nominas",
            column: "UsuarioProcesoId");

        migrationBuilder.CreateIndex(
            name: "IX_Notificaciones_UsuarioId",
            table: "Notificaciones",
            column: "UsuarioId");

        migrationBuilder.CreateIndex(
            name: "IX_Pagos_FacturaId",
            table: "Pagos",
            column: "FacturaId");

        migrationBuilder.CreateIndex(
            name: "IX_Pagos_UsuarioId",
            table: "Pagos",
            column: "UsuarioId");

        migrationBuilder.CreateIndex(
            name: "IX_PrestamosLibros_EmpleadoId",
            table: "PrestamosLibros",
            column: "EmpleadoId");

        migrationBuilder.CreateIndex(
            name: "IX_PrestamosLibros_EstudianteId",
            table: "PrestamosLibros",
            column: "EstudianteId");

        // Leads with FechaPrestamo and then Estado, so a date range of loans in one state can be
        // read from this index.
        migrationBuilder.CreateIndex(
            name: "IX_PrestamosLibros_Fecha_Estado",
            table: "PrestamosLibros",
            columns: new[] { "FechaPrestamo", "Estado" });

        migrationBuilder.CreateIndex(
            name: "IX_PrestamosLibros_LibroId",
            table: "PrestamosLibros",
            column: "LibroId");

        migrationBuilder.CreateIndex(
            name: "IX_ReportesGenerados_UsuarioId",
            table: "ReportesGenerados",
            column: "UsuarioId");

        migrationBuilder.CreateIndex(
            name: "IX_RolPermisos_PermisoId",
            table: "RolPermisos",
            column: "PermisoId");

        migrationBuilder.CreateIndex(
            name: "IX_RolPermisos_RolId",
            table: "RolPermisos",
            column: "RolId");

        // Unlike the student attendance index, this one leads with EmpleadoId, so one employee's
        // attendance over a date range is a single seek. It also covers the foreign key column, so
        // no separate EmpleadoId index is created for this table.
        migrationBuilder.CreateIndex(
            name: "IX_RRHH_Asistencias_Empleado_Fecha",
            table: "RRHH_Asistencias",
            columns: new[] { "EmpleadoId", "Fecha" });

        migrationBuilder.CreateIndex(
            name: "IX_RRHH_CapacitacionesDesarrollo_Empleado_Fecha",
            table: "RRHH_CapacitacionesDesarrollo",
            columns: new[] { "EmpleadoId", "Fecha" });

        migrationBuilder.CreateIndex(
            name: "IX_RRHH_DocumentosPersonal_Empleado_Emision",
            table: "RRHH_DocumentosPersonal",
            columns: new[] { "EmpleadoId", "FechaEmision" });

        migrationBuilder.CreateIndex(
            name: "IX_RRHH_EvaluacionesControl_Empleado_Fecha",
            table: "RRHH_EvaluacionesControl",
            columns: new[] { "EmpleadoId", "Fecha" });

        migrationBuilder.CreateIndex(
            name: "IX_RRHH_ExpedientesPersonal_Empleado_Fecha",
            table: "RRHH_ExpedientesPersonal",
            columns: new[] { "EmpleadoId", "FechaDocumento" });

        migrationBuilder.CreateIndex(
            name: "IX_RRHH_HistorialLaboral_Empleado_Fecha",
            table: "RRHH_HistorialLaboral",
            columns: new[] { "EmpleadoId", "Fecha" });

        // (EmpleadoId, FechaInicio, FechaFin) lets one employee's leaves be read in start-date
        // order. A date range filter without an employee cannot seek on it.
        migrationBuilder.CreateIndex(
            name: "IX_RRHH_LicenciasControl_Empleado_Rango",
            table: "RRHH_LicenciasControl",
            columns: new[] { "EmpleadoId", "FechaInicio", "FechaFin" });

        migrationBuilder.CreateIndex(
            name: "IX_RRHH_PermisosControl_Empleado_Fecha",
            table: "RRHH_PermisosControl",
            columns: new[] { "EmpleadoId", "Fecha" });

        migrationBuilder.CreateIndex(
            name: "IX_RRHH_SancionesControl_Empleado_Fecha",
            table: "RRHH_SancionesControl",
            columns: new[] { "EmpleadoId", "Fecha" });

        // Same layout as the leave index, so an overlap search for one employee's vacations reads
        // only that employee's rows, in FechaInicio order.
        migrationBuilder.CreateIndex(
            name: "IX_RRHH_VacacionesControl_Empleado_Rango",
            table: "RRHH_VacacionesControl",
            columns: new[] { "EmpleadoId", "FechaInicio", "FechaFin" });

        migrationBuilder.CreateIndex(
            name: "IX_RutaEstudiantes_EstudianteId",
            table: "RutaEstudiantes",
            column: "EstudianteId");

        migrationBuilder.CreateIndex(
            name: "IX_RutaEstudiantes_RutaId",
            table: "RutaEstudiantes",
            column: "RutaId");

        migrationBuilder.CreateIndex(
            name: "IX_Rutas_ChoferId",
            table: "Rutas",
            column: "ChoferId");

        migrationBuilder.CreateIndex(
            name: "IX_Rutas_VehiculoId",
            table: "Rutas",
            column: "VehiculoId");

        migrationBuilder.CreateIndex(
            name: "IX_Secciones_GradoId",
            table: "Secciones",
            column: "GradoId");

        // Led by EstudianteId, this non-unique index also covers lookups by student alone, so
        // there is no separate single-column index for that key. PeriodoEscolarId comes second and
        // gets its own index right below.
        migrationBuilder.CreateIndex(
            name: "IX_SolicitudesInscripcion_Estudiante_Periodo_Tipo",
            table: "SolicitudesInscripcion",
            columns: new[] { "EstudianteId", "PeriodoEscolarId", "TipoSolicitud" });

        migrationBuilder.CreateIndex(
            name: "IX_SolicitudesInscripcion_PeriodoEscolarId",
            table: "SolicitudesInscripcion",
            column: "PeriodoEscolarId");

        migrationBuilder.CreateIndex(
            name: "IX_TransporteIncidencias_RutaId",
            table: "TransporteIncidencias",
            column: "RutaId");

        migrationBuilder.CreateIndex(
            name: "IX_TransporteMantenimientos_VehiculoId",
            table: "TransporteMantenimientos",
            column: "VehiculoId");

        // UsuarioRoles' primary key leads with UsuarioId, so this index is what lets a role be
        // resolved to its users, and lets a role delete find the rows it cascades to, without a
        // scan.
        migrationBuilder.CreateIndex(
            name: "IX_UsuarioRoles_RolId",
            table: "UsuarioRoles",
            column: "RolId");

        // Indexes the nullable InstitucionId, so the restricting check on an institution delete
        // can find its users without scanning Usuarios.
        migrationBuilder.CreateIndex(
            name: "IX_Usuarios_InstitucionId",
            table: "Usuarios",
            column: "InstitucionId");
    }

    /// <summary>
    /// Down drops each table before any table it references, because SQL Server refuses to drop a
    /// table that a foreign key still points to. Keys and indexes need no separate calls, since
    /// DROP TABLE removes them with the table. The Sql DROP TABLE IF EXISTS statements succeed
    /// whether or not the table is present, while each DropTable call fails on a missing table.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The tables below are also dropped by the Down of the later migrations that create them on a
        // legacy database (VersionedRrhhOperationalTables1262, VersionedSolicitudesInscripcion1262,
        // VersionedLicensingAndAcceptanceTables1262), so a full rollback may find them gone already.
        migrationBuilder.Sql("DROP TABLE IF EXISTS [ActivacionesSistema];");

        // Leaf tables go first. AsistenciaEstudiantes references Cursos and Estudiantes, and both
        // are dropped further down.
        migrationBuilder.DropTable(
            name: "AsistenciaEstudiantes");

        migrationBuilder.DropTable(
            name: "AuditoriaSistema");

        migrationBuilder.DropTable(
            name: "BibliotecaMultas");

        migrationBuilder.DropTable(
            name: "CajaMovimientos");

        // Calificaciones references Evaluaciones, so it has to go before Evaluaciones is dropped
        // further down.
        migrationBuilder.DropTable(
            name: "Calificaciones");

        migrationBuilder.DropTable(
            name: "Calificaciones_Escalas");

        // Dropped before Calificaciones_Competencias, which its only foreign key references.
        migrationBuilder.DropTable(
            name: "Calificaciones_Indicadores");

        migrationBuilder.DropTable(
            name: "Configuraciones");

        migrationBuilder.DropTable(
            name: "ConfiguracionSistema");

        // Contratos references Empleados, which can be dropped only after this table and the other
        // employee dependents are gone.
        migrationBuilder.DropTable(
            name: "Contratos");

        migrationBuilder.DropTable(
            name: "CuentasPorPagar");

        migrationBuilder.DropTable(
            name: "Egresos");

        migrationBuilder.DropTable(
            name: "EnfermeriaAlergias");

        // EnfermeriaEmergencias references ConsultasMedicas and Estudiantes, both dropped later.
        migrationBuilder.DropTable(
            name: "EnfermeriaEmergencias");

        migrationBuilder.DropTable(
            name: "EnfermeriaInventario");

        migrationBuilder.DropTable(
            name: "EnfermeriaMedicamentos");

        // IF EXISTS, like ActivacionesSistema: this statement succeeds even if the table is
        // already gone.
        migrationBuilder.Sql("DROP TABLE IF EXISTS [EsquemaVersiones];");

        migrationBuilder.DropTable(
            name: "EstudianteTutores");

        migrationBuilder.DropTable(
            name: "ExpedientesMedicos");

        // FacturaDetalles references both Facturas and ConceptosPago, so both are dropped after
        // it.
        migrationBuilder.DropTable(
            name: "FacturaDetalles");

        migrationBuilder.DropTable(
            name: "Ingresos");

        // Inscripciones references Estudiantes, PeriodosEscolares, Grados and Secciones, all of
        // which are dropped later.
        migrationBuilder.DropTable(
            name: "Inscripciones");

        // IF EXISTS, so a missing InstalacionesSistema table does not stop the rollback.
        migrationBuilder.Sql("DROP TABLE IF EXISTS [InstalacionesSistema];");

        // IF EXISTS, so a missing LicenciasSistema table does not stop the rollback.
        migrationBuilder.Sql("DROP TABLE IF EXISTS [LicenciasSistema];");

        // NominaDetalles goes before Nominas and Empleados, the two tables it references.
        migrationBuilder.DropTable(
            name: "NominaDetalles");

        migrationBuilder.DropTable(
            name: "Notificaciones");

        // Pagos has to go before Facturas, or the drop of Facturas would fail on
        // FK_Pagos_Facturas_FacturaId.
        migrationBuilder.DropTable(
            name: "Pagos");

        migrationBuilder.DropTable(
            name: "ReportesGenerados");

        // RolPermisos goes before Roles and Permisos, which are dropped later.
        migrationBuilder.DropTable(
            name: "RolPermisos");

        // The RRHH_ tables all reference Empleados, so these IF EXISTS drops come before Empleados
        // is dropped.
        migrationBuilder.Sql("DROP TABLE IF EXISTS [RRHH_Asistencias];");

        migrationBuilder.Sql("DROP TABLE IF EXISTS [RRHH_CapacitacionesDesarrollo];");

        migrationBuilder.Sql("DROP TABLE IF EXISTS [RRHH_DocumentosPersonal];");

        migrationBuilder.Sql("DROP TABLE IF EXISTS [RRHH_EvaluacionesControl];");

        migrationBuilder.Sql("DROP TABLE IF EXISTS [RRHH_ExpedientesPersonal];");

        migrationBuilder.Sql("DROP TABLE IF EXISTS [RRHH_HistorialLaboral];");

        migrationBuilder.Sql("DROP TABLE IF EXISTS [RRHH_LicenciasControl];");

        migrationBuilder.Sql("DROP TABLE IF EXISTS [RRHH_PermisosControl];");

        migrationBuilder.Sql("DROP TABLE IF EXISTS [RRHH_SancionesControl];");

        migrationBuilder.Sql("DROP TABLE IF EXISTS [RRHH_VacacionesControl];");

        // RutaEstudiantes references Rutas and Estudiantes, both dropped later.
        migrationBuilder.DropTable(
            name: "RutaEstudiantes");

        // IF EXISTS, and before Estudiantes and PeriodosEscolares, the two tables
        // SolicitudesInscripcion references.
        migrationBuilder.Sql("DROP TABLE IF EXISTS [SolicitudesInscripcion];");

        migrationBuilder.DropTable(
            name: "TransporteIncidencias");

        migrationBuilder.DropTable(
            name: "TransporteMantenimientos");

        // UsuarioRoles goes before Roles and Usuarios, both dropped later.
        migrationBuilder.DropTable(
            name: "UsuarioRoles");

        // PrestamosLibros is dropped after BibliotecaMultas, which references it, and before
        // Libros, Empleados and Estudiantes, which it references.
        migrationBuilder.DropTable(
            name: "PrestamosLibros");

        // Evaluaciones is dropped after Calificaciones and before CursoMaterias and
        // TiposEvaluacion.
        migrationBuilder.DropTable(
            name: "Evaluaciones");

        migrationBuilder.DropTable(
            name: "Calificaciones_Competencias");

        // ConsultasMedicas is dropped after EnfermeriaEmergencias and before Estudiantes and
        // Usuarios.
        migrationBuilder.DropTable(
            name: "ConsultasMedicas");

        migrationBuilder.DropTable(
            name: "Tutores");

        migrationBuilder.DropTable(
            name: "ConceptosPago");

        // Nominas is dropped after NominaDetalles and before Usuarios, which both of its keys
        // reference.
        migrationBuilder.DropTable(
            name: "Nominas");

        // By now Pagos and FacturaDetalles are gone, so nothing references Facturas any more.
        migrationBuilder.DropTable(
            name: "Facturas");

        migrationBuilder.DropTable(
            name: "Permisos");

        // Rutas is dropped after RutaEstudiantes and TransporteIncidencias and before Choferes and
        // Vehiculos.
        migrationBuilder.DropTable(
            name: "Rutas");

        migrationBuilder.DropTable(
            name: "Roles");

        // Every table that references Empleados has been dropped above, so Empleados can go, and
        // Cargos and Departamentos follow.
        migrationBuilder.DropTable(
            name: "Empleados");

        migrationBuilder.DropTable(
            name: "Libros");

        // CursoMaterias is dropped after Evaluaciones and before Cursos, Docentes and Materias.
        migrationBuilder.DropTable(
            name: "CursoMaterias");

        migrationBuilder.DropTable(
            name: "TiposEvaluacion");

        // By this point each of the thirteen foreign keys that reference Estudiantes has been
        // dropped with its table.
        migrationBuilder.DropTable(
            name: "Estudiantes");

        // The tables that reference Usuarios are gone, so Usuarios can be dropped, with
        // Instituciones after it.
        migrationBuilder.DropTable(
            name: "Usuarios");

        migrationBuilder.DropTable(
            name: "Choferes");

        migrationBuilder.DropTable(
            name: "Vehiculos");

        // Cargos follows Empleados and comes before Departamentos, which it references.
        migrationBuilder.DropTable(
            name: "Cargos");

        migrationBuilder.DropTable(
            name: "Autores");

        migrationBuilder.DropTable(
            name: "CategoriasLibros");

        // Cursos is dropped after CursoMaterias and AsistenciaEstudiantes and before Secciones,
        // Grados and PeriodosEscolares.
        migrationBuilder.DropTable(
            name: "Cursos");

        migrationBuilder.DropTable(
            name: "Docentes");

        migrationBuilder.DropTable(
            name: "Materias");

        // Instituciones follows Usuarios, the only table whose foreign key references it.
        migrationBuilder.DropTable(
            name: "Instituciones");

        migrationBuilder.DropTable(
            name: "Departamentos");

        migrationBuilder.DropTable(
            name: "PeriodosEscolares");

        // Secciones is dropped after Cursos and Inscripciones, the two tables that reference it.
        migrationBuilder.DropTable(
            name: "Secciones");

        migrationBuilder.DropTable(
            name: "Grados");

        // NivelesAcademicos goes last, because Grados, dropped just above, is the only table that
        // references it.
        migrationBuilder.DropTable(
            name: "NivelesAcademicos");
    }
}
