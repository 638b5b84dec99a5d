/*
 * Serves the transport module: one read returns routes, vehicles, drivers, active student names,
 * route assignments, maintenance records and incidents as a single DTO, and the write methods
 * create, update or deactivate each kind of record. Every write first checks permissions with
 * DemandWrite, validates and normalizes its text outside the database, then opens a serializable
 * transaction, resolves related records from free text such as a name, plate or licence, and
 * enforces uniqueness, capacity and "no active routes" rules. Changes are saved once so generated
 * keys exist, an audit row is added and saved, and the transaction is committed. Any exception
 * rolls the transaction back and propagates.
 */
using System.Data;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;

namespace PRIBEREN.Services;

/// <summary>
/// Keeps no state of its own beyond its three injected collaborators, so all calls on one instance
/// share one tracked database context and one user session.
/// </summary>
public sealed class TransporteService
{
    /// <summary>
    /// Every query and write goes through this context, and the write methods rely on its change
    /// tracking across their two SaveChangesAsync calls.
    /// </summary>
    private readonly PriberenDbContext _context;
    /// <summary>
    /// Consulted only from DemandWrite, after the read permission has passed.
    /// </summary>
    private readonly WriteAccessGuard _writeGuard;
    /// <summary>
    /// Supplies the permission check and the UsuarioId stamped on audit, maintenance and incident
    /// rows.
    /// </summary>
    private readonly CurrentUserSession _session;

