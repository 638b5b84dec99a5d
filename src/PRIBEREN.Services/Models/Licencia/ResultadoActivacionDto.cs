namespace PRIBEREN.Services;

/// <summary>
/// Representa el resultado devuelto tras solicitar la activación de una licencia en Server.
/// </summary>
/// <remarks>
/// Este contrato informa si la activación fue autorizada y proporciona el código,
/// el mensaje y los datos principales de la licencia devuelta por Server.
/// </remarks>
public sealed class ResultadoActivacionDto
{
	/// <summary>
	/// Obtiene o establece un valor que indica si la activación de la licencia se completó correctamente.
	/// </summary>
	/// <remarks>
	/// Este valor debe evaluarse antes de actualizar el estado local de la licencia
	/// o comunicar un resultado favorable a la aplicación cliente.
	/// </remarks>
	public bool Correcta { get; set; }

	/// <summary>
	/// Obtiene o establece el código devuelto por Server para identificar el resultado de la operación.
	/// </summary>
	/// <remarks>
	/// La aplicación cliente debe utilizar este código para interpretar el resultado
	/// de la validación de la licencia, como éxito, error o estado no válido.
	/// </remarks>
	public string Codigo { get; set; } = string.Empty;

	/// <summary>
	/// Obtiene o establece el mensaje descriptivo devuelto por Server durante la activación de la licencia.
	/// </summary>
	/// <remarks>
	/// Este mensaje puede mostrarse al usuario o almacenarse temporalmente como
	/// información de diagnóstico cuando la operación no se complete correctamente.
	/// </remarks>
	public string Mensaje { get; set; } = string.Empty;

	/// <summary>
	/// Obtiene o establece el tipo de licencia que Server asigna al equipo cliente.
	/// </summary>
	/// <remarks>
	/// Este valor identifica las características o alcance de la licencia de escritorio,
	/// como tipo, edición o nivel de uso, para que la aplicación cliente aplique el
	/// comportamiento correspondiente.
	/// </remarks>
	public string TipoLicencia { get; set; } = string.Empty;

	/// <summary>
	/// Obtiene o establece la fecha en que finaliza la vigencia de la licencia del equipo cliente.
	/// </summary>
	/// <remarks>
	/// Este valor debe utilizarse antes de permitir el acceso a la aplicación
	/// escritorio y para mostrar el periodo restante de uso de la licencia.
	/// </remarks>
	public DateTime? FechaExpiracion { get; set; }

	/// <summary>
	/// Crea un resultado satisfactorio de activación de licencia.
	/// </summary>
	public static ResultadoActivacionDto Ok(string type, DateTime expiration, string message)
		=> new()
		{
			Correcta = true,
			Codigo = "ACTIVATED",
			Mensaje = message,
			TipoLicencia = type,
			FechaExpiracion = expiration
		};

	/// <summary>
	/// Crea un resultado de error de activación de licencia.
	/// </summary>
	public static ResultadoActivacionDto Error(string code, string message)
		=> new() { Correcta = false, Codigo = code, Mensaje = message };
}
