namespace PRIBEREN.Reporting;

/// <summary>
/// Escribe un archivo exportado sin dejarlo a medias: primero a un temporal en la misma carpeta y luego lo reemplaza.
/// </summary>
public static class ReportFileWriter
{
    /// <summary>
    /// The temp file sits in the target folder so the final Move is a rename on the same volume.
    /// CreateNew with a GUID name never reuses an existing file. If anything throws, finally
    /// removes the temp.
    /// </summary>
    public static void WriteAllBytesAtomic(string path, byte[] bytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(bytes);

        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath)!;
        Directory.CreateDirectory(directory);
        var tempPath = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(flushToDisk: true);
            }

            File.Move(tempPath, fullPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }
}
