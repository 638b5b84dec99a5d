/*
 * Finance data shapes: payments, incomes, expenses, cash movements, payables, payment concepts,
 * and the student and employee lookups used by finance. Money amounts are decimal, which avoids
 * binary rounding of currency. Only Referencia and the student's Curso are nullable, and the other
 * strings default to empty.
 */
namespace PRIBEREN.Services.Finanzas
{
    public sealed class PagoFinanzaDto
    {
        /// <summary>
        /// A payment refers to its invoice both by FacturaId and by the text NumeroFactura, and it
        /// has its own ReciboNumero.
        /// </summary>
        public int PagoId { get; set; }
        public int FacturaId { get; set; }
        public string ReciboNumero { get; set; } = string.Empty;
        public string NumeroFactura { get; set; } = string.Empty;
        public string Estudiante { get; set; } = string.Empty;
        public DateTime Fecha { get; set; }
        public decimal Monto { get; set; }
        public string MetodoPago { get; set; } = string.Empty;
        public string? Referencia { get; set; }
        public string Estado { get; set; } = string.Empty;
    }

    public sealed class IngresoFinanzaDto
    {
        public int IngresoId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Concepto { get; set; } = string.Empty;
        public string Categoria { get; set; } = string.Empty;
        public DateTime Fecha { get; set; }
        public decimal Monto { get; set; }
        public string Estado { get; set; } = string.Empty;
    }

    public sealed class EgresoFinanzaDto
    {
        public int EgresoId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Concepto { get; set; } = string.Empty;
        public string Categoria { get; set; } = string.Empty;
        public DateTime Fecha { get; set; }
        public decimal Monto { get; set; }
        public string Estado { get; set; } = string.Empty;
    }

    public sealed class CajaMovimientoDto
    {
        /// <summary>
        /// Cash movements use a long key, unlike the int keys of the other finance rows.
        /// </summary>
        public long CajaMovimientoId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Concepto { get; set; } = string.Empty;
        /// <summary>
        /// Tipo and Origen are free text, and nothing here links a movement to an income or expense
        /// row.
        /// </summary>
        public string Tipo { get; set; } = string.Empty;
        public string Origen { get; set; } = string.Empty;
        public DateTime Fecha { get; set; }
        public decimal Monto { get; set; }
        public string Estado { get; set; } = string.Empty;
    }

    public sealed class CuentaPorPagarDto
    {
        public int CuentaPorPagarId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Proveedor { get; set; } = string.Empty;
        public string Concepto { get; set; } = string.Empty;
        public DateTime Vencimiento { get; set; }
        public decimal Monto { get; set; }
        /// <summary>
        /// A payable keeps the full Monto and the amount paid so far. The balance is not stored:
        /// 5000 owed with 1500 paid leaves 3500, which callers must work out themselves.
        /// </summary>
        public decimal MontoPagado { get; set; }
        public string Estado { get; set; } = string.Empty;
    }

    public sealed class ConceptoPagoDto
    {
        public int ConceptoPagoId { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        public decimal MontoDefault { get; set; }
        public bool Activo { get; set; }
    }

    public sealed class FinanzasEstudianteDto
    {
        public int EstudianteId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string NombreCompleto { get; set; } = string.Empty;
        public string? Curso { get; set; }
        /// <summary>
        /// Both totals are sums supplied by whoever builds the row; this type does not recompute
        /// them.
        /// </summary>
        public decimal TotalPendiente { get; set; }
        public decimal TotalPagado { get; set; }
    }

    public sealed class FinanzasEmpleadoDto
    {
        public int EmpleadoId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string NombreCompleto { get; set; } = string.Empty;
        /// <summary>
        /// Cargo and Departamento arrive as text names, not ids.
        /// </summary>
        public string Cargo { get; set; } = string.Empty;
        public string Departamento { get; set; } = string.Empty;
    }
}
