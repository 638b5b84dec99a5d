/*
 * Writes one-line audit events to a per-day text file under the local application data folder, and
 * reads back the current day's file. The constructor settles the folder, and RegistrarEventoAsync
 * builds a pipe-separated line from fields passed through Sanitize. ObtenerEventosAsync returns
 * the lines of that same day's file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace PRIBEREN.Security
{
    public class AuditService
    {
        private readonly string _logPath;

        public AuditService()
        {
            _logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PRIBEREN",
                "Logs"
            );

            if (!Directory.Exists(_logPath))
            {
                Directory.CreateDirectory(_logPath);
            }
        }

        public async Task RegistrarEventoAsync(string usuario, string accion, string modulo, string detalle)
        {
            // The file name uses the local date, so an event written after midnight goes to the
            // next day's file.
            string archivo = Path.Combine(_logPath, $"Audit_{DateTime.Now:yyyyMMdd}.log");

            // Line breaks are removed from every field so that each event takes exactly one line
            // when read back.
            string linea =
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | " +
                $"Usuario:{Sanitize(usuario)} | " +
                $"Modulo:{Sanitize(modulo)} | " +
                $"Accion:{Sanitize(accion)} | " +
                $"Detalle:{Sanitize(detalle)}";

            await File.AppendAllTextAsync(archivo, linea + Environment.NewLine, Encoding.UTF8);
        }

        public async Task<List<string>> ObtenerEventosAsync()
        {
            string archivo = Path.Combine(_logPath, $"Audit_{DateTime.Now:yyyyMMdd}.log");

            // A day with no events yields an empty list rather than an exception.
            if (!File.Exists(archivo))
                return new List<string>();

            var lineas = await File.ReadAllLinesAsync(archivo);
            return lineas.ToList();
        }

        /// <summary>
        /// Null becomes empty, and each CR or LF becomes a space, so "a\r\nb" turns into "a  b".
        /// </summary>
        internal static string Sanitize(string value) => (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
    }
}
