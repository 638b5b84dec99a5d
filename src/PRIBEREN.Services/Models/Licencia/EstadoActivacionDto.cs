namespace PRIBEREN.Services;

/// <summary>
/// Resultado público de la activación y validación de licencia en el escritorio.
/// </summary>
/// <remarks>
/// Este tipo se expone en PascalCase porque forma parte de la superficie pública
/// consumida desde la capa WPF y no debe depender del acceso permisivo a
/// propiedades dinámicas.
/// </remarks>
public sealed class EstadoActivacionDto
{
	/// <summary>
	/// Obtiene o establece el identificador del equipo.
	/// </summary>
	/// <remarks>
	/// Este identificador debe utilizarse al generar
	/// <see cref="ActivationProof"/> y al comparar el estado local.
	/// </remarks>
	public string EquipmentId { get; set; } = string.Empty;

    /// <summary>
    /// Alias de compatibilidad para código existente que utiliza la forma histórica.
    /// </summary>
    public string EquipoId
    {
        // Both names read and write the same backing value.
        get => EquipmentId;
        set => EquipmentId = value;
    }

	/// <summary>
	/// Obtiene o establece la clave de máquina persistente asociada al equipo.
	/// </summary>
	/// <remarks>
	/// La propiedad no se inicializa automáticamente en el constructor.
	/// Los consumidores deben comprobar que su valor no está vacío antes de
	/// utilizarla.
	/// </remarks>
	public string MachineKey { get; set; } = string.Empty;

	/// <summary>
	/// Obtiene o establece la fecha y hora UTC de inicio del periodo de prueba.
	/// </summary>
	/// <remarks>
	/// Este valor debe conservarse durante una reinstalación o reparación del
	/// escritorio para impedir reinicios del periodo de evaluación.
	/// </remarks>
	public DateTime TrialInicio { get; set; }

	/// <summary>
	/// Obtiene o establece la fecha y hora UTC de finalización del periodo de prueba.
	/// </summary>
	/// <remarks>
	/// Este valor se calcula a partir de <see cref="TrialInicio"/> y no representa
	/// la expiración de una licencia productiva.
	/// </remarks>
	public DateTime TrialFin { get; set; }

	public string TipoLicencia { get; set; } = string.Empty;

	public string SerialActivado { get; set; } = string.Empty;

	/// <summary>
	/// Obtiene o establece la fecha y hora UTC en la que se activó la licencia productiva.
	/// </summary>
	/// <remarks>
	/// El valor es nulo mientras el equipo utiliza únicamente el periodo de prueba.
	/// </remarks>
	public DateTime? FechaActivacion { get; set; }

	/// <summary>
	/// Obtiene o establece la fecha y hora UTC de vencimiento de la licencia productiva.
	/// </summary>
	public DateTime FechaExpiracion { get; set; }

	public string Estado { get; set; } = string.Empty;

	/// <summary>
	/// Obtiene o establece la firma de activación emitida por Server.
	/// </summary>
	/// <remarks>
	/// Debe verificarse junto con <see cref="EquipmentId"/> y
	/// <see cref="MachineKey"/> antes de considerar válida la licencia local.
	/// </remarks>
	public string ActivationProof { get; set; } = string.Empty;

	/// <summary>
	/// Obtiene o establece la fecha y hora UTC de la más reciente validación correcta contra Server.
	/// </summary>
	public DateTime FechaUltimaValidacionUtc { get; set; }

	public DateTime FechaServidorUtc { get; set; }
	public int SchemaVersion { get; set; }
	public bool Bloqueada { get; set; }
	/// <summary>
	/// Obtiene la cantidad de días restantes antes de la expiración.
	/// </summary>
	/// <remarks>
	/// La propiedad no recibe valor desde un campo almacenado. Calcula el resultado
	/// en cada acceso mediante <c>DateTime.UtcNow</c>, aplica un límite inferior de
	/// cero días y redondea hacia arriba las fracciones de día mediante
	/// <see cref="Math.Ceiling(double)"/>.
	/// </remarks>
	public int DiasRestantes => Math.Max(0, (int)Math.Ceiling((FechaExpiracion - DateTime.UtcNow).TotalDays));

	public string Codigo { get; set; } = string.Empty;
	public string Mensaje { get; set; } = string.Empty;

	/// <summary>
	/// Blocked state where trial start, trial end and expiration are all the same instant. This
	/// gives an empty trial range, and DiasRestantes returns 0 because the negative or zero
	/// difference is clamped.
	/// </summary>
	public static EstadoActivacionDto SinLicencia(string equipmentId)
	{
		var now = DateTime.UtcNow;

		return new EstadoActivacionDto
		{
			EquipmentId = equipmentId,
			TrialInicio = now,
			TrialFin = now,
			TipoLicencia = "Sin licencia",
			FechaExpiracion = now,
			Estado = "Sin licencia",
			FechaUltimaValidacionUtc = now,
			FechaServidorUtc = now,
			Bloqueada = true,
			Codigo = "NO_LICENSE",
			Mensaje = "No existe una licencia productiva activa para este equipo."
		};
	}

	/// <summary>
	/// Starts from SinLicencia, so it stays blocked with the same dates. Only Codigo, Estado and
	/// Mensaje differ.
	/// </summary>
	public static EstadoActivacionDto ConfiguracionIncompleta(
		string equipmentId,
		string message)
	{
		var status = SinLicencia(equipmentId);

		status.Codigo = "CONFIG_KEY";
		status.Estado = "Configuración incompleta";
		status.Mensaje = message;

		return status;
	}
}
