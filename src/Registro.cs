/*
 * Appends one tab-separated line per recorded action to a monthly text file. The file goes in the
 * first writable folder among shared and per-user application data, with the temp folder as a last
 * resort. A lock serialises writes, and any logging failure is swallowed.
 */
namespace AdministradorDatos;

static class Registro
{
    static readonly object Cerrojo = new();

    public static string Carpeta()
    {
        string? destino = null;
        // Each folder is probed by writing and deleting a test file, since CreateDirectory also
        // succeeds on an existing folder the user cannot write to.
        foreach (Environment.SpecialFolder lugar in new[]
        {
            Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolder.LocalApplicationData
        })
        {
            try
            {
                string carpeta = Path.Combine(Environment.GetFolderPath(lugar), "Alrorel", "AdministradorDatos");
                Directory.CreateDirectory(carpeta);

                string prueba = Path.Combine(carpeta, ".prueba");
                File.WriteAllText(prueba, "");
                File.Delete(prueba);

                destino = carpeta;
                break;
            }
            catch
            {
                // sin derechos sobre esta carpeta; la siguiente
            }
        }

        return destino ?? Path.GetTempPath();
    }

    public static void Anotar(DatosConexion d, string baseDatos, string accion, string detalle, int filas)
    {
        try
        {
            // Line breaks are flattened so each entry stays on one line. Detail over 2000
            // characters is cut and marked with an ellipsis.
            string detalleLimpio = detalle.Replace("\r", " ").Replace("\n", " ");
            if (detalleLimpio.Length > 2000) detalleLimpio = detalleLimpio[..2000] + "…";

            string linea = string.Join(
                '\t',
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Environment.UserName,
                Environment.MachineName,
                d.NombreMotor,
                d.Servidor,
                baseDatos,
                d.SeguridadWindows ? "(Windows)" : d.Usuario,
                accion,
                filas.ToString(),
                detalleLimpio);

            // The folder is probed again on every write inside the lock, so concurrent calls
            // neither share the probe file nor interleave lines. The UTF-8 encoder adds a
            // byte-order mark only when the file is new.
            lock (Cerrojo)
            {
                string carpeta = Carpeta();
                string fichero = Path.Combine(carpeta, "cambios_" + DateTime.Now.ToString("yyyyMM") + ".txt");
                File.AppendAllText(fichero, linea + Environment.NewLine, new System.Text.UTF8Encoding(true));
            }
        }
        catch
        {
            // Apuntar nunca puede impedir la propia consulta. Cualquier fallo se queda ahí.
        }
    }
}
