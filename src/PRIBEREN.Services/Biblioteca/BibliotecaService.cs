/*
 * Runs the library module: it lists books, open loans, returns, categories, authors and fines, and
 * it records changes to them. Each public method checks permissions first through DemandRead or
 * DemandWrite. Each write method follows the same sequence: validate the input, open a
 * serializable transaction, load and check the rows, change the tracked entities, save, add an
 * audit row, save again, then commit. Any exception rolls the transaction back and rethrows. Both
 * return overloads pass through RegistrarDevolucionCoreAsync, which restocks the book and may
 * create or reset a late-return fine, all within the caller's transaction.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.Services;

/// <summary>
/// Holds no state of its own beyond the three injected collaborators, so all writes go through the
/// one shared context and its change tracker.
/// </summary>
public sealed class BibliotecaService
{
    /// <summary>
    /// Shared by every method; the get-or-create helpers only add entities here and rely on the
    /// caller's SaveChangesAsync to persist them.
    /// </summary>
    private readonly PriberenDbContext _context;
    private readonly WriteAccessGuard _writeGuard;
    /// <summary>
    /// Supplies the permission check and the UsuarioId stamped on fines and audit rows.
    /// </summary>
    private readonly CurrentUserSession _session;

    public BibliotecaService(
        PriberenDbContext context,
        WriteAccessGuard writeGuard,
        CurrentUserSession session)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(writeGuard);
        ArgumentNullException.ThrowIfNull(session);
        _context = context;
        _writeGuard = writeGuard;
        _session = session;
    }

    public async Task<BibliotecaModuloDto> ObtenerAsync()
    {
        // Reading only needs the BIBLIOTECA_ADMIN permission, not the write guard.
        DemandRead();
        // Retired books (Estado "Eliminado") are left out of the list, but their loans and fines
        // are still loaded below.
        var libros = await _context.Libros.AsNoTracking()
            .Include(x => x.Autor).Include(x => x.CategoriaLibro)
            .Where(x => x.Estado != "Eliminado").OrderBy(x => x.Titulo).ToListAsync();
        // Loans are loaded once and split in memory: rows with no real return date become
        // Prestamos, and the rest become Devoluciones.
        var prestamos = await _context.PrestamosLibros.AsNoTracking()
            .Include(x => x.Libro).Include(x => x.Estudiante).Include(x => x.Empleado)
            .OrderByDescending(x => x.FechaPrestamo).ThenByDescending(x => x.PrestamoLibroId).ToListAsync();
        var categorias = await _context.CategoriasLibros.AsNoTracking()
            .OrderBy(x => x.Nombre).ToListAsync();
        var autores = await _context.Autores.AsNoTracking()
            .OrderBy(x => x.Nombre).ToListAsync();
        // A fine's reader can come from its own student or employee, or from the linked loan's
        // reader, so both paths are included for MapMulta.
        var multas = await _context.BibliotecaMultas.AsNoTracking()
            .Include(x => x.Estudiante)
            .Include(x => x.Empleado)
            .Include(x => x.PrestamoLibro).ThenInclude(x => x!.Estudiante)
            .Include(x => x.PrestamoLibro).ThenInclude(x => x!.Empleado)
            .OrderByDescending(x => x.FechaRegistroUtc)
            .ThenByDescending(x => x.BibliotecaMultaId)
            .ToListAsync();
        return new BibliotecaModuloDto
        {
            Libros = libros.Select(MapLibro).ToList(),
            Prestamos = prestamos.Where(x => x.FechaDevolucionReal == null).Select(MapPrestamo).ToList(),
            Devoluciones = prestamos.Where(x => x.FechaDevolucionReal != null).Select(MapDevolucion).ToList(),
            Categorias = categorias.Select(MapCategoria).ToList(),
            Autores = autores.Select(MapAutor).ToList(),
            Multas = multas.Select(MapMulta).ToList()
        };
    }

    public async Task GuardarLibroAsync(BibliotecaLibroDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        // Argument checks and text validation run before the transaction, so bad input never opens
        // one.
        DemandWrite();
        var titulo = LibraryIntegrityRules.RequireText(dto.Titulo, nameof(dto.Titulo), 300);
        var autorNombre = LibraryIntegrityRules.RequireText(dto.Autor, nameof(dto.Autor), 200);
        var categoriaNombre = LibraryIntegrityRules.RequireText(dto.Categoria, nameof(dto.Categoria), 150);
        // The ISBN is upper-cased before both the duplicate check and the save, so stored ISBNs
        // are compared in that form.
        var isbn = LibraryIntegrityRules.RequireText(dto.ISBN, nameof(dto.ISBN), 30).ToUpperInvariant();
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            // A non-positive id skips the lookup, so libro stays null and a new book is created
            // below.
            var libro = dto.LibroId > 0
                ? await _context.Libros.FirstOrDefaultAsync(x => x.LibroId == dto.LibroId)
                : null;
            // A clash with a retired book or with the book being edited is not a duplicate.
            var duplicate = await _context.Libros.FirstOrDefaultAsync(x => x.ISBN == isbn && x.Estado != "Eliminado" && x.LibroId != dto.LibroId);
            if (duplicate is not null) throw new InvalidOperationException("Ya existe un libro activo con el ISBN indicado.");
            // Counts the copies out on open loans, so the inventory check can weigh the new totals
            // against them; a new book has none.
            var claimedCopies = libro is null ? 0 : await _context.PrestamosLibros.CountAsync(
                x => x.LibroId == libro.LibroId && x.FechaDevolucionReal == null);
            LibraryIntegrityRules.ValidateInventory(dto.CantidadTotal, dto.CantidadDisponible, claimedCopies);
            // A new author or category is only added to the context here and is written by the
            // SaveChangesAsync below, together with the book.
            var autor = await ObtenerOCrearAutorAsync(autorNombre);
            var categoria = await ObtenerOCrearCategoriaAsync(categoriaNombre);
            var accion = libro is null ? "Registrar libro" : "Actualizar libro";
            if (libro is null)
            {
                libro = new Libro();
                _context.Libros.Add(libro);
            }
            libro.Titulo = titulo;
            libro.ISBN = isbn;
            libro.Autor = autor;
            libro.CategoriaLibro = categoria;
            libro.CantidadTotal = dto.CantidadTotal;
            libro.CantidadDisponible = dto.CantidadDisponible;
            // Estado is always recomputed from the available count, which replaces any earlier
            // state. For example, 0 available gives "Agotado", and 3 gives "Disponible".
            libro.Estado = dto.CantidadDisponible > 0 ? "Disponible" : "Agotado";
            // The first save lets a store-generated LibroId be filled in before it is written into
            // the audit row. The second save persists that audit row.
            await _context.SaveChangesAsync();
            AddAudit("Libros", accion, libro.LibroId, $"ISBN={isbn}; Total={libro.CantidadTotal}; Disponible={libro.CantidadDisponible}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            // Rolls back both saves, including any author or category created for this book.
            await transaction.RollbackAsync();
            throw;
        }
    }

    public async Task EliminarLibroAsync(int libroId)
    {
        // Ids of zero or below are rejected before any permission or database work.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(libroId);
        DemandWrite();
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            var libro = await _context.Libros.FirstOrDefaultAsync(x => x.LibroId == libroId) ?? throw new InvalidOperationException("El libro seleccionado no existe.");
            // Retiring is blocked while any copy is out, so no open loan ever points at a retired
            // book.
            if (await _context.PrestamosLibros.AnyAsync(x => x.LibroId == libroId && x.FechaDevolucionReal == null))
            {
                throw new InvalidOperationException("No se puede retirar un libro mientras tenga préstamos activos.");
            }
            // A soft delete: the row stays, its state hides it from lookups and lists, and its
            // available count is zeroed. One save is enough because the id already exists.
            libro.Estado = "Eliminado";
            libro.CantidadDisponible = 0;
            AddAudit("Libros", "Retirar libro", libro.LibroId, "ISBN=" + libro.ISBN);
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    public async Task RegistrarPrestamoAsync(BibliotecaPrestamoDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        DemandWrite();
        // Loan dates are checked before the transaction opens.
        LibraryIntegrityRules.ValidateLoanDates(dto.FechaPrestamo, dto.FechaVencimiento);
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            // Both lookups throw when nothing matches, so the code below always has a book and
            // exactly one reader (student or employee).
            var libro = await ObtenerLibroRequeridoAsync(dto.Libro);
            var (estudiante, empleado) = await ObtenerLectorRequeridoAsync(dto.Lector);
            if (libro.CantidadDisponible <= 0)
            {
                throw new InvalidOperationException("El libro seleccionado no tiene ejemplares disponibles.");
            }
            // Prevents the same reader from holding two open loans of one title. Only the side
            // that matched (student or employee) takes part in the comparison.
            var yaPrestado = await _context.PrestamosLibros.AnyAsync(x =>
                x.LibroId == libro.LibroId && x.FechaDevolucionReal == null &&
                ((estudiante != null && x.EstudianteId == estudiante.EstudianteId) ||
                 (empleado != null && x.EmpleadoId == empleado.EmpleadoId)));
            if (yaPrestado)
            {
                throw new InvalidOperationException("El lector ya posee un préstamo activo de este libro.");
            }
            // The stock check above guarantees the count is at least 1 here. For example, 1
            // becomes 0 and the book turns "Agotado".
            libro.CantidadDisponible--;
            libro.Estado = libro.CantidadDisponible > 0 ? "Disponible" : "Agotado";
            // Dates are stored without their time part. The reader is linked by id only, so the
            // entities are passed to NombreLector explicitly for the audit text.
            var prestamo = new PrestamoLibro
            {
                LibroId = libro.LibroId,
                EstudianteId = estudiante?.EstudianteId,
                EmpleadoId = empleado?.EmpleadoId,
                FechaPrestamo = dto.FechaPrestamo.Date,
                FechaDevolucionEsperada = dto.FechaVencimiento.Date,
                Estado = "Prestado"
            };
            _context.PrestamosLibros.Add(prestamo);
            // Saved first so that PrestamoLibroId is available to the audit row.
            await _context.SaveChangesAsync();
            AddAudit("PrestamosLibros", "Registrar préstamo", prestamo.PrestamoLibroId, $"LibroId={libro.LibroId}; Lector={NombreLector(prestamo, estudiante, empleado)}; Vence={dto.FechaVencimiento:yyyy-MM-dd}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    public async Task RegistrarDevolucionAsync(int prestamoLibroId, DateTime fecha)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(prestamoLibroId);
        DemandWrite();
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            // Libro must be included, because the core method updates its stock and fails when it
            // is missing.
            var prestamo = await _context.PrestamosLibros
                .Include(x => x.Libro).Include(x => x.Estudiante).Include(x => x.Empleado)
                .FirstOrDefaultAsync(x => x.PrestamoLibroId == prestamoLibroId)
                ?? throw new InvalidOperationException("El préstamo seleccionado no existe.");
            await RegistrarDevolucionCoreAsync(prestamo, fecha);
            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Returns a loan identified by free text instead of by id. The book text and reader text must
    /// each point to exactly one open loan.
    /// </summary>
    public async Task RegistrarDevolucionAsync(string libroTexto, string lectorTexto, DateTime fecha)
    {
        DemandWrite();
        var libro = LibraryIntegrityRules.RequireText(libroTexto, nameof(libroTexto), 300);
        var lector = LibraryIntegrityRules.RequireText(lectorTexto, nameof(lectorTexto), 250);
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            // The database filter keeps only open loans whose title or ISBN equals the text
            // exactly.
            var candidatos = await _context.PrestamosLibros
                .Include(x => x.Libro).Include(x => x.Estudiante).Include(x => x.Empleado)
                .Where(x => x.FechaDevolucionReal == null && x.Libro != null &&
                            (x.Libro.Titulo == libro || x.Libro.ISBN == libro))
                .ToListAsync();
            // Reader matching runs in memory because it calls NombreLector. It accepts the full
            // name, the student code or the employee code, ignoring case.
            candidatos = candidatos.Where(x =>
                string.Equals(NombreLector(x), lector, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(x.Estudiante?.CodigoEstudiante, lector, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(x.Empleado?.CodigoEmpleado, lector, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (candidatos.Count == 0)
                throw new InvalidOperationException("No existe un préstamo activo que coincida exactamente con el libro y el lector.");
            // Ambiguity is refused rather than guessed, so the caller has to fall back to the id
            // overload.
            if (candidatos.Count > 1)
                throw new InvalidOperationException("Existe más de un préstamo coincidente. Seleccione el préstamo específico en el listado.");
            await RegistrarDevolucionCoreAsync(candidatos[0], fecha);
            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    public async Task GuardarCategoriaAsync(int categoriaLibroId, string nombre, string? descripcion, bool activa)
    {
        DemandWrite();
        var normalizedName = LibraryIntegrityRules.RequireText(nombre, nameof(nombre), 150);
        // A null description is stored as an empty string, after trimming, and is capped at 500
        // characters.
        var normalizedDescription = (descripcion ?? string.Empty).Trim();
        if (normalizedDescription.Length > 500) throw new ArgumentException("La descripción no puede superar 500 caracteres.", nameof(descripcion));
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            // The name must be unique across all categories, active or not, excluding the category
            // being edited.
            if (await _context.CategoriasLibros.FirstOrDefaultAsync(x => x.Nombre == normalizedName && x.CategoriaLibroId != categoriaLibroId) is not null)
                throw new InvalidOperationException("Ya existe una categoría con ese nombre.");
            // Unlike books, a positive id that matches nothing is an error and never creates a new
            // row.
            var categoria = categoriaLibroId > 0
                ? await _context.CategoriasLibros.FirstOrDefaultAsync(x => x.CategoriaLibroId == categoriaLibroId)
                    ?? throw new InvalidOperationException("La categoría seleccionada no existe.")
                : new CategoriaLibro();
            if (categoriaLibroId == 0) _context.CategoriasLibros.Add(categoria);
            categoria.Nombre = normalizedName;
            categoria.Descripcion = normalizedDescription;
            categoria.Activo = activa;
            await _context.SaveChangesAsync();
            // The action label depends on whether the id was 0, matching the branch above that
            // added the new category.
            AddAudit("CategoriasLibros", categoriaLibroId == 0 ? "Registrar categoría" : "Actualizar categoría",
                categoria.CategoriaLibroId, $"Nombre={categoria.Nombre}; Activa={categoria.Activo}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch { await transaction.RollbackAsync(); throw; }
    }

    public async Task GuardarAutorAsync(int autorId, string nombre, string nacionalidad, string especialidad)
    {
        DemandWrite();
        // All three author fields are required, with length caps of 200, 80 and 150.
        var normalizedName = LibraryIntegrityRules.RequireText(nombre, nameof(nombre), 200);
        var normalizedNationality = LibraryIntegrityRules.RequireText(nacionalidad, nameof(nacionalidad), 80);
        var normalizedSpecialty = LibraryIntegrityRules.RequireText(especialidad, nameof(especialidad), 150);
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            // Author names are unique. The get-or-create lookup in GuardarLibroAsync relies on
            // finding a single author per name.
            if (await _context.Autores.FirstOrDefaultAsync(x => x.Nombre == normalizedName && x.AutorId != autorId) is not null)
                throw new InvalidOperationException("Ya existe un autor con ese nombre.");
            // A positive id must exist; an id of 0 creates a new author, which is added to the
            // context below.
            var autor = autorId > 0
                ? await _context.Autores.FirstOrDefaultAsync(x => x.AutorId == autorId)
                    ?? throw new InvalidOperationException("El autor seleccionado no existe.")
                : new Autor();
            if (autorId == 0) _context.Autores.Add(autor);
            autor.Nombre = normalizedName;
            autor.Nacionalidad = normalizedNationality;
            autor.Especialidad = normalizedSpecialty;
            await _context.SaveChangesAsync();
            AddAudit("Autores", autorId == 0 ? "Registrar autor" : "Actualizar autor",
                autor.AutorId, $"Nombre={autor.Nombre}; Nacionalidad={autor.Nacionalidad}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch { await transaction.RollbackAsync(); throw; }
    }

    public async Task GuardarMultaAsync(BibliotecaMultaDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        DemandWrite();
        var lectorTexto = LibraryIntegrityRules.RequireText(dto.Lector, nameof(dto.Lector), 250);
        var motivo = LibraryIntegrityRules.RequireText(dto.Motivo, nameof(dto.Motivo), 500);
        // Zero and negative amounts are rejected. The state is normalized by LibraryIntegrityRules
        // before any database work.
        if (dto.Monto <= 0)
            throw new ArgumentOutOfRangeException(nameof(dto), dto.Monto, "El monto debe ser mayor que cero.");
        var estado = LibraryIntegrityRules.NormalizeFineState(dto.Estado);
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        try
        {
            // The reader is resolved again on every save, so editing a fine can move it to a
            // different student or employee.
            var (estudiante, empleado) = await ObtenerLectorRequeridoAsync(lectorTexto);
            // A new fine gets its sequential code, its UTC registration time and the current user.
            // An existing fine keeps its code and registration time.
            var multa = dto.BibliotecaMultaId > 0
                ? await _context.BibliotecaMultas.FirstOrDefaultAsync(x => x.BibliotecaMultaId == dto.BibliotecaMultaId)
                    ?? throw new InvalidOperationException("La multa seleccionada no existe.")
                : new BibliotecaMulta
                {
                    Codigo = await GenerarCodigoMultaAsync(),
                    FechaRegistroUtc = DateTime.UtcNow,
                    UsuarioId = _session.UsuarioId
                };
            var accion = dto.BibliotecaMultaId > 0 ? "Actualizar multa" : "Registrar multa";
            if (dto.BibliotecaMultaId <= 0) _context.BibliotecaMultas.Add(multa);
            multa.EstudianteId = estudiante?.EstudianteId;
            multa.EmpleadoId = empleado?.EmpleadoId;
            multa.Motivo = motivo;
            // Rounds half away from zero to two decimals. For example, 12.345 becomes 12.35, and
            // 12.344 becomes 12.34.
            multa.Monto = decimal.Round(dto.Monto, 2, MidpointRounding.AwayFromZero);
            multa.Estado = estado;
            // An existing payment time is kept when a paid fine is saved again, a new one is
            // stamped the first time it becomes "Pagada", and any other state clears it.
            multa.FechaPagoUtc = estado == "Pagada" ? multa.FechaPagoUtc ?? DateTime.UtcNow : null;
            multa.UsuarioId = _session.UsuarioId;
            await _context.SaveChangesAsync();
            AddAudit("BibliotecaMultas", accion, multa.BibliotecaMultaId,
                $"Código={multa.Codigo}; Monto={multa.Monto:F2}; Estado={multa.Estado}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            await transaction.RollbackAsync();
            throw new InvalidOperationException("La multa fue modificada por otro usuario. Recargue la información.");
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Shared by both return overloads. It saves but never commits, so the caller's transaction
    /// decides the outcome.
    /// </summary>
    private async Task RegistrarDevolucionCoreAsync(PrestamoLibro prestamo, DateTime fecha)
    {
        // A loan can be returned only once, and this check keeps the stock from being restored
        // twice.
        if (prestamo.FechaDevolucionReal != null)
            throw new InvalidOperationException("El préstamo ya fue devuelto.");
        var libro = prestamo.Libro ?? throw new InvalidOperationException("El préstamo no conserva un libro válido.");
        LibraryIntegrityRules.ValidateReturnDate(prestamo.FechaPrestamo, fecha);
        // Only the date part of the return is stored. The fee below is computed from the full
        // value passed in.
        prestamo.FechaDevolucionReal = fecha.Date;
        prestamo.Estado = "Devuelto";
        // Restocking is capped at the total. For example, with a total of 3 and 3 available, the
        // count stays 3 instead of becoming 4.
        libro.CantidadDisponible = Math.Min(libro.CantidadTotal, libro.CantidadDisponible + 1);
        libro.Estado = libro.CantidadDisponible > 0 ? "Disponible" : "Agotado";
        var lateFee = LibraryIntegrityRules.CalculateLateFee(prestamo.FechaDevolucionEsperada, fecha);
        // Only a positive fee touches fines. An on-time return leaves any existing fine for this
        // loan unchanged.
        if (lateFee > 0)
        {
            // At most one fine per loan is reused. An existing fine is overwritten with the new
            // amount and set back to "Pendiente", which clears any payment time.
            var multa = await _context.BibliotecaMultas
                .FirstOrDefaultAsync(x => x.PrestamoLibroId == prestamo.PrestamoLibroId);
            if (multa is null)
            {
                multa = new BibliotecaMulta
                {
                    Codigo = await GenerarCodigoMultaAsync(),
                    PrestamoLibroId = prestamo.PrestamoLibroId,
                    EstudianteId = prestamo.EstudianteId,
                    EmpleadoId = prestamo.EmpleadoId,
                    FechaRegistroUtc = DateTime.UtcNow,
                    UsuarioId = _session.UsuarioId
                };
                _context.BibliotecaMultas.Add(multa);
            }
            multa.Motivo = "Retraso en devolución";
            multa.Monto = lateFee;
            multa.Estado = "Pendiente";
            multa.FechaPagoUtc = null;
            multa.UsuarioId = _session.UsuarioId;
        }
        // The first save persists the loan, book and fine changes. The second save persists the
        // audit row that names the late condition and the fee.
        await _context.SaveChangesAsync();
        AddAudit("PrestamosLibros", "Registrar devolución", prestamo.PrestamoLibroId,
            $"Fecha={fecha:yyyy-MM-dd}; Condición={(lateFee > 0 ? "Con retraso" : "A tiempo")}; Multa={lateFee:F2}");
        await _context.SaveChangesAsync();
    }

    private async Task<Libro> ObtenerLibroRequeridoAsync(string valor)
    {
        var texto = LibraryIntegrityRules.RequireText(valor, nameof(valor), 300);
        // Matches the exact title or the ISBN among books that are not retired, and returns the
        // first match.
        return await _context.Libros.FirstOrDefaultAsync(x => x.Estado != "Eliminado" && (x.Titulo == texto || x.ISBN == texto))
            ?? throw new InvalidOperationException("El libro indicado no existe o fue retirado.");
    }

    /// <summary>
    /// Students are searched first, then employees. Exactly one side of the returned pair is
    /// non-null, and inactive records are skipped.
    /// </summary>
    private async Task<(Estudiante? Estudiante, Empleado? Empleado)> ObtenerLectorRequeridoAsync(string valor)
    {
        var texto = LibraryIntegrityRules.RequireText(valor, nameof(valor), 250);
        // The full-name match needs "Nombres Apellidos" joined by a single space, exactly as the
        // text was given.
        var estudiante = await _context.Estudiantes.FirstOrDefaultAsync(x => x.Activo && (x.CodigoEstudiante == texto || x.Nombres + " " + x.Apellidos == texto));
        if (estudiante != null) return (estudiante, null);
        var empleado = await _context.Empleados.FirstOrDefaultAsync(x => x.Activo && (x.CodigoEmpleado == texto || x.Nombres + " " + x.Apellidos == texto));
        if (empleado != null) return (null, empleado);
        throw new InvalidOperationException("El lector no existe o no está activo en Estudiantes o Recursos Humanos.");
    }

    private async Task<Autor> ObtenerOCrearAutorAsync(string nombre)
    {
        var autor = await _context.Autores.FirstOrDefaultAsync(x => x.Nombre == nombre);
        if (autor != null) return autor;
        // A new author gets fixed defaults for nationality and specialty, which can later be
        // edited through GuardarAutorAsync.
        autor = new Autor { Nombre = nombre, Nacionalidad = "Nacional", Especialidad = "General" };
        _context.Autores.Add(autor);
        return autor;
    }

    private async Task<CategoriaLibro> ObtenerOCrearCategoriaAsync(string nombre)
    {
        var categoria = await _context.CategoriasLibros.FirstOrDefaultAsync(x => x.Nombre == nombre);
        if (categoria != null)
        {
            // An existing inactive category blocks the book save instead of being reactivated.
            if (!categoria.Activo)
                throw new InvalidOperationException("La categoría indicada se encuentra inactiva.");
            return categoria;
        }
        // New categories created from a book are active and have an empty description.
        categoria = new CategoriaLibro { Nombre = nombre, Descripcion = string.Empty, Activo = true };
        _context.CategoriasLibros.Add(categoria);
        return categoria;
    }

    private async Task<string> GenerarCodigoMultaAsync()
    {
        // Reads every stored fine code so that NextSequentialCode can pick the next one with the
        // "MUL-" prefix. Inside the callers' serializable transaction, concurrent code generation
        // is serialized.
        var existingCodes = await _context.BibliotecaMultas.Select(x => x.Codigo).ToListAsync();
        return EntityCodeGenerator.NextSequentialCode(
            "MUL-",
            existingCodes,
            4);
    }

    private void DemandRead()
    {
        if (!_session.HasPermission("BIBLIOTECA_ADMIN"))
            throw new UnauthorizedAccessException("No tiene permiso para consultar Biblioteca.");
    }

    /// <summary>
    /// Writing requires the read permission as well, and WriteAccessGuard then applies its own
    /// check.
    /// </summary>
    private void DemandWrite()
    {
        DemandRead();
        _writeGuard.DemandWriteAccess();
    }

    /// <summary>
    /// Only queues the audit entity. Each caller runs a SaveChangesAsync afterwards, or the row is
    /// never written.
    /// </summary>
    private void AddAudit(string table, string action, object recordId, string detail)
    {
        // The audit time uses local time, while fines use UTC. RegistroId is converted with the
        // invariant culture.
        _context.AuditoriaSistema.Add(new AuditoriaSistema
        {
            UsuarioId = _session.UsuarioId,
            Modulo = "Biblioteca",
            Accion = action,
            TablaAfectada = table,
            RegistroId = Convert.ToString(recordId, CultureInfo.InvariantCulture),
            ValorNuevo = detail,
            Equipo = Environment.MachineName,
            Fecha = DateTime.Now
        });
    }

    /// <summary>
    /// Display codes pad the id to at least four digits. For example, 7 gives "LIB-0007", and 12345
    /// gives "LIB-12345".
    /// </summary>
    private static BibliotecaLibroDto MapLibro(Libro libro) => new()
    {
        LibroId = libro.LibroId,
        Codigo = "LIB-" + libro.LibroId.ToString("0000", CultureInfo.InvariantCulture),
        Titulo = libro.Titulo,
        Autor = libro.Autor?.Nombre ?? string.Empty,
        Categoria = libro.CategoriaLibro?.Nombre ?? string.Empty,
        ISBN = libro.ISBN ?? string.Empty,
        CantidadTotal = libro.CantidadTotal,
        CantidadDisponible = libro.CantidadDisponible,
        Estado = libro.Estado
    };

    private static BibliotecaPrestamoDto MapPrestamo(PrestamoLibro prestamo) => new()
    {
        PrestamoLibroId = prestamo.PrestamoLibroId,
        Codigo = "PRE-" + prestamo.PrestamoLibroId.ToString("0000", CultureInfo.InvariantCulture),
        Libro = prestamo.Libro?.Titulo ?? string.Empty,
        Lector = NombreLector(prestamo),
        FechaPrestamo = prestamo.FechaPrestamo,
        FechaVencimiento = prestamo.FechaDevolucionEsperada ?? prestamo.FechaPrestamo.AddDays(7),
        Estado = prestamo.FechaDevolucionEsperada.HasValue && prestamo.FechaDevolucionEsperada.Value.Date < DateTime.Today ? "Vencido" : "Activo"
    };

    /// <summary>
    /// The return code reuses the loan id. For example, loan 12 becomes "DEV-0012".
    /// </summary>
    private static BibliotecaDevolucionDto MapDevolucion(PrestamoLibro prestamo) => new()
    {
        Codigo = "DEV-" + prestamo.PrestamoLibroId.ToString("0000", CultureInfo.InvariantCulture),
        Libro = prestamo.Libro?.Titulo ?? string.Empty,
        Lector = NombreLector(prestamo),
        Fecha = prestamo.FechaDevolucionReal ?? DateTime.Today,
        Condicion = prestamo.FechaDevolucionEsperada.HasValue && (prestamo.FechaDevolucionReal ?? DateTime.Today).Date > prestamo.FechaDevolucionEsperada.Value.Date ? "Con Retraso" : "A Tiempo"
    };

    private static BibliotecaCategoriaDto MapCategoria(CategoriaLibro categoria) => new()
    {
        CategoriaLibroId = categoria.CategoriaLibroId,
        Codigo = "CAT-" + categoria.CategoriaLibroId.ToString("0000", CultureInfo.InvariantCulture),
        Nombre = categoria.Nombre,
        Descripcion = categoria.Descripcion ?? string.Empty,
        Estado = categoria.Activo ? "Activa" : "Inactiva"
    };

    private static BibliotecaAutorDto MapAutor(Autor autor) => new()
    {
        AutorId = autor.AutorId,
        Codigo = "AUT-" + autor.AutorId.ToString("0000", CultureInfo.InvariantCulture),
        Nombre = autor.Nombre,
        Nacionalidad = autor.Nacionalidad,
        Especialidad = autor.Especialidad
    };

    private static BibliotecaMultaDto MapMulta(BibliotecaMulta multa)
    {
        static string nombre(string first, string last) => (first + " " + last).Trim();
        var estudiante = multa.Estudiante;
        var empleado = multa.Empleado;
        var prestamo = multa.PrestamoLibro;
        // The name comes from the fine's student first, then its employee, then the linked loan's
        // reader, and otherwise is empty.
        var lector = estudiante != null ? nombre(estudiante.Nombres, estudiante.Apellidos) :
            empleado != null ? nombre(empleado.Nombres, empleado.Apellidos) :
            prestamo != null ? NombreLector(prestamo) : string.Empty;
        return new BibliotecaMultaDto
        {
            BibliotecaMultaId = multa.BibliotecaMultaId,
            Codigo = multa.Codigo,
            Lector = lector,
            Motivo = multa.Motivo,
            Monto = multa.Monto,
            Estado = multa.Estado
        };
    }

    private static string NombreLector(PrestamoLibro prestamo)
        => NombreLector(prestamo, prestamo.Estudiante, prestamo.Empleado);

    /// <summary>
    /// The passed entities take priority over the loan's navigation properties. With no reader ids,
    /// the loan reads "Lector externo"; with an id but no loaded entity, it reads "Lector no
    /// disponible".
    /// </summary>
    private static string NombreLector(PrestamoLibro prestamo, Estudiante? estudiante, Empleado? empleado)
    {
        if (estudiante != null) return (estudiante.Nombres + " " + estudiante.Apellidos).Trim();
        if (empleado != null) return (empleado.Nombres + " " + empleado.Apellidos).Trim();
        return prestamo.EstudianteId == null && prestamo.EmpleadoId == null
            ? "Lector externo"
            : "Lector no disponible";
    }
}
