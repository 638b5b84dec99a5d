/*
 * Exception thrown when a data write is attempted in read-only mode.
 */
namespace PRIBEREN.Data.Access;

public sealed class ReadOnlyModeException : InvalidOperationException
{
    public ReadOnlyModeException()
        : base("PRIBEREN está en modo de sólo lectura. Active una licencia para modificar datos.")
    {
    }
}
