/*
 * Records and lists a school's finances over one Entity Framework context: invoices with their
 * detail line, payments, income, expenses, payables, cash movements and payment concepts. Reads
 * check the FINANZAS_ADMIN permission, and writes also pass the write-access guard before any
 * input is validated. Each write runs in a serializable transaction, adds an audit row, and rolls
 * back and rethrows on failure. Payments, income, expenses and paid payables are mirrored into
 * CajaMovimientos, keyed by origin type and id, so annulling a source document also annuls its
 * cash movement. Invoice status is recomputed against today's date when read and after each
 * change, and payable status when read.
 */
using System.Globalization;
using System.Data;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace PRIBEREN.Services.Finanzas
{
    /// <summary>
    /// Keeps no state beyond the injected context, guard and session. Every method uses the same
    /// context, so entities loaded or added by one call stay tracked for the next unless the change
    /// tracker is cleared. The invoice and payment saves clear it when they fail.
    /// </summary>
    public sealed class FinanzasService
    {
        /// <summary>
        /// Accepted payment methods, matched ignoring case. NormalizePaymentMethod turns any other
        /// non-blank value into "Otro", so "Otro" is also the fallback.
        /// </summary>
        private static readonly HashSet<string> PaymentMethods = new(StringComparer.OrdinalIgnoreCase)
        {
            "Efectivo",
            "Transferencia",
            "Tarjeta",
            "Cheque",
            "Otro"
        };

        /// <summary>
        /// Single unit of work: queries, adds, audit rows and cash movements all go through this
        /// context and are persisted by its SaveChangesAsync calls.
        /// </summary>
        private readonly PriberenDbContext _context;
        private readonly WriteAccessGuard _writeGuard;
        /// <summary>
        /// Supplies the permission check and the UsuarioId stamped on created and edited records
        /// and on audit rows.
        /// </summary>
        private readonly CurrentUserSession _session;

        public FinanzasService(PriberenDbContext context, WriteAccessGuard writeGuard, CurrentUserSession session)
        {
            _context = context;
            _writeGuard = writeGuard;
            _session = session;
        }

        /// <summary>
        /// Builds the invoice list from three separate queries: invoice headers, every non-annulled
        /// payment and every detail line. They are joined in memory by FacturaId, so the whole
        /// payment and detail tables are loaded on each call. Newest invoice date comes first, and
        /// the higher FacturaId wins on ties.
        /// </summary>
        public async Task<List<FacturaFinanzaDto>> ObtenerFacturasAsync()
        {
            DemandRead();
            var facturas = await _context.Facturas.AsNoTracking()
                .OrderByDescending(f => f.FechaFactura)
                .ThenByDescending(f => f.FacturaId)
                .Select(f => new
                {
                    f.FacturaId,
                    f.EstudianteId,
                    f.NumeroFactura,
                    CodigoEstudiante = f.Estudiante.CodigoEstudiante,
                    Estudiante = f.Estudiante.Nombres + " " + f.Estudiante.Apellidos,
                    FechaFactura = f.FechaFactura,
                    FechaVencimiento = f.FechaVencimiento,
                    f.Subtotal,
                    f.Descuento,
                    f.Mora,
                    f.Total,
                    f.Estado
                })
                .ToListAsync();

            // Annulled payments are left out, so the amount shown as paid and the derived status
            // count only active payments.
            var pagos = await _context.Pagos.AsNoTracking()
                .Where(p => p.Estado != "Anulado")
                .Select(p => new { p.FacturaId, p.MontoPagado })
                .ToListAsync();

            // Descending detail id puts the newest line first for each invoice, so the concept
            // chosen below comes from the most recent non-blank description.
            var conceptos = await _context.FacturaDetalles.AsNoTracking()
                .OrderByDescending(d => d.FacturaDetalleId)
                .Select(d => new { d.FacturaId, d.Descripcion })
                .ToListAsync();

            var pagosPorFactura = pagos.GroupBy(p => p.FacturaId)
                .ToDictionary(g => g.Key, g => g.Sum(p => p.MontoPagado));

            // An invoice whose detail lines are all blank maps to an empty string. An invoice with
            // no detail line at all is absent from the dictionary and gets an empty string below.
            var conceptosPorFactura = conceptos.GroupBy(c => c.FacturaId)
                .ToDictionary(g => g.Key, g => g.Select(d => d.Descripcion).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty);

            // When the stored Subtotal is zero or negative, it is rebuilt from the other amounts
            // as Total - Mora + Descuento. For example, Total 900, Mora 50 and Descuento 150 give
            // 1000.
            return facturas.Select(f =>
                {
                    // Invoices without active payments get 0, the default for decimal.
                    var pagado = pagosPorFactura.GetValueOrDefault(f.FacturaId);
                    // The displayed status is recalculated from the stored status, total, amount
                    // paid and due date, using today's date. It can therefore differ from the
                    // Estado column, for example once the due date has passed.
                    var estado = CalcularEstadoFactura(f.Estado, f.Total, pagado, f.FechaVencimiento);
                    return new FacturaFinanzaDto
                    {
                        FacturaId = f.FacturaId,
                        EstudianteId = f.EstudianteId,
                        NumeroFactura = f.NumeroFactura,
                        CodigoEstudiante = f.CodigoEstudiante,
                        Estudiante = f.Estudiante,
                        Concepto = conceptosPorFactura.GetValueOrDefault(f.FacturaId, string.Empty),
                        Fecha = f.FechaFactura,
                        FechaVencimiento = f.FechaVencimiento,
                        Subtotal = f.Subtotal > 0m ? f.Subtotal : f.Total - f.Mora + f.Descuento,
                        Descuento = f.Descuento,
                        Mora = f.Mora,
                        Total = f.Total,
                        Pagado = pagado,
                        Estado = estado
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Lists every payment, annulled ones included with their stored Estado. The newest payment
        /// date comes first, with the higher PagoId first on ties. The student name is Nombres and
        /// Apellidos joined by a space.
        /// </summary>
        public async Task<List<PagoFinanzaDto>> ObtenerPagosAsync()
        {
            DemandRead();
            return await _context.Pagos.AsNoTracking()
                .OrderByDescending(p => p.FechaPago)
                .ThenByDescending(p => p.PagoId)
                .Select(p => new PagoFinanzaDto
                {
                    PagoId = p.PagoId,
                    FacturaId = p.FacturaId,
                    ReciboNumero = p.ReciboNumero,
                    NumeroFactura = p.Factura.NumeroFactura,
                    Estudiante = p.Factura.Estudiante.Nombres + " " + p.Factura.Estudiante.Apellidos,
                    Fecha = p.FechaPago,
                    Monto = p.MontoPagado,
                    MetodoPago = p.MetodoPago,
                    Referencia = p.Referencia,
                    Estado = p.Estado
                })
                .ToListAsync();
        }

        /// <summary>
        /// Lists all expenses with their stored status, newest date first and the higher id first
        /// on ties. Annulled ones are included.
        /// </summary>
        public async Task<List<EgresoFinanzaDto>> ObtenerEgresosAsync()
        {
            DemandRead();
            return await _context.Egresos.AsNoTracking()
                .OrderByDescending(e => e.Fecha)
                .ThenByDescending(e => e.EgresoId)
                .Select(e => new EgresoFinanzaDto
                {
                    EgresoId = e.EgresoId,
                    Codigo = e.CodigoEgreso,
                    Concepto = e.Concepto,
                    Categoria = e.Categoria,
                    Fecha = e.Fecha,
                    Monto = e.Monto,
                    Estado = e.Estado
                })
                .ToListAsync();
        }

        /// <summary>
        /// Lists all income records with their stored status, newest date first and the higher id
        /// first on ties. Annulled ones are included.
        /// </summary>
        public async Task<List<IngresoFinanzaDto>> ObtenerIngresosAsync()
        {
            DemandRead();
            return await _context.Ingresos.AsNoTracking()
                .OrderByDescending(i => i.Fecha)
                .ThenByDescending(i => i.IngresoId)
                .Select(i => new IngresoFinanzaDto
                {
                    IngresoId = i.IngresoId,
                    Codigo = i.CodigoIngreso,
                    Concepto = i.Concepto,
                    Categoria = i.Categoria,
                    Fecha = i.Fecha,
                    Monto = i.Monto,
                    Estado = i.Estado
                })
                .ToListAsync();
        }

        /// <summary>
        /// Loads payables ordered by soonest due date, the higher id first on ties. The status is
        /// computed in memory for each row from amount, amount paid, due date and today, so it can
        /// show a state that is not stored.
        /// </summary>
        public async Task<List<CuentaPorPagarDto>> ObtenerCuentasPorPagarAsync()
        {
            DemandRead();
            var cuentas = await _context.CuentasPorPagar.AsNoTracking()
                .OrderBy(c => c.FechaVencimiento)
                .ThenByDescending(c => c.CuentaPorPagarId)
                .ToListAsync();

            return cuentas.Select(c => new CuentaPorPagarDto
            {
                CuentaPorPagarId = c.CuentaPorPagarId,
                Codigo = c.Codigo,
                Proveedor = c.Proveedor,
                Concepto = c.Concepto,
                Vencimiento = c.FechaVencimiento,
                Monto = c.Monto,
                MontoPagado = c.MontoPagado,
                Estado = CalcularEstadoCuentaPorPagar(c)
            }).ToList();
        }

        /// <summary>
        /// Lists cash movements of every origin, manual adjustments included, newest first.
        /// Annulled movements keep appearing with Estado "Anulado".
        /// </summary>
        public async Task<List<CajaMovimientoDto>> ObtenerCajaAsync()
        {
            DemandRead();
            return await _context.CajaMovimientos.AsNoTracking()
                .OrderByDescending(c => c.Fecha)
                .ThenByDescending(c => c.CajaMovimientoId)
                .Select(c => new CajaMovimientoDto
                {
                    CajaMovimientoId = c.CajaMovimientoId,
                    Codigo = c.CodigoMovimiento,
                    Concepto = c.Concepto,
                    Tipo = c.Tipo,
                    Origen = c.OrigenTipo,
                    Fecha = c.Fecha,
                    Monto = c.Monto,
                    Estado = c.Estado
                })
                .ToListAsync();
        }

        /// <summary>
        /// Returns only active payment concepts in name order. A null description becomes an empty
        /// string.
        /// </summary>
        public async Task<List<ConceptoPagoDto>> ObtenerConceptosPagoAsync()
        {
            DemandRead();
            return await _context.ConceptosPago.AsNoTracking()
                .Where(c => c.Activo)
                .OrderBy(c => c.Nombre)
                .Select(c => new ConceptoPagoDto
                {
                    ConceptoPagoId = c.ConceptoPagoId,
                    Nombre = c.Nombre,
                    Descripcion = c.Descripcion ?? string.Empty,
                    MontoDefault = c.MontoDefault,
                    Activo = c.Activo
                })
                .ToListAsync();
        }

        /// <summary>
        /// Compatibility overload: the due date is the invoice day plus 30 days, with the time part
        /// dropped. The total is passed on as the subtotal, with zero discount and zero late fee,
        /// through the next overload.
        /// </summary>
        public Task<int> GuardarFacturaAsync(int estudianteId, string concepto, DateTime fecha, decimal total, decimal pagado, string estado, int? usuarioId = null, int facturaId = 0)
            => GuardarFacturaAsync(estudianteId, concepto, fecha, fecha.Date.AddDays(30), total, pagado, facturaId);

        /// <summary>
        /// Treats total as the subtotal with no discount and no late fee, so the calculated total
        /// should equal what the caller passed.
        /// </summary>
        public async Task<int> GuardarFacturaAsync(int estudianteId, string concepto, DateTime fecha, DateTime fechaVencimiento, decimal total, decimal pagado, int facturaId = 0)
            => await GuardarFacturaAsync(estudianteId, concepto, fecha, fechaVencimiento, total, 0m, 0m, pagado, facturaId);

        /// <summary>
        /// Creates an invoice when facturaId is 0 or less, otherwise edits that invoice. The steps
        /// are: validate, then inside one transaction check the student, load or create the header,
        /// save it to get its id, upsert the payment concept and the single detail line, optionally
        /// record the initial payment, recompute the status, audit and commit. Returns the invoice
        /// id.
        /// </summary>
        public async Task<int> GuardarFacturaAsync(int estudianteId, string concepto, DateTime fecha, DateTime fechaVencimiento, decimal subtotal, decimal descuento, decimal mora, decimal pagado, int facturaId = 0)
        {
            // Permissions are checked before any argument, so an unauthorized caller gets
            // UnauthorizedAccessException even with bad input.
            DemandWrite();
            concepto = RequireText(concepto, "El concepto de la factura es obligatorio.", 300);
            // The total comes from FinancialIntegrityRules rather than from the caller. The stored
            // Total, the detail's TotalLinea, the initial-payment bound and the status calculation
            // all use this value.
            var total = FinancialIntegrityRules.CalculateInvoiceTotal(subtotal, descuento, mora);
            // The initial payment must lie between 0 and the total inclusive. With a total of
            // 1000, a payment of 1000 is accepted and 1000.01 throws.
            if (pagado < 0 || pagado > total) throw new ArgumentOutOfRangeException(nameof(pagado), "El pago inicial debe estar entre cero y el total.");
            FinancialIntegrityRules.ValidateNonNegativeMoney(pagado, nameof(pagado), "El pago inicial no puede ser negativo.");
            // Only the day parts are compared, so a due date on the same day as the invoice is
            // accepted regardless of time.
            if (fechaVencimiento.Date < fecha.Date) throw new ArgumentException("La fecha de vencimiento no puede ser anterior a la factura.");
            await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
            try
            {
                // The student must exist and be active at save time, for new invoices and for
                // edits alike.
                var studentExists = await _context.Estudiantes.AnyAsync(e => e.EstudianteId == estudianteId && e.Activo);
                if (!studentExists) throw new InvalidOperationException("Debe seleccionar un estudiante activo y registrado.");
                var factura = facturaId > 0
                    ? await _context.Facturas.FirstOrDefaultAsync(f => f.FacturaId == facturaId)
                    : null;
                var nueva = factura is null;
                // A positive id that no longer matches a row fails instead of silently creating a
                // new invoice.
                if (facturaId > 0 && factura is null) throw new InvalidOperationException("La factura seleccionada ya no existe.");
                if (factura is not null)
                {
                    if (factura.Estado == "Anulada") throw new InvalidOperationException("Una factura anulada no puede modificarse.");
                    // An invoice with any non-annulled payment cannot have its amounts changed;
                    // those payments have to be annulled first.
                    var tienePagosActivos = await _context.Pagos.AnyAsync(p => p.FacturaId == factura.FacturaId && p.Estado != "Anulado");
                    if (tienePagosActivos) throw new InvalidOperationException("La factura tiene pagos registrados. Anule los pagos antes de modificar sus importes.");
                }
                else
                {
                    // A new invoice gets the first unused FAC-nnnn number and the current session
                    // user.
                    factura = new Factura
                    {
                        NumeroFactura = await GenerateUniqueCodeAsync("FAC", code => _context.Facturas.AnyAsync(f => f.NumeroFactura == code)),
                        UsuarioId = _session.UsuarioId
                    };
                    _context.Facturas.Add(factura);
                }

                // Edits overwrite every header field and reset Estado to Pendiente. The real
                // status is recalculated from payments further down.
                factura.EstudianteId = estudianteId;
                factura.FechaFactura = fecha.Date;
                factura.FechaVencimiento = fechaVencimiento.Date;
                factura.Subtotal = subtotal;
                factura.Descuento = descuento;
                factura.Mora = mora;
                factura.Total = total;
                factura.Estado = "Pendiente";
                factura.UsuarioId = _session.UsuarioId;

                // This save assigns FacturaId to a new invoice. The detail line, the initial
                // payment and the audit row all need that id.
                await _context.SaveChangesAsync();
                // Reuses an active concept with the same name or creates and saves one. That save
                // stays inside this transaction and rolls back with it.
                var conceptoPago = await ObtenerOCrearConceptoAsync(concepto, total);
                // Each invoice keeps one detail line. The first one found is reused on edit;
                // otherwise a line with quantity 1 is created.
                var detalle = await _context.FacturaDetalles.FirstOrDefaultAsync(d => d.FacturaId == factura.FacturaId);
                if (detalle is null)
                {
                    detalle = new FacturaDetalle { FacturaId = factura.FacturaId, Cantidad = 1m };
                    _context.FacturaDetalles.Add(detalle);
                }
                detalle.ConceptoPagoId = conceptoPago.ConceptoPagoId;
                detalle.Descripcion = concepto;
                // PrecioUnitario stores the subtotal before discount and late fee, and TotalLinea
                // stores the calculated total.
                detalle.PrecioUnitario = subtotal;
                detalle.TotalLinea = total;
                await _context.SaveChangesAsync();

                // Only a new invoice takes an initial payment, and it is always recorded as cash
                // on the invoice date. When editing, pagado has no effect.
                if (nueva && pagado > 0)
                    await CrearPagoInternoAsync(factura, "Efectivo", pagado, fecha.Date, "Pago inicial");

                // Runs after the initial payment has been saved, so its amount is part of the sum
                // that sets the status.
                await ActualizarEstadoFacturaAsync(factura);
                // Amounts are formatted with the invariant culture, so the audit text uses a dot
                // as the decimal separator on any machine locale.
                AddAudit("Facturas", nueva ? "Crear factura" : "Actualizar factura", factura.FacturaId, $"{factura.NumeroFactura}; Subtotal={subtotal.ToString(CultureInfo.InvariantCulture)}; Descuento={descuento.ToString(CultureInfo.InvariantCulture)}; Mora={mora.ToString(CultureInfo.InvariantCulture)}; Total={total.ToString(CultureInfo.InvariantCulture)}");
                // This final save persists the recalculated status, the audit row and the cash
                // movement added for an initial payment.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
                return factura.FacturaId;
            }
            catch
            {
                await transaction.RollbackAsync();
                // Clearing the tracker discards the header, detail, concept and payment entities
                // touched here. Otherwise a later save on the same context would try to write them
                // again.
                _context.ChangeTracker.Clear();
                throw;
            }
        }

        /// <summary>
        /// A receivable is an invoice dated today with no initial payment, where monto becomes the
        /// subtotal. The student text is resolved before GuardarFacturaAsync performs its
        /// permission checks.
        /// </summary>
        public async Task<int> GuardarCuentaPorCobrarAsync(string estudianteTexto, string concepto, DateTime fechaVencimiento, decimal monto)
        {
            var estudiante = await ObtenerEstudianteRequeridoAsync(estudianteTexto);
            return await GuardarFacturaAsync(estudiante.EstudianteId, concepto, DateTime.Today, fechaVencimiento, monto, 0m, 0);
        }

        /// <summary>
        /// Resolves the student from free text, then follows the same path as the compatibility
        /// overload: due date 30 days after the invoice date, and total used as the subtotal.
        /// </summary>
        public async Task<int> GuardarFacturaPorEstudianteAsync(string estudianteTexto, string concepto, DateTime fecha, decimal total, decimal pagado, string estado, int? usuarioId = null, int facturaId = 0)
        {
            var estudiante = await ObtenerEstudianteRequeridoAsync(estudianteTexto);
            return await GuardarFacturaAsync(estudiante.EstudianteId, concepto, fecha, fecha.Date.AddDays(30), total, pagado, facturaId);
        }

        /// <summary>
        /// Throws InvalidOperationException when no active student matches the text.
        /// </summary>
        public async Task<int> ObtenerEstudianteIdAsync(string estudianteTexto)
        {
            DemandRead();
            var estudiante = await ObtenerEstudianteRequeridoAsync(estudianteTexto);
            return estudiante.EstudianteId;
        }

        public async Task<FinanzasEstudianteDto> ObtenerEstudianteFinanzasAsync(string codigoONombre)
        {
            DemandRead();
            var estudiante = await ObtenerEstudianteRequeridoAsync(codigoONombre);
            // Sums the totals of the student's non-annulled invoices. A student without invoices
            // sums to 0.
            var totalFacturado = await _context.Facturas.AsNoTracking()
                .Where(f => f.EstudianteId == estudiante.EstudianteId && f.Estado != "Anulada")
                .SumAsync(f => f.Total);
            // Counts only active payments, and skips payments on annulled invoices, so the two
            // sums cover the same invoices.
            var totalPagado = await _context.Pagos.AsNoTracking()
                .Where(p => p.Factura.EstudianteId == estudiante.EstudianteId && p.Estado != "Anulado" && p.Factura.Estado != "Anulada")
                .SumAsync(p => p.MontoPagado);
            // Pending is billed minus paid. For example, invoices of 1000 and 500 with 300 paid
            // leave 1200 pending.
            var totalPendiente = totalFacturado - totalPagado;
            return new FinanzasEstudianteDto
            {
                EstudianteId = estudiante.EstudianteId,
                Codigo = estudiante.CodigoEstudiante,
                NombreCompleto = (estudiante.Nombres + " " + estudiante.Apellidos).Trim(),
                Curso = estudiante.CursoActual,
                TotalPendiente = totalPendiente,
                TotalPagado = totalPagado
            };
        }

        public async Task<FinanzasEmpleadoDto> ObtenerEmpleadoFinanzasAsync(string codigoONombre)
        {
            DemandRead();
            // The search text is trimmed and limited to 160 characters before matching.
            var filtro = RequireText(codigoONombre, "Debe indicar el código o nombre del empleado.", 160);
            // Matches an active employee by exact code, or by exact "Nombres Apellidos" with a
            // single space. When several match, the database decides which one is returned.
            var empleado = await _context.Empleados.AsNoTracking()
                .Include(e => e.Cargo)
                .Include(e => e.Departamento)
                .FirstOrDefaultAsync(e => e.Activo && (e.CodigoEmpleado == filtro || e.Nombres + " " + e.Apellidos == filtro));
            if (empleado is null)
                throw new InvalidOperationException("El empleado indicado no existe o está inactivo.");
            return new FinanzasEmpleadoDto
            {
                EmpleadoId = empleado.EmpleadoId,
                Codigo = empleado.CodigoEmpleado,
                NombreCompleto = (empleado.Nombres + " " + empleado.Apellidos).Trim(),
                Cargo = empleado.Cargo?.Nombre ?? string.Empty,
                Departamento = empleado.Departamento?.Nombre ?? string.Empty
            };
        }

        /// <summary>
        /// Nothing is deleted: the invoice is annulled with a fixed reason, and all annulment rules
        /// apply.
        /// </summary>
        public async Task EliminarFacturaAsync(int facturaId)
            => await AnularFacturaAsync(facturaId, "Anulación solicitada desde Finanzas");

        /// <summary>
        /// Marks an invoice as annulled, provided it has no active payments, and audits the reason.
        /// The header row stays, so its number and history remain.
        /// </summary>
        public async Task AnularFacturaAsync(int facturaId, string motivo)
        {
            DemandWrite();
            motivo = RequireText(motivo, "Debe indicar el motivo de anulación.", 500);
            await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
            try
            {
                var factura = await _context.Facturas.FirstOrDefaultAsync(f => f.FacturaId == facturaId);
                if (factura is null) throw new InvalidOperationException("La factura seleccionada ya no existe.");
                // Annulling an invoice that is already annulled writes nothing and returns without
                // error.
                if (factura.Estado != "Anulada")
                {
                    var tienePagosActivos = await _context.Pagos.AnyAsync(p => p.FacturaId == facturaId && p.Estado != "Anulado");
                    // Payments must be annulled first, so each payment's cash movement and audit
                    // trail is reversed on its own.
                    if (tienePagosActivos) throw new InvalidOperationException("La factura tiene pagos activos. Anule primero esos pagos para conservar la trazabilidad.");
                    factura.Estado = "Anulada";
                    AddAudit("Facturas", "Anular factura", factura.FacturaId, factura.NumeroFactura + "; Motivo=" + motivo);
                    await _context.SaveChangesAsync();
                    await transaction.CommitAsync();
                }
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Always records a new payment, because the payment id passed on is 0.
        /// </summary>
        public async Task RegistrarPagoAsync(string numeroFactura, string metodoPago, decimal monto, DateTime fecha, string? referencia = null, int? usuarioId = null)
            => await GuardarPagoAsync(0, numeroFactura, metodoPago, monto, fecha, referencia, usuarioId);

        /// <summary>
        /// Records a payment against an invoice found by number. It rejects annulled invoices and
        /// any amount above the outstanding balance, then saves the payment with its cash movement,
        /// recalculates the invoice status and audits.
        /// </summary>
        public async Task GuardarPagoAsync(int pagoId, string numeroFactura, string metodoPago, decimal monto, DateTime fecha, string? referencia = null, int? usuarioId = null)
        {
            DemandWrite();
            // Recorded payments cannot be changed; a correction means annulling the payment and
            // registering a new one.
            if (pagoId > 0) throw new InvalidOperationException("Un pago contabilizado no se edita. Anúlelo y registre uno nuevo.");
            numeroFactura = RequireText(numeroFactura, "El número de factura es obligatorio.", 30);
            // An unknown method becomes "Otro" instead of failing; a blank method still throws.
            metodoPago = NormalizePaymentMethod(metodoPago);
            ValidatePositive(monto, nameof(monto), "El monto del pago debe ser mayor que cero.");
            referencia = NormalizeOptional(referencia, 250);
            await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
            try
            {
                var factura = await _context.Facturas.FirstOrDefaultAsync(f => f.NumeroFactura == numeroFactura);
                if (factura is null) throw new InvalidOperationException("No existe una factura con ese número.");
                if (factura.Estado == "Anulada") throw new InvalidOperationException("No se pueden registrar pagos en una factura anulada.");
                // The balance is read from the database inside the transaction, counting only
                // active payments.
                var pagado = await _context.Pagos.Where(p => p.FacturaId == factura.FacturaId && p.Estado != "Anulado").SumAsync(p => p.MontoPagado);
                var saldo = factura.Total - pagado;
                // For example, a total of 1000 with 600 already paid leaves 400. A payment of 400
                // is accepted, and 400.01 throws with the balance shown in es-DO currency format.
                if (monto > saldo) throw new InvalidOperationException("El pago excede el saldo pendiente (" + saldo.ToString("C2", CultureInfo.GetCultureInfo("es-DO")) + ").");
                // The helper saves the payment before it returns, so pago.PagoId is a real id when
                // the audit row is written below.
                var pago = await CrearPagoInternoAsync(factura, metodoPago, monto, fecha.Date, referencia);
                await ActualizarEstadoFacturaAsync(factura);
                AddAudit("Pagos", "Registrar pago", pago.PagoId, $"{pago.ReciboNumero}; Factura={factura.NumeroFactura}; Monto={monto.ToString(CultureInfo.InvariantCulture)}");
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                _context.ChangeTracker.Clear();
                throw;
            }
        }

        public async Task EliminarPagoAsync(int pagoId)
            => await AnularPagoAsync(pagoId, "Anulación solicitada desde Finanzas");

        /// <summary>
        /// Marks a payment as annulled with a UTC timestamp and a reason, annuls its cash movement,
        /// recalculates the invoice status and audits, all in one transaction.
        /// </summary>
        public async Task AnularPagoAsync(int pagoId, string motivo)
        {
            DemandWrite();
            motivo = RequireText(motivo, "Debe indicar el motivo de anulación.", 500);
            await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
            try
            {
                var pago = await _context.Pagos.FirstOrDefaultAsync(p => p.PagoId == pagoId);
                if (pago is null) throw new InvalidOperationException("El pago seleccionado ya no existe.");
                // A payment that is already annulled is left untouched, and no error is raised.
                if (pago.Estado != "Anulado")
                {
                    pago.Estado = "Anulado";
                    pago.FechaAnulacionUtc = DateTime.UtcNow;
                    pago.MotivoAnulacion = motivo;
                    // Annuls the cash movement whose origin is this payment, using the same
                    // reason. If no such movement exists, nothing happens.
                    await AnularMovimientoOrigenAsync("Pago", pago.PagoId, motivo);
                    var factura = await _context.Facturas.FirstOrDefaultAsync(f => f.FacturaId == pago.FacturaId);
                    if (factura is not null) await ActualizarEstadoFacturaAsync(factura);
                    AddAudit("Pagos", "Anular pago", pago.PagoId, pago.ReciboNumero + "; Motivo=" + motivo);
                    await _context.SaveChangesAsync();
                    await transaction.CommitAsync();
                }
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Creates a payable when the id is 0 or less, otherwise edits it. The requested state is
        /// reduced to Pagada, Anulada or Pendiente. A paid payable keeps an expense cash movement
        /// for its full amount, and leaving the Pagada state annuls that movement. Returns the
        /// payable id.
        /// </summary>
        public async Task<int> GuardarCuentaPorPagarAsync(int cuentaPorPagarId, string proveedor, string concepto, DateTime vencimiento, decimal monto, string estado)
        {
            DemandWrite();
            proveedor = RequireText(proveedor, "El proveedor es obligatorio.", 200);
            concepto = RequireText(concepto, "El concepto es obligatorio.", 300);
            ValidatePositive(monto, nameof(monto), "El monto debe ser mayor que cero.");
            estado = NormalizePayableState(estado);
            await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
            try
            {
                var cuenta = cuentaPorPagarId > 0
                    ? await _context.CuentasPorPagar.FirstOrDefaultAsync(c => c.CuentaPorPagarId == cuentaPorPagarId)
                    : null;
                // The state before this edit is kept so that a move away from Pagada can be
                // detected after the new state is assigned.
                var estadoAnterior = cuenta?.Estado;
                var nueva = cuenta is null;
                if (cuentaPorPagarId > 0 && cuenta is null) throw new InvalidOperationException("La cuenta por pagar seleccionada ya no existe.");
                // The stored state is checked before any change, so an annulled payable stays
                // frozen whatever state is requested.
                if (cuenta?.Estado == "Anulada") throw new InvalidOperationException("Una cuenta por pagar anulada no puede modificarse.");
                if (cuenta is null)
                {
                    cuenta = new CuentaPorPagar
                    {
                        Codigo = await GenerateUniqueCodeAsync("CXP", code => _context.CuentasPorPagar.AnyAsync(c => c.Codigo == code)),
                        FechaRegistro = DateTime.UtcNow,
                        UsuarioId = _session.UsuarioId
                    };
                    _context.CuentasPorPagar.Add(cuenta);
                }

                cuenta.Proveedor = proveedor;
                cuenta.Concepto = concepto;
                cuenta.FechaVencimiento = vencimiento.Date;
                cuenta.Monto = monto;
                // Payment is all or nothing. For example, a payable of 500 saved as Pagada gets
                // MontoPagado 500, and saving it again as Pendiente sets MontoPagado back to 0.
                cuenta.MontoPagado = estado == "Pagada" ? monto : 0m;
                cuenta.Estado = estado;
                cuenta.UsuarioId = _session.UsuarioId;
                // Saves first, so a new payable has the id used as the cash movement's origin.
                await _context.SaveChangesAsync();
                // A paid payable gets an expense movement dated today. If one already exists, it
                // is updated and set back to Registrado. Leaving Pagada annuls the movement. A
                // payable that was never Pagada touches no cash movement.
                if (estado == "Pagada")
                    await UpsertCajaMovimientoAsync("CuentaPorPagar", cuenta.CuentaPorPagarId, "Egreso", cuenta.Codigo, "Pago a proveedor " + cuenta.Proveedor + ": " + cuenta.Concepto, DateTime.Today, cuenta.MontoPagado, "Registrado");
                else if (string.Equals(estadoAnterior, "Pagada", StringComparison.OrdinalIgnoreCase))
                    await AnularMovimientoOrigenAsync("CuentaPorPagar", cuenta.CuentaPorPagarId, "La cuenta por pagar fue reabierta como pendiente");
                AddAudit("CuentasPorPagar", nueva ? "Crear cuenta por pagar" : "Actualizar cuenta por pagar", cuenta.CuentaPorPagarId, $"{cuenta.Codigo}; Proveedor={proveedor}; Monto={monto.ToString(CultureInfo.InvariantCulture)}");
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
                return cuenta.CuentaPorPagarId;
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Marks a payable as annulled with a UTC timestamp and a reason, and annuls its cash
        /// movement if there is one. A payable that is already annulled is left as it is.
        /// </summary>
        public async Task AnularCuentaPorPagarAsync(int cuentaPorPagarId, string motivo)
        {
            DemandWrite();
            motivo = RequireText(motivo, "Debe indicar el motivo de anulación.", 500);
            await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
            try
            {
                var cuenta = await _context.CuentasPorPagar.FirstOrDefaultAsync(c => c.CuentaPorPagarId == cuentaPorPagarId);
                if (cuenta is null) throw new InvalidOperationException("La cuenta por pagar seleccionada ya no existe.");
                if (cuenta.Estado != "Anulada")
                {
                    cuenta.Estado = "Anulada";
                    cuenta.FechaAnulacionUtc = DateTime.UtcNow;
                    cuenta.MotivoAnulacion = motivo;
                    await AnularMovimientoOrigenAsync("CuentaPorPagar", cuenta.CuentaPorPagarId, motivo);
                    AddAudit("CuentasPorPagar", "Anular cuenta por pagar", cuenta.CuentaPorPagarId, cuenta.Codigo + "; Motivo=" + motivo);
                    await _context.SaveChangesAsync();
                    await transaction.CommitAsync();
                }
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Creates an income record when the id is 0 or less, otherwise edits it. The linked
        /// Ingreso cash movement is kept in step with the record. Returns the income id.
        /// </summary>
        public async Task<int> GuardarIngresoAsync(int ingresoId, string concepto, string categoria, DateTime fecha, decimal monto)
        {
            DemandWrite();
            concepto = RequireText(concepto, "El concepto del ingreso es obligatorio.", 220);
            categoria = RequireText(categoria, "La categoría del ingreso es obligatoria.", 80);
            ValidatePositive(monto, nameof(monto), "El monto del ingreso debe ser mayor que cero.");
            await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
            try
            {
                var ingreso = ingresoId > 0
                    ? await _context.Ingresos.FirstOrDefaultAsync(i => i.IngresoId == ingresoId)
                    : null;
                var nuevo = ingreso is null;
                if (ingresoId > 0 && ingreso is null) throw new InvalidOperationException("El ingreso seleccionado ya no existe.");
                // Annulled income cannot be edited. The check runs before any field is changed.
                if (ingreso?.Estado == "Anulado") throw new InvalidOperationException("Un ingreso anulado no puede modificarse.");
                if (ingreso is null)
                {
                    // New income starts as Registrado. Edits keep their current state, which at
                    // this point can only be non-annulled.
                    ingreso = new Ingreso
                    {
                        CodigoIngreso = await GenerateUniqueCodeAsync("ING", code => _context.Ingresos.AnyAsync(i => i.CodigoIngreso == code)),
                        Estado = "Registrado",
                        UsuarioId = _session.UsuarioId,
                        FechaRegistro = DateTime.UtcNow
                    };
                    _context.Ingresos.Add(ingreso);
                }

                ingreso.Concepto = concepto;
                ingreso.Categoria = categoria;
                ingreso.Fecha = fecha.Date;
                ingreso.Monto = monto;
                ingreso.UsuarioId = _session.UsuarioId;
                // Saves first, so a new record has the IngresoId used as the cash movement's
                // origin.
                await _context.SaveChangesAsync();
                // Creates the movement or updates it in place with the new concept, date and
                // amount. The income code is appended to the concept.
                await UpsertCajaMovimientoAsync("Ingreso", ingreso.IngresoId, "Ingreso", ingreso.CodigoIngreso, ingreso.Concepto, ingreso.Fecha, ingreso.Monto, ingreso.Estado);
                AddAudit("Ingresos", nuevo ? "Crear ingreso" : "Actualizar ingreso", ingreso.IngresoId, ingreso.CodigoIngreso + "; Monto=" + monto.ToString(CultureInfo.InvariantCulture));
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
                return ingreso.IngresoId;
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Annuls an income record and its cash movement with the given reason. If the record is
        /// already annulled, nothing is written.
        /// </summary>
        public async Task AnularIngresoAsync(int ingresoId, string motivo)
        {
            DemandWrite();
            motivo = RequireText(motivo, "Debe indicar el motivo de anulación.", 500);
            await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
            try
            {
                var ingreso = await _context.Ingresos.FirstOrDefaultAsync(i => i.IngresoId == ingresoId);
                if (ingreso is null) throw new InvalidOperationException("El ingreso seleccionado ya no existe.");
                if (ingreso.Estado != "Anulado")
                {
                    ingreso.Estado = "Anulado";
                    ingreso.FechaAnulacionUtc = DateTime.UtcNow;
                    ingreso.MotivoAnulacion = motivo;
                    await AnularMovimientoOrigenAsync("Ingreso", ingreso.IngresoId, motivo);
                    AddAudit("Ingresos", "Anular ingreso", ingreso.IngresoId, ingreso.CodigoIngreso + "; Motivo=" + motivo);
                    await _context.SaveChangesAsync();
                    await transaction.CommitAsync();
                }
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Creates or edits an expense and keeps its Egreso cash movement in step, the same way as
        /// income. Returns the expense id.
        /// </summary>
        public async Task<int> GuardarEgresoAsync(int egresoId, string concepto, string? categoria, DateTime fecha, decimal monto, int? usuarioId = null)
        {
            DemandWrite();
            concepto = RequireText(concepto, "El concepto del egreso es obligatorio.", 220);
            // A blank category becomes "Otros", so this check can only fail when the category is
            // longer than 80 characters.
            categoria = RequireText(string.IsNullOrWhiteSpace(categoria) ? "Otros" : categoria, "La categoría del egreso es obligatoria.", 80);
            ValidatePositive(monto, nameof(monto), "El monto del egreso debe ser mayor que cero.");
            await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
            try
            {
                var egreso = egresoId > 0
                    ? await _context.Egresos.FirstOrDefaultAsync(e => e.EgresoId == egresoId)
                    : null;
                var nuevo = egreso is null;
                if (egresoId > 0 && egreso is null) throw new InvalidOperationException("El egreso seleccionado ya no existe.");
                if (egreso?.Estado == "Anulado") throw new InvalidOperationException("Un egreso anulado no puede modificarse.");
                if (egreso is null)
                {
                    egreso = new Egreso
                    {
                        CodigoEgreso = await GenerateUniqueCodeAsync("EGR", code => _context.Egresos.AnyAsync(e => e.CodigoEgreso == code)),
                        Estado = "Registrado",
                        UsuarioId = _session.UsuarioId,
                        FechaRegistro = DateTime.UtcNow
                    };
                    _context.Egresos.Add(egreso);
                }

                egreso.Concepto = concepto;
                egreso.Categoria = categoria;
                egreso.Fecha = fecha.Date;
                egreso.Monto = monto;
                egreso.UsuarioId = _session.UsuarioId;
                await _context.SaveChangesAsync();
                // Saved first, the expense id serves as the origin key of its cash movement. The
                // expense code is appended to the concept.
                await UpsertCajaMovimientoAsync("Egreso", egreso.EgresoId, "Egreso", egreso.CodigoEgreso, egreso.Concepto, egreso.Fecha, egreso.Monto, egreso.Estado);
                AddAudit("Egresos", nuevo ? "Crear egreso" : "Actualizar egreso", egreso.EgresoId, egreso.CodigoEgreso + "; Monto=" + monto.ToString(CultureInfo.InvariantCulture));
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
                return egreso.EgresoId;
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Nothing is deleted: the expense is annulled with a fixed reason.
        /// </summary>
        public async Task EliminarEgresoAsync(int egresoId)
            => await AnularEgresoAsync(egresoId, "Anulación solicitada desde Finanzas");

        /// <summary>
        /// Annuls an expense and its cash movement with the given reason. If the expense is already
        /// annulled, nothing is written.
        /// </summary>
        public async Task AnularEgresoAsync(int egresoId, string motivo)
        {
            DemandWrite();
            motivo = RequireText(motivo, "Debe indicar el motivo de anulación.", 500);
            await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
            try
            {
                var egreso = await _context.Egresos.FirstOrDefaultAsync(e => e.EgresoId == egresoId);
                if (egreso is null) throw new InvalidOperationException("El egreso seleccionado ya no existe.");
                if (egreso.Estado != "Anulado")
                {
                    egreso.Estado = "Anulado";
                    egreso.FechaAnulacionUtc = DateTime.UtcNow;
                    egreso.MotivoAnulacion = motivo;
                    await AnularMovimientoOrigenAsync("Egreso", egreso.EgresoId, motivo);
                    AddAudit("Egresos", "Anular egreso", egreso.EgresoId, egreso.CodigoEgreso + "; Motivo=" + motivo);
                    await _context.SaveChangesAsync();
                    await transaction.CommitAsync();
                }
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Records a manual cash movement that has no source document and returns its id.
        /// </summary>
        public async Task<long> RegistrarAjusteCajaAsync(string tipo, string concepto, DateTime fecha, decimal monto)
        {
            DemandWrite();
            // FinancialIntegrityRules turns the requested movement type into its stored form.
            tipo = NormalizeCashType(tipo);
            concepto = RequireText(concepto, "El concepto del movimiento es obligatorio.", 300);
            ValidatePositive(monto, nameof(monto), "El monto del movimiento debe ser mayor que cero.");
            await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
            try
            {
                // OrigenTipo is "AjusteManual" and OrigenId is not set. Upsert and
                // AnularMovimientoOrigenAsync look up only the origin types used in this class, so
                // they never pick up a manual adjustment.
                var movimiento = new CajaMovimiento
                {
                    CodigoMovimiento = await GenerateUniqueCodeAsync("CAJ", code => _context.CajaMovimientos.AnyAsync(c => c.CodigoMovimiento == code)),
                    Tipo = tipo,
                    OrigenTipo = "AjusteManual",
                    Concepto = concepto,
                    Fecha = fecha.Date,
                    Monto = monto,
                    Estado = "Registrado",
                    UsuarioId = _session.UsuarioId,
                    FechaRegistro = DateTime.UtcNow
                };
                _context.CajaMovimientos.Add(movimiento);
                // Saves before the audit so the audit row carries the generated CajaMovimientoId.
                await _context.SaveChangesAsync();
                AddAudit("CajaMovimientos", "Registrar ajuste de caja", movimiento.CajaMovimientoId, $"{movimiento.CodigoMovimiento}; Tipo={tipo}; Monto={monto.ToString(CultureInfo.InvariantCulture)}");
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
                return movimiento.CajaMovimientoId;
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Adds a payment with a new REC-nnnn receipt number and saves it, then adds its cash
        /// movement without saving. The caller must save again to persist that movement.
        /// </summary>
        private async Task<Pago> CrearPagoInternoAsync(Factura factura, string metodoPago, decimal monto, DateTime fecha, string? referencia)
        {
            var pago = new Pago
            {
                FacturaId = factura.FacturaId,
                ReciboNumero = await GenerateUniqueCodeAsync("REC", code => _context.Pagos.AnyAsync(p => p.ReciboNumero == code)),
                MetodoPago = NormalizePaymentMethod(metodoPago),
                MontoPagado = monto,
                FechaPago = fecha.Date,
                Referencia = NormalizeOptional(referencia, 250),
                UsuarioId = _session.UsuarioId,
                Estado = "Registrado"
            };
            _context.Pagos.Add(pago);
            // The save assigns PagoId, which is the origin key of the cash movement created next.
            await _context.SaveChangesAsync();
            await UpsertCajaMovimientoAsync("Pago", pago.PagoId, "Ingreso", pago.ReciboNumero, "Pago de factura " + factura.NumeroFactura, pago.FechaPago, pago.MontoPagado, pago.Estado);
            return pago;
        }

        /// <summary>
        /// Keeps one cash movement per origin type and origin id: it creates one with a new CAJ
        /// code, or updates the existing one. The caller is responsible for saving.
        /// </summary>
        private async Task UpsertCajaMovimientoAsync(string origenTipo, long origenId, string tipo, string codigoOrigen, string concepto, DateTime fecha, decimal monto, string estado)
        {
            var movimiento = await _context.CajaMovimientos.FirstOrDefaultAsync(c => c.OrigenTipo == origenTipo && c.OrigenId == origenId);
            if (movimiento is null)
            {
                movimiento = new CajaMovimiento
                {
                    CodigoMovimiento = await GenerateUniqueCodeAsync("CAJ", code => _context.CajaMovimientos.AnyAsync(c => c.CodigoMovimiento == code)),
                    OrigenTipo = origenTipo,
                    OrigenId = origenId,
                    UsuarioId = _session.UsuarioId,
                    FechaRegistro = DateTime.UtcNow
                };
                _context.CajaMovimientos.Add(movimiento);
            }
            movimiento.Tipo = tipo;
            // The source code is appended in parentheses. For example, "Pago de factura FAC-0003"
            // with receipt REC-0007 becomes "Pago de factura FAC-0003 (REC-0007)".
            movimiento.Concepto = concepto + " (" + codigoOrigen + ")";
            movimiento.Fecha = fecha.Date;
            movimiento.Monto = monto;
            // Any state other than "Anulado" is stored as "Registrado", and the annulment date and
            // reason are cleared. Updating a previously annulled movement therefore reactivates
            // it.
            movimiento.Estado = estado == "Anulado" ? "Anulado" : "Registrado";
            movimiento.FechaAnulacionUtc = estado == "Anulado" ? DateTime.UtcNow : null;
            movimiento.MotivoAnulacion = estado == "Anulado" ? "Anulación del documento de origen" : null;
        }

        /// <summary>
        /// Annuls the movement tied to a source document, without saving. A source with no movement
        /// is ignored.
        /// </summary>
        private async Task AnularMovimientoOrigenAsync(string origenTipo, long origenId, string motivo)
        {
            var movimiento = await _context.CajaMovimientos.FirstOrDefaultAsync(c => c.OrigenTipo == origenTipo && c.OrigenId == origenId);
            if (movimiento is null) return;
            movimiento.Estado = "Anulado";
            movimiento.FechaAnulacionUtc = DateTime.UtcNow;
            movimiento.MotivoAnulacion = motivo;
        }

        /// <summary>
        /// Reuses an active concept whose name matches exactly, or creates one. A new concept uses
        /// the name as its description and the current invoice total as its default amount.
        /// </summary>
        private async Task<ConceptoPago> ObtenerOCrearConceptoAsync(string nombre, decimal monto)
        {
            // The effective limit for an invoice concept is 160 characters, tighter than the 300
            // the invoice itself allows.
            nombre = RequireText(nombre, "El concepto es obligatorio.", 160);
            var concepto = await _context.ConceptosPago.FirstOrDefaultAsync(c => c.Nombre == nombre && c.Activo);
            if (concepto is not null) return concepto;
            concepto = new ConceptoPago { Nombre = nombre, Descripcion = nombre, MontoDefault = monto, Activo = true };
            _context.ConceptosPago.Add(concepto);
            // Saved immediately so the returned concept has the ConceptoPagoId that the detail
            // line needs.
            await _context.SaveChangesAsync();
            return concepto;
        }

        /// <summary>
        /// Finds an active student from free text such as "12 - Ana Pérez", a student code, or
        /// "Nombres Apellidos". Throws when nothing matches.
        /// </summary>
        private async Task<Estudiante> ObtenerEstudianteRequeridoAsync(string valor)
        {
            var texto = (valor ?? string.Empty).Trim();
            // Splits at the first hyphen only. "12 - Ana Pérez" gives "12 " and " Ana Pérez".
            // "EST-001" gives "EST" and "001", and since "EST" is not a number the whole text is
            // matched as a code.
            var partesId = texto.Split('-', 2, StringSplitOptions.RemoveEmptyEntries);
            if (partesId.Length > 0 && int.TryParse(partesId[0].Trim(), out var id))
            {
                var porId = await _context.Estudiantes.FirstOrDefaultAsync(e => e.EstudianteId == id && e.Activo);
                if (porId is not null) return porId;
                // When the numeric prefix is not an active student's id, the search falls back to
                // the text after the hyphen. Without a hyphen, that text is empty.
                texto = partesId.Length > 1 ? partesId[1].Trim() : string.Empty;
            }
            return await _context.Estudiantes.FirstOrDefaultAsync(e => e.Activo &&
                    (e.CodigoEstudiante == texto ||
                        e.Nombres + " " + e.Apellidos == texto))
                ?? throw new InvalidOperationException("El estudiante indicado no existe o está inactivo. Regístrelo antes de crear la factura.");
        }

        /// <summary>
        /// Sums the invoice's active payments from the database and sets the calculated status. An
        /// annulled invoice is never changed.
        /// </summary>
        private async Task ActualizarEstadoFacturaAsync(Factura factura)
        {
            if (factura.Estado == "Anulada") return;
            var pagado = await _context.Pagos.Where(p => p.FacturaId == factura.FacturaId && p.Estado != "Anulado").SumAsync(p => p.MontoPagado);
            factura.Estado = CalcularEstadoFactura(factura.Estado, factura.Total, pagado, factura.FechaVencimiento);
        }

        /// <summary>
        /// Uses today's date, so the same invoice can get a different status on a later day.
        /// </summary>
        private static string CalcularEstadoFactura(string? estadoPersistido, decimal total, decimal pagado, DateTime vencimiento)
            => FinancialIntegrityRules.CalculateInvoiceStatus(estadoPersistido, total, pagado, vencimiento, DateTime.Today);

        /// <summary>
        /// Uses today's date, like the invoice status, so payable status also depends on the day it
        /// is read.
        /// </summary>
        private static string CalcularEstadoCuentaPorPagar(CuentaPorPagar cuenta)
            => FinancialIntegrityRules.CalculatePayableStatus(cuenta.Estado, cuenta.Monto, cuenta.MontoPagado, cuenta.FechaVencimiento, DateTime.Today);

        /// <summary>
        /// Read access requires the FINANZAS_ADMIN permission; without it,
        /// UnauthorizedAccessException is thrown.
        /// </summary>
        private void DemandRead()
        {
            if (!_session.HasPermission("FINANZAS_ADMIN"))
                throw new UnauthorizedAccessException("No tiene permiso para consultar Finanzas.");
        }

        /// <summary>
        /// Checks the permission first, then the write-access guard, so a user without the
        /// permission fails before the guard runs.
        /// </summary>
        private void DemandWrite()
        {
            DemandRead();
            _writeGuard.DemandWriteAccess();
        }

        /// <summary>
        /// Only adds the audit row to the context. It is written by the caller's next
        /// SaveChangesAsync and rolled back together with the transaction. The time is local, while
        /// annulment timestamps elsewhere are UTC.
        /// </summary>
        private void AddAudit(string table, string action, object recordId, string detail)
        {
            _context.AuditoriaSistema.Add(new AuditoriaSistema
            {
                UsuarioId = _session.UsuarioId,
                Modulo = "Finanzas",
                Accion = action,
                TablaAfectada = table,
                RegistroId = Convert.ToString(recordId, CultureInfo.InvariantCulture),
                ValorNuevo = detail,
                Equipo = Environment.MachineName,
                Fecha = DateTime.Now
            });
        }

        /// <summary>
        /// Returns the first unused code from PREFIX-0001 to PREFIX-9999, with one existence query
        /// per attempt. If 0001 and 0003 are taken, the result is 0002, so gaps are filled. When
        /// all 9999 codes are taken, it throws.
        /// </summary>
        private static async Task<string> GenerateUniqueCodeAsync(string prefix, Func<string, Task<bool>> existsAsync)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(prefix);
            ArgumentNullException.ThrowIfNull(existsAsync);
            for (var number = 1; number <= 9999; number++)
            {
                var code = prefix + "-" + number.ToString("D4", CultureInfo.InvariantCulture);
                // The check runs against the database, so an entity that has been added but not
                // saved does not count as taken.
                if (!await existsAsync(code))
                    return code;
            }
            throw new InvalidOperationException("No fue posible generar un código contable único.");
        }

        /// <summary>
        /// Trims, rejects empty text with the caller's message, and rejects text over the limit
        /// with a generic message. The length is measured after trimming, so "  abc  " passes a
        /// limit of 3 as "abc".
        /// </summary>
        private static string RequireText(string? value, string message, int maxLength)
        {
            var text = (value ?? string.Empty).Trim();
            if (text.Length == 0) throw new ArgumentException(message);
            if (text.Length > maxLength) throw new ArgumentException($"El texto no puede exceder {maxLength} caracteres.");
            return text;
        }

        /// <summary>
        /// Blank or null becomes null. Other text is trimmed and must fit within the limit.
        /// </summary>
        private static string? NormalizeOptional(string? value, int maxLength)
        {
            var text = (value ?? string.Empty).Trim();
            if (text.Length == 0) return null;
            if (text.Length > maxLength) throw new ArgumentException($"El texto no puede exceder {maxLength} caracteres.");
            return text;
        }

        private static void ValidatePositive(decimal value, string paramName, string message)
            => FinancialIntegrityRules.ValidateMoney(value, paramName, message);

        /// <summary>
        /// A known method keeps the casing the caller typed, so "efectivo" is stored as "efectivo".
        /// Any unknown method becomes "Otro".
        /// </summary>
        private static string NormalizePaymentMethod(string? value)
        {
            var method = RequireText(value, "El método de pago es obligatorio.", 60);
            return PaymentMethods.Contains(method) ? method : "Otro";
        }

        private static string NormalizeCashType(string? value)
            => FinancialIntegrityRules.NormalizeCashType(value);

        /// <summary>
        /// Matches ignoring case and returns the canonical spelling. Any value other than Pagada or
        /// Anulada, such as "Vencida", becomes "Pendiente".
        /// </summary>
        private static string NormalizePayableState(string? value)
        {
            var state = RequireText(value, "El estado es obligatorio.", 40);
            return state.Equals("Pagada", StringComparison.OrdinalIgnoreCase) ? "Pagada"
                : state.Equals("Anulada", StringComparison.OrdinalIgnoreCase) ? "Anulada"
                : "Pendiente";
        }
    }
}