    /// <summary>
    /// Rejects null dependencies here so the other methods can use the fields without checking
    /// them.
    /// </summary>
    public TransporteService(PriberenDbContext context, WriteAccessGuard writeGuard, CurrentUserSession session)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(writeGuard);
        ArgumentNullException.ThrowIfNull(session);
        _context = context;
        _writeGuard = writeGuard;
        _session = session;
    }

    /// <summary>
    /// Runs its queries one after another rather than in parallel, because a single EF Core context
    /// does not support concurrent operations. It then maps each list to DTOs in memory.
    /// </summary>
    public async Task<TransporteModuloDto> ObtenerAsync()
    {
        DemandRead();
        // The three includes let MapRuta name the driver and vehicle and count active assignments
        // without issuing further queries.
        var rutas = await _context.Rutas.AsNoTracking()
            .Include(x => x.Chofer)
            .Include(x => x.Vehiculo)
            .Include(x => x.RutaEstudiantes)
            .OrderBy(x => x.NombreRuta)
            .ToListAsync();
        var vehiculos = await _context.Vehiculos.AsNoTracking().OrderBy(x => x.Placa).ToListAsync();
        var choferes = await _context.Choferes.AsNoTracking().OrderBy(x => x.NombreCompleto).ToListAsync();
        // The display name is built and trimmed in the query, so a student with an empty surname
        // yields "Ana" rather than "Ana " with a trailing space.
        var estudiantesActivos = await _context.Estudiantes.AsNoTracking()
            .Where(x => x.Activo)
            .OrderBy(x => x.Nombres)
            .ThenBy(x => x.Apellidos)
            .Select(x => (x.Nombres + " " + x.Apellidos).Trim())
            .ToListAsync();
        // Ruta and Estudiante are included because MapAsignacion reads the route name and the
        // student's names from them.
        var asignaciones = await _context.RutaEstudiantes.AsNoTracking()
            .Include(x => x.Ruta)
            .Include(x => x.Estudiante)
            .OrderBy(x => x.Ruta.NombreRuta)
            .ThenBy(x => x.Estudiante.Nombres)
            .ToListAsync();
        // Newest dates come first, and records sharing a date are ordered by descending id.
        var mantenimientos = await _context.TransporteMantenimientos.AsNoTracking()
            .Include(x => x.Vehiculo)
            .OrderByDescending(x => x.Fecha)
            .ThenByDescending(x => x.TransporteMantenimientoId)
            .ToListAsync();
        var incidencias = await _context.TransporteIncidencias.AsNoTracking()
            .Include(x => x.Ruta)
            .OrderByDescending(x => x.Fecha)
            .ThenByDescending(x => x.TransporteIncidenciaId)
            .ToListAsync();

        return new TransporteModuloDto
        {
            EstudiantesActivos = estudiantesActivos,
            Rutas = rutas.Select(MapRuta).ToList(),
            Vehiculos = vehiculos.Select(MapVehiculo).ToList(),
            Conductores = choferes.Select(MapConductor).ToList(),
            Asignaciones = asignaciones.Select(MapAsignacion).ToList(),
            Mantenimientos = mantenimientos.Select(MapMantenimiento).ToList(),
            Incidencias = incidencias.Select(MapIncidencia).ToList()
        };
    }

    /// <summary>
    /// Creates a route when RutaId is zero or negative, otherwise updates the stored route with
    /// that id. Text and time validation runs before the transaction is opened.
    /// </summary>
    public async Task GuardarRutaAsync(TransporteRutaDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        DemandWrite();
        var nombre = TransportIntegrityRules.RequireText(dto.NombreRuta, nameof(dto.NombreRuta), 180);
        var estado = NormalizeRouteState(dto.Estado);
        var salida = TransportIntegrityRules.ParseTime(dto.HoraSalida, nameof(dto.HoraSalida));
        var regreso = TransportIntegrityRules.ParseTime(dto.HoraRegreso, nameof(dto.HoraRegreso));
        // Only identical times are rejected. For example, 07:00 and 07:00 fail, while a departure
        // later than the return passes this check.
        if (salida == regreso)
        {
            throw new ArgumentException("La hora de salida y regreso no pueden ser iguales.", nameof(dto));
        }

        // Serializable isolation keeps the duplicate-name and capacity reads in this transaction
        // consistent with the rows it writes before commit.
        await using var transaction = await _context.Database.BeginTransactionAsync(
            IsolationLevel.Serializable);
        try
        {
            // The driver is matched on full name or licence. The vehicle is matched on plate or on
            // brand plus model, trying the Placa text first and the Vehiculo text as an
            // alternative.
            var chofer = await ObtenerChoferRequeridoAsync(dto.Chofer);
            var vehiculo = await ObtenerVehiculoRequeridoAsync(dto.Placa, dto.Vehiculo);
            if (!chofer.Activo)
            {
                throw new InvalidOperationException("El conductor seleccionado se encuentra inactivo.");
            }

            // A vehicle counts as unusable if either its Activo flag is false or its Estado reads
            // "Inactivo".
            if (!vehiculo.Activo || vehiculo.Estado == "Inactivo")
            {
                throw new InvalidOperationException("El vehículo seleccionado se encuentra inactivo.");
            }

            // The edited route is excluded by id, so saving a route under its own current name
            // does not count as a duplicate.
            var duplicada = await _context.Rutas.FirstOrDefaultAsync(
                x => x.NombreRuta == nombre && x.RutaId != dto.RutaId);
            if (duplicada is not null)
            {
                throw new InvalidOperationException("Ya existe una ruta con ese nombre.");
            }

            Ruta ruta;
            string accion;
            if (dto.RutaId > 0)
            {
                // The assignments are loaded and tracked so the capacity count and the
                // deactivation loop below work on the same entities that get saved.
                ruta = await _context.Rutas.Include(x => x.RutaEstudiantes)
                    .FirstOrDefaultAsync(x => x.RutaId == dto.RutaId)
                    ?? throw new InvalidOperationException("La ruta seleccionada no existe.");
                accion = "Actualizar ruta";
            }
            else
            {
                // The new route is added to the context now, and its key is assigned by the first
                // SaveChangesAsync.
                ruta = new Ruta();
                _context.Rutas.Add(ruta);
                accion = "Registrar ruta";
            }

            // Only active assignments count toward the load on the chosen vehicle, so reassigning
            // a route to a smaller vehicle is checked against the riders it currently carries.
            var asignados = ruta.RutaEstudiantes.Count(x =>
                x.Activo);
            TransportIntegrityRules.ValidateCapacity(vehiculo.Capacidad, asignados);
            ruta.NombreRuta = nombre;
            ruta.ChoferId = chofer.ChoferId;
            ruta.VehiculoId = vehiculo.VehiculoId;
            ruta.HoraSalida = salida;
            ruta.HoraRegreso = regreso;
            // Only the normalized state "Activa" sets the flag. "Inactiva" clears it.
            ruta.Activo = estado == "Activa";
            // Turning a route inactive also turns off each of its active assignments, so no
            // student stays actively assigned to an inactive route.
            if (!ruta.Activo)
            {
                foreach (var asignacion in ruta.RutaEstudiantes.Where(x => x.Activo))
                {
                    asignacion.Activo = false;
                }
            }
            // The first save assigns the generated RutaId for a new route, so the audit row below
            // records the real id. The second save writes that audit row.
            await _context.SaveChangesAsync();
            AddAudit("Rutas", accion, ruta.RutaId,
                $"Nombre={ruta.NombreRuta}; ChoferId={chofer.ChoferId}; VehiculoId={vehiculo.VehiculoId}; Estado={estado}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            // Rollback also covers validation exceptions thrown inside the try, and the bare throw
            // keeps the original exception and stack.
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Creates a vehicle when VehiculoId is zero or negative, otherwise updates it. Validation and
    /// normalization run before the transaction.
    /// </summary>
    public async Task GuardarVehiculoAsync(TransporteVehiculoDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        DemandWrite();
        var tipo = TransportIntegrityRules.RequireText(dto.Tipo, nameof(dto.Tipo), 120);
        // The plate is stored upper-cased, so "abc-123" is saved and compared as "ABC-123" in the
        // duplicate check.
        var placa = TransportIntegrityRules.RequireText(dto.Placa, nameof(dto.Placa), 30).ToUpperInvariant();
        var estado = TransportIntegrityRules.NormalizeVehicleState(dto.Estado);
        // Capacity must be at least 1.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dto.Capacidad);

        await using var transaction = await _context.Database.BeginTransactionAsync(
            IsolationLevel.Serializable);
        try
        {
            // The duplicate-plate check excludes the vehicle being edited, so keeping its own
            // plate passes.
            var placaDuplicada = await _context.Vehiculos.FirstOrDefaultAsync(
                x => x.Placa == placa && x.VehiculoId != dto.VehiculoId);
            if (placaDuplicada is not null)
            {
                throw new InvalidOperationException("Ya existe un vehículo con esa placa.");
            }

            Vehiculo vehiculo;
            string accion;
            if (dto.VehiculoId > 0)
            {
                vehiculo = await _context.Vehiculos.FirstOrDefaultAsync(x => x.VehiculoId == dto.VehiculoId)
                    ?? throw new InvalidOperationException("El vehículo seleccionado no existe.");
                accion = "Actualizar vehículo";
            }
            else
            {
                vehiculo = new Vehiculo();
                _context.Vehiculos.Add(vehiculo);
                accion = "Registrar vehículo";
            }

            // Sums the active assignments over every active route that uses this vehicle. For
            // example, two active routes with 12 and 15 active students give 27, which is checked
            // against the new capacity.
            var asignadosEnRutas = await _context.RutaEstudiantes.CountAsync(
                x => x.Activo && x.Ruta != null && x.Ruta.VehiculoId == dto.VehiculoId && x.Ruta.Activo);
            TransportIntegrityRules.ValidateCapacity(dto.Capacidad, asignadosEnRutas);
            // Only an existing vehicle being set to "Inactivo" must have no active routes. New
            // vehicles skip this check.
            if (estado == "Inactivo" && dto.VehiculoId > 0)
            {
                await ValidarVehiculoSinRutasActivasAsync(vehiculo.VehiculoId);
            }
            vehiculo.Placa = placa;
            // The Tipo text goes into Marca and Modelo is cleared, so NombreVehiculo later shows
            // the Tipo text alone.
            vehiculo.Marca = tipo;
            vehiculo.Modelo = string.Empty;
            vehiculo.Capacidad = dto.Capacidad;
            vehiculo.Estado = estado;
            // Any state other than "Inactivo", such as "Mantenimiento", keeps the vehicle active.
            vehiculo.Activo = estado != "Inactivo";
            await _context.SaveChangesAsync();
            AddAudit("Vehiculos", accion, vehiculo.VehiculoId,
                $"Placa={vehiculo.Placa}; Capacidad={vehiculo.Capacidad}; Estado={vehiculo.Estado}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// The id must be positive. The method fails if the vehicle does not exist or any active route
    /// still uses it. A single save is enough here because the vehicle's id already exists for the
    /// audit row.
    /// </summary>
    public async Task DesactivarVehiculoAsync(int vehiculoId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(vehiculoId);
        DemandWrite();
        await using var transaction = await _context.Database.BeginTransactionAsync(
            IsolationLevel.Serializable);
        try
        {
            var vehiculo = await _context.Vehiculos.FirstOrDefaultAsync(x => x.VehiculoId == vehiculoId)
                ?? throw new InvalidOperationException("El vehículo seleccionado no existe.");
            await ValidarVehiculoSinRutasActivasAsync(vehiculoId);

            vehiculo.Activo = false;
            // Both the flag and the state are set, because MapVehiculo reads Activo while the
            // route and maintenance rules also read Estado.
            vehiculo.Estado = "Inactivo";
            AddAudit("Vehiculos", "Desactivar vehículo", vehiculo.VehiculoId,
                $"Placa={vehiculo.Placa}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Creates a driver when ChoferId is zero or negative, otherwise updates it.
    /// </summary>
    public async Task GuardarConductorAsync(TransporteConductorDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        DemandWrite();
        var nombre = TransportIntegrityRules.RequireText(dto.Nombre, nameof(dto.Nombre), 200);
        // The licence is stored upper-cased, so the duplicate check compares licences in one
        // canonical form.
        var licencia = TransportIntegrityRules.RequireText(dto.Licencia, nameof(dto.Licencia), 80)
            .ToUpperInvariant();
        var telefono = TransportIntegrityRules.RequireText(dto.Telefono, nameof(dto.Telefono), 40);
        // Any Estado other than "Inactivo", compared case-insensitively, makes the driver active.
        // That includes null and empty values.
        var activo = !string.Equals(dto.Estado, "Inactivo", StringComparison.OrdinalIgnoreCase);

        await using var transaction = await _context.Database.BeginTransactionAsync(
            IsolationLevel.Serializable);
        try
        {
            var licenciaDuplicada = await _context.Choferes.FirstOrDefaultAsync(
                x => x.Licencia == licencia && x.ChoferId != dto.ChoferId);
            if (licenciaDuplicada is not null)
            {
                throw new InvalidOperationException("Ya existe un conductor con esa licencia.");
            }

            Chofer chofer;
            string accion;
            if (dto.ChoferId > 0)
            {
                chofer = await _context.Choferes.FirstOrDefaultAsync(x => x.ChoferId == dto.ChoferId)
                    ?? throw new InvalidOperationException("El conductor seleccionado no existe.");
                accion = "Actualizar conductor";
            }
            else
            {
                chofer = new Chofer();
                _context.Choferes.Add(chofer);
                accion = "Registrar conductor";
            }

            // Only an existing driver being deactivated must first be free of active routes.
            if (!activo && dto.ChoferId > 0)
            {
                await ValidarConductorSinRutasActivasAsync(chofer.ChoferId);
            }

            chofer.NombreCompleto = nombre;
            chofer.Licencia = licencia;
            chofer.Telefono = telefono;
            chofer.Activo = activo;
            await _context.SaveChangesAsync();
            AddAudit("Choferes", accion, chofer.ChoferId,
                $"Nombre={chofer.NombreCompleto}; Licencia={chofer.Licencia}; Activo={chofer.Activo}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// The id must be positive. The driver must exist and drive no active route, and only the
    /// Activo flag is cleared.
    /// </summary>
    public async Task DesactivarConductorAsync(int choferId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(choferId);
        DemandWrite();
        await using var transaction = await _context.Database.BeginTransactionAsync(
            IsolationLevel.Serializable);
        try
        {
            var chofer = await _context.Choferes.FirstOrDefaultAsync(x => x.ChoferId == choferId)
                ?? throw new InvalidOperationException("El conductor seleccionado no existe.");
            await ValidarConductorSinRutasActivasAsync(choferId);

            chofer.Activo = false;
            AddAudit("Choferes", "Desactivar conductor", chofer.ChoferId,
                $"Licencia={chofer.Licencia}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Links a student to a route with a pickup stop. It creates the link when RutaEstudianteId is
    /// zero or negative, otherwise updates it.
    /// </summary>
    public async Task GuardarAsignacionAsync(TransporteAsignacionDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        DemandWrite();
        var parada = TransportIntegrityRules.RequireText(dto.Parada, nameof(dto.Parada), 500);
        // Any Estado other than "Inactiva", compared case-insensitively, including null, makes the
        // assignment active.
        var activa = !string.Equals(dto.Estado, "Inactiva", StringComparison.OrdinalIgnoreCase);

        await using var transaction = await _context.Database.BeginTransactionAsync(
            IsolationLevel.Serializable);
        try
        {
            var ruta = await ObtenerRutaRequeridaAsync(dto.Ruta);
            var estudiante = await ObtenerEstudianteRequeridoAsync(dto.Estudiante);
            if (!ruta.Activo)
            {
                throw new InvalidOperationException("No se pueden asignar estudiantes a una ruta inactiva.");
            }

            // A student may hold at most one active assignment across all routes. The edited
            // assignment is excluded, and the rule applies only when the saved state is active, so
            // inactive records can always be stored.
            var duplicada = await _context.RutaEstudiantes.FirstOrDefaultAsync(
                x => x.EstudianteId == estudiante.EstudianteId &&
                     x.Activo && x.RutaEstudianteId != dto.RutaEstudianteId);
            if (activa && duplicada is not null)
            {
                throw new InvalidOperationException("El estudiante ya tiene una asignación activa de transporte.");
            }

            RutaEstudiante asignacion;
            string accion;
            if (dto.RutaEstudianteId > 0)
            {
                asignacion = await _context.RutaEstudiantes.FirstOrDefaultAsync(
                    x => x.RutaEstudianteId == dto.RutaEstudianteId)
                    ?? throw new InvalidOperationException("La asignación seleccionada no existe.");
                accion = "Actualizar asignación";
            }
            else
            {
                asignacion = new RutaEstudiante();
                _context.RutaEstudiantes.Add(asignacion);
                accion = "Registrar asignación";
            }

            if (activa)
            {
                // Counts the other active riders on this route and adds one for this assignment.
                // For example, 19 others make 20, which is checked against the vehicle's capacity.
                var assigned = await _context.RutaEstudiantes.CountAsync(x =>
                    x.RutaId == ruta.RutaId &&
                    x.Activo && x.RutaEstudianteId != dto.RutaEstudianteId);
                // Uses the vehicle included by ObtenerRutaRequeridaAsync and queries the capacity
                // only if that navigation is null. SingleAsync throws if no vehicle row has the
                // route's VehiculoId.
                var capacidad = ruta.Vehiculo?.Capacidad
                    ?? await _context.Vehiculos.Where(x => x.VehiculoId == ruta.VehiculoId).Select(x => x.Capacidad).SingleAsync();
                TransportIntegrityRules.ValidateCapacity(capacidad, assigned + 1);
            }

            asignacion.RutaId = ruta.RutaId;
            asignacion.EstudianteId = estudiante.EstudianteId;
            asignacion.DireccionRecogida = parada;
            asignacion.Activo = activa;
            // The first save gives a new assignment its id, which the audit row then records.
            await _context.SaveChangesAsync();
            AddAudit("RutaEstudiantes", accion, asignacion.RutaEstudianteId,
                $"RutaId={ruta.RutaId}; EstudianteId={estudiante.EstudianteId}; Activa={activa}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Clears the flag without checking its current value, so deactivating an already inactive
    /// assignment still succeeds and still writes an audit row.
    /// </summary>
    public async Task DesactivarAsignacionAsync(int rutaEstudianteId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rutaEstudianteId);
        DemandWrite();
        await using var transaction = await _context.Database.BeginTransactionAsync(
            IsolationLevel.Serializable);
        try
        {
            var asignacion = await _context.RutaEstudiantes.FirstOrDefaultAsync(
                x => x.RutaEstudianteId == rutaEstudianteId)
                ?? throw new InvalidOperationException("La asignación seleccionada no existe.");
            asignacion.Activo = false;
            AddAudit("RutaEstudiantes", "Desactivar asignación", asignacion.RutaEstudianteId,
                $"RutaId={asignacion.RutaId}; EstudianteId={asignacion.EstudianteId}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Deactivates a route together with all of its active assignments in one transaction. The
    /// method mirrors the cascade performed by GuardarRutaAsync.
    /// </summary>
    public async Task DesactivarRutaAsync(int rutaId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rutaId);
        DemandWrite();
        await using var transaction = await _context.Database.BeginTransactionAsync(
            IsolationLevel.Serializable);
        try
        {
            var ruta = await _context.Rutas.Include(x => x.RutaEstudiantes)
                .FirstOrDefaultAsync(x => x.RutaId == rutaId)
                ?? throw new InvalidOperationException("La ruta seleccionada no existe.");
            ruta.Activo = false;
            foreach (var asignacion in ruta.RutaEstudiantes.Where(x => x.Activo))
            {
                asignacion.Activo = false;
            }
            AddAudit("Rutas", "Desactivar ruta", ruta.RutaId,
                $"Nombre={ruta.NombreRuta}; AsignacionesDesactivadas={ruta.RutaEstudiantes.Count(x => !x.Activo)}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Creates a maintenance record when its id is zero or negative, otherwise updates it, and
    /// keeps the vehicle's Estado in step with any open maintenance.
    /// </summary>
    public async Task GuardarMantenimientoAsync(TransporteMantenimientoDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        DemandWrite();
        var description = TransportIntegrityRules.RequireText(dto.Descripcion, nameof(dto.Descripcion), 1000);
        var state = TransportIntegrityRules.NormalizeMaintenanceState(dto.Estado);
        // Compares dates only, and rejects any date more than five years before or after today's
        // local date.
        if (dto.Fecha.Date < DateTime.Today.AddYears(-5) || dto.Fecha.Date > DateTime.Today.AddYears(5))
        {
            throw new ArgumentOutOfRangeException(nameof(dto), dto.Fecha, "La fecha del mantenimiento está fuera del rango permitido.");
        }

        await using var transaction = await _context.Database.BeginTransactionAsync(
            IsolationLevel.Serializable);
        try
        {
            // The same Vehiculo text is passed as both arguments, so it matches either a plate or
            // the "Marca Modelo" text.
            var vehicle = await ObtenerVehiculoRequeridoAsync(dto.Vehiculo, dto.Vehiculo);
            TransporteMantenimiento maintenance;
            string action;
            if (dto.TransporteMantenimientoId > 0)
            {
                maintenance = await _context.TransporteMantenimientos.FirstOrDefaultAsync(
                    x => x.TransporteMantenimientoId == dto.TransporteMantenimientoId)
                    ?? throw new InvalidOperationException("El mantenimiento seleccionado no existe.");
                action = "Actualizar mantenimiento";
            }
            else
            {
                // Only new records get a generated code and a registration time, and updates keep
                // both of these values.
                maintenance = new TransporteMantenimiento
                {
                    Codigo = await GenerateMaintenanceCodeAsync(),
                    FechaRegistroUtc = DateTime.UtcNow,
                    UsuarioId = _session.UsuarioId
                };
                _context.TransporteMantenimientos.Add(maintenance);
                action = "Registrar mantenimiento";
            }

            maintenance.VehiculoId = vehicle.VehiculoId;
            maintenance.Descripcion = description;
            maintenance.Fecha = dto.Fecha.Date;
            maintenance.Estado = state;
            maintenance.FechaActualizacionUtc = DateTime.UtcNow;
            maintenance.UsuarioId = _session.UsuarioId;
            // An open state ("Programado" or "Pendiente") puts a usable vehicle into
            // "Mantenimiento". Otherwise, a vehicle that is not "Inactivo" returns to "Disponible"
            // only when no other open maintenance remains.
            if ((state is "Programado" or "Pendiente") && vehicle.Activo && vehicle.Estado != "Inactivo")
            {
                vehicle.Estado = "Mantenimiento";
                vehicle.Activo = true;
            }
            else if (vehicle.Estado != "Inactivo")
            {
                // This record is excluded by id because the database still holds its previous
                // state. Counting that stale open state would keep the vehicle in maintenance.
                var hasOpenMaintenance = await _context.TransporteMantenimientos.AnyAsync(x =>
                    x.VehiculoId == vehicle.VehiculoId &&
                    x.TransporteMantenimientoId != dto.TransporteMantenimientoId &&
                    (x.Estado == "Programado" ||
                     x.Estado == "Pendiente"));
                if (!hasOpenMaintenance)
                {
                    vehicle.Estado = "Disponible";
                }
            }

            await _context.SaveChangesAsync();
            AddAudit("TransporteMantenimientos", action, maintenance.TransporteMantenimientoId,
                $"Código={maintenance.Codigo}; VehiculoId={vehicle.VehiculoId}; Estado={maintenance.Estado}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            await transaction.RollbackAsync();
            throw new InvalidOperationException("El mantenimiento fue modificado por otro usuario. Recargue la información.");
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Creates an incident when its id is zero or negative, otherwise updates it. Future dates are
    /// rejected, while past dates have no lower bound.
    /// </summary>
    public async Task GuardarIncidenciaAsync(TransporteIncidenciaDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        DemandWrite();
        var description = TransportIntegrityRules.RequireText(dto.Descripcion, nameof(dto.Descripcion), 1000);
        var state = TransportIntegrityRules.NormalizeIncidentState(dto.Estado);
        if (dto.Fecha.Date > DateTime.Today)
        {
            throw new ArgumentOutOfRangeException(nameof(dto), dto.Fecha, "La incidencia no puede registrarse con fecha futura.");
        }

        await using var transaction = await _context.Database.BeginTransactionAsync(
            IsolationLevel.Serializable);
        try
        {
            // requireActive is false, so incidents can also be recorded against inactive routes.
            var route = await ObtenerRutaRequeridaAsync(dto.Ruta, requireActive: false);
            TransporteIncidencia incident;
            string action;
            if (dto.TransporteIncidenciaId > 0)
            {
                incident = await _context.TransporteIncidencias.FirstOrDefaultAsync(
                    x => x.TransporteIncidenciaId == dto.TransporteIncidenciaId)
                    ?? throw new InvalidOperationException("La incidencia seleccionada no existe.");
                action = "Actualizar incidencia";
            }
            else
            {
                incident = new TransporteIncidencia
                {
                    Codigo = await GenerateIncidentCodeAsync(),
                    FechaRegistroUtc = DateTime.UtcNow,
                    UsuarioId = _session.UsuarioId
                };
                _context.TransporteIncidencias.Add(incident);
                action = "Registrar incidencia";
            }

            incident.RutaId = route.RutaId;
            incident.Descripcion = description;
            incident.Fecha = dto.Fecha.Date;
            incident.Estado = state;
            incident.FechaActualizacionUtc = DateTime.UtcNow;
            incident.UsuarioId = _session.UsuarioId;
            await _context.SaveChangesAsync();
            AddAudit("TransporteIncidencias", action, incident.TransporteIncidenciaId,
                $"Código={incident.Codigo}; RutaId={route.RutaId}; Estado={incident.Estado}");
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            await transaction.RollbackAsync();
            throw new InvalidOperationException("La incidencia fue modificada por otro usuario. Recargue la información.");
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Matches the text exactly against either the full name or the licence and returns the first
    /// match. Because licences are stored upper-cased, a lower-case licence typed here does not
    /// match.
    /// </summary>
    private async Task<Chofer> ObtenerChoferRequeridoAsync(string value)
    {
        var normalized = TransportIntegrityRules.RequireText(value, nameof(value), 200);
        return await _context.Choferes.FirstOrDefaultAsync(x =>
            x.NombreCompleto == normalized || x.Licencia == normalized)
            ?? throw new InvalidOperationException("El conductor no existe. Regístrelo antes de crear la ruta.");
    }

    /// <summary>
    /// A null alternative becomes an empty string. The query accepts a vehicle whose plate, or
    /// whose Marca plus a space plus Modelo, equals either text, and returns the first match.
    /// </summary>
    private async Task<Vehiculo> ObtenerVehiculoRequeridoAsync(string plateOrName, string alternative)
    {
        var primary = TransportIntegrityRules.RequireText(plateOrName, nameof(plateOrName), 160);
        var secondary = (alternative ?? string.Empty).Trim();
        return await _context.Vehiculos.FirstOrDefaultAsync(x =>
            x.Placa == primary || x.Placa == secondary ||
            x.Marca + " " + x.Modelo == primary ||
            x.Marca + " " + x.Modelo == secondary)
            ?? throw new InvalidOperationException("El vehículo no existe. Regístrelo antes de utilizarlo.");
    }

    /// <summary>
    /// Vehiculo is included so GuardarAsignacionAsync can read the capacity without a second query.
    /// The optional flag lets callers accept inactive routes.
    /// </summary>
    private async Task<Ruta> ObtenerRutaRequeridaAsync(string name, bool requireActive = true)
    {
        var normalized = TransportIntegrityRules.RequireText(name, nameof(name), 180);
        var route = await _context.Rutas.Include(x => x.Vehiculo).FirstOrDefaultAsync(x => x.NombreRuta == normalized);
        if (route is null)
        {
            throw new InvalidOperationException("La ruta indicada no existe.");
        }

        if (requireActive && !route.Activo)
        {
            throw new InvalidOperationException("La ruta indicada se encuentra inactiva.");
        }

        return route;
    }

    /// <summary>
    /// Shared by GuardarVehiculoAsync and DesactivarVehiculoAsync, so both of them refuse to
    /// deactivate a vehicle that any active route still uses.
    /// </summary>
    private async Task ValidarVehiculoSinRutasActivasAsync(int vehiculoId)
    {
        if (await _context.Rutas.AnyAsync(x => x.VehiculoId == vehiculoId && x.Activo))
        {
            throw new InvalidOperationException(
                "Desactive o reasigne primero las rutas activas que utilizan este vehículo.");
        }
    }

    /// <summary>
    /// Shared by GuardarConductorAsync and DesactivarConductorAsync to block deactivating a driver
    /// of an active route.
    /// </summary>
    private async Task ValidarConductorSinRutasActivasAsync(int choferId)
    {
        if (await _context.Rutas.AnyAsync(x => x.ChoferId == choferId && x.Activo))
        {
            throw new InvalidOperationException(
                "Desactive o reasigne primero las rutas activas del conductor.");
        }
    }

    /// <summary>
    /// Looks only among active students, matching either the code or "Nombres Apellidos".
    /// </summary>
    private async Task<Estudiante> ObtenerEstudianteRequeridoAsync(string value)
    {
        var normalized = TransportIntegrityRules.RequireText(value, nameof(value), 250);
        // Take(2) loads just enough rows to detect an ambiguous name without reading every match.
        var matches = await _context.Estudiantes.Where(x =>
            x.Activo && (x.CodigoEstudiante == normalized || x.Nombres + " " + x.Apellidos == normalized))
            .Take(2)
            .ToListAsync();
        if (matches.Count > 1)
        {
            throw new InvalidOperationException("Existen varios estudiantes activos con ese nombre. Indique el código del estudiante.");
        }

        return matches.FirstOrDefault()
            ?? throw new InvalidOperationException("El estudiante no existe o se encuentra inactivo.");
    }

    /// <summary>
    /// Reads the entire Codigo column on each new record and passes it to EntityCodeGenerator with
    /// the prefix "MAN-" and width 4.
    /// </summary>
    private async Task<string> GenerateMaintenanceCodeAsync()
    {
        var existing = await _context.TransporteMantenimientos.Select(x => x.Codigo).ToListAsync();
        return EntityCodeGenerator.NextSequentialCode("MAN-", existing, 4);
    }

    /// <summary>
    /// Works the same way as the maintenance codes, but over incident codes with the prefix "INC-".
    /// </summary>
    private async Task<string> GenerateIncidentCodeAsync()
    {
        var existing = await _context.TransporteIncidencias.Select(x => x.Codigo).ToListAsync();
        return EntityCodeGenerator.NextSequentialCode("INC-", existing, 4);
    }

    /// <summary>
    /// Read access requires the "TRANSPORTE_ADMIN" permission.
    /// </summary>
    private void DemandRead()
    {
        if (!_session.HasPermission("TRANSPORTE_ADMIN"))
        {
            throw new UnauthorizedAccessException("No tiene permiso para consultar Transporte.");
        }
    }

    /// <summary>
    /// Checks the read permission first, then the write guard. Both throw before any database work
    /// is done.
    /// </summary>
    private void DemandWrite()
    {
        DemandRead();
        _writeGuard.DemandWriteAccess();
    }

    /// <summary>
    /// Only adds the row to the context. The caller's next SaveChangesAsync writes it inside the
    /// same transaction. Fecha uses local time, while the maintenance and incident records use UTC.
    /// </summary>
    private void AddAudit(string table, string action, object recordId, string detail)
    {
        _context.AuditoriaSistema.Add(new AuditoriaSistema
        {
            UsuarioId = _session.UsuarioId,
            Modulo = "Transporte",
            Accion = action,
            TablaAfectada = table,
            RegistroId = Convert.ToString(recordId, CultureInfo.InvariantCulture),
            ValorNuevo = detail,
            Equipo = Environment.MachineName,
            Fecha = DateTime.Now
        });
    }

    /// <summary>
    /// Compares without regard to case and returns the canonical spelling. For example, "ACTIVA"
    /// becomes "Activa", and any other text throws.
    /// </summary>
    private static string NormalizeRouteState(string value)
    {
        var normalized = TransportIntegrityRules.RequireText(value, nameof(value), 30);
        if (string.Equals(normalized, "Activa", StringComparison.OrdinalIgnoreCase))
        {
            return "Activa";
        }

        if (string.Equals(normalized, "Inactiva", StringComparison.OrdinalIgnoreCase))
        {
            return "Inactiva";
        }

        throw new ArgumentException("El estado de la ruta no es válido.", nameof(value));
    }

    /// <summary>
    /// The code pads the id to four digits, so 7 becomes "RUT-0007" and 12345 becomes "RUT-12345".
    /// Missing driver, vehicle or times map to empty strings.
    /// </summary>
    private static TransporteRutaDto MapRuta(Ruta route)
    {
        return new TransporteRutaDto
        {
            RutaId = route.RutaId,
            Codigo = "RUT-" + route.RutaId.ToString("0000", CultureInfo.InvariantCulture),
            NombreRuta = route.NombreRuta,
            Chofer = route.Chofer?.NombreCompleto ?? string.Empty,
            Vehiculo = NombreVehiculo(route.Vehiculo),
            Placa = route.Vehiculo?.Placa ?? string.Empty,
            HoraSalida = route.HoraSalida?.ToString(@"hh\:mm", CultureInfo.InvariantCulture) ?? string.Empty,
            HoraRegreso = route.HoraRegreso?.ToString(@"hh\:mm", CultureInfo.InvariantCulture) ?? string.Empty,
            EstudiantesAsignados = route.RutaEstudiantes.Count(x =>
                x.Activo),
            Estado = route.Activo ? "Activa" : "Inactiva"
        };
    }

    /// <summary>
    /// A vehicle whose Activo flag is false shows "Inactivo" whatever its stored Estado says.
    /// </summary>
    private static TransporteVehiculoDto MapVehiculo(Vehiculo vehicle)
    {
        return new TransporteVehiculoDto
        {
            VehiculoId = vehicle.VehiculoId,
            Codigo = "VEH-" + vehicle.VehiculoId.ToString("0000", CultureInfo.InvariantCulture),
            Tipo = NombreVehiculo(vehicle),
            Placa = vehicle.Placa,
            Capacidad = vehicle.Capacidad,
            Estado = vehicle.Activo ? vehicle.Estado : "Inactivo"
        };
    }

    /// <summary>
    /// A null licence or phone maps to an empty string, and the state is derived from the Activo
    /// flag alone.
    /// </summary>
    private static TransporteConductorDto MapConductor(Chofer driver)
    {
        return new TransporteConductorDto
        {
            ChoferId = driver.ChoferId,
            Codigo = "CON-" + driver.ChoferId.ToString("0000", CultureInfo.InvariantCulture),
            Nombre = driver.NombreCompleto,
            Licencia = driver.Licencia ?? string.Empty,
            Telefono = driver.Telefono ?? string.Empty,
            Estado = driver.Activo ? "Activo" : "Inactivo"
        };
    }

    /// <summary>
    /// The student name is trimmed the same way as in the active-student list, and a missing
    /// student gives an empty string.
    /// </summary>
    private static TransporteAsignacionDto MapAsignacion(RutaEstudiante assignment)
    {
        var student = assignment.Estudiante;
        return new TransporteAsignacionDto
        {
            RutaEstudianteId = assignment.RutaEstudianteId,
            Codigo = "ASI-" + assignment.RutaEstudianteId.ToString("0000", CultureInfo.InvariantCulture),
            Estudiante = student is null ? string.Empty : (student.Nombres + " " + student.Apellidos).Trim(),
            Ruta = assignment.Ruta?.NombreRuta ?? string.Empty,
            Parada = assignment.DireccionRecogida ?? string.Empty,
            Estado = assignment.Activo ? "Activa" : "Inactiva"
        };
    }

    /// <summary>
    /// When the vehicle is not loaded, both the plate lookup and the NombreVehiculo fallback give
    /// an empty string.
    /// </summary>
    private static TransporteMantenimientoDto MapMantenimiento(TransporteMantenimiento maintenance)
    {
        return new TransporteMantenimientoDto
        {
            TransporteMantenimientoId = maintenance.TransporteMantenimientoId,
            Codigo = maintenance.Codigo,
            Vehiculo = maintenance.Vehiculo?.Placa ?? NombreVehiculo(maintenance.Vehiculo),
            Descripcion = maintenance.Descripcion,
            Fecha = maintenance.Fecha,
            Estado = maintenance.Estado
        };
    }

    private static TransporteIncidenciaDto MapIncidencia(TransporteIncidencia incident)
    {
        return new TransporteIncidenciaDto
        {
            TransporteIncidenciaId = incident.TransporteIncidenciaId,
            Codigo = incident.Codigo,
            Ruta = incident.Ruta?.NombreRuta ?? string.Empty,
            Descripcion = incident.Descripcion,
            Fecha = incident.Fecha,
            Estado = incident.Estado
        };
    }

    /// <summary>
    /// Joins the non-blank parts with a space. For example, "Bus" and an empty Modelo give "Bus",
    /// and a null vehicle gives an empty string.
    /// </summary>
    private static string NombreVehiculo(Vehiculo vehicle)
    {
        return vehicle is null ? string.Empty : string.Join(" ",
            new[] { vehicle.Marca, vehicle.Modelo }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }
}
