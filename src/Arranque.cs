/*
 * Works out which PostgreSQL database to open at start-up, or returns null for none. It reads the
 * server and database name from an INI-style settings file, takes the user from installer
 * credentials and then looks up a password. When no password is found, it tries an automatic setup
 * and reloads the saved settings. Any exception gives null.
 */
using AlrorelBackup.Nucleo;

namespace AdministradorDatos;

/// <summary>Busca los datos de una PostgreSQL instalada por WinLab 2027.</summary>
internal static class Arranque
{
    /// <summary>Que base abrir al arrancar, o null para abrir la ventana vacia.</summary>
    public static DatosConexion? Resolver()
    {
        try
        {
            // The settings file is looked for in the executable's folder, not in the working
            // directory.
            var cfg = Path.Combine(AppContext.BaseDirectory, "WINLAB2027.cfg");
            var servidor = Ini(cfg, "General", "Servidor");
            var bd       = Ini(cfg, "General", "BaseDatos");

            var cred = CredencialesPostgres.DelInstalador();
            // With no installer credentials the user falls back to "postgres"; an empty server
            // becomes "localhost".
            var p = new ConfigPostgres
            {
                Usuario  = cred?.Usuario ?? "postgres",
                Servidor = servidor == "" ? "localhost" : servidor,
            };
            var clave = CredencialesPostgres.Contrasena(p);
            // The async setup is run on a pool thread and blocked on, so this start-up call stays
            // synchronous; it is tried only when no password was found.
            if (clave == "" && Task.Run(() => CredencialesPostgres.AutoconfigurarAsync(CancellationToken.None)).GetAwaiter().GetResult())
            {   // se configuro automaticamente
                // The reloaded settings replace p entirely, so the user and server chosen above
                // are dropped.
                p     = Configuracion.Cargar().Postgres;
                clave = CredencialesPostgres.Contrasena(p);
            }
            // With no password nothing is returned; a port of zero or less becomes 5432, and Base
            // stays empty if the file lacks it.
            if (clave != "")
                return new DatosConexion
                {
                    Motor = Motor.Postgres, Servidor = p.Servidor == "" ? "localhost" : p.Servidor,
                    Puerto = p.Puerto > 0 ? p.Puerto : 5432, Base = bd, Usuario = p.Usuario,
                    Clave = clave, Origen = "WinLab 2027",
                };
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Returns the trimmed value of the first matching key inside the matching section, comparing
    /// names case-insensitively, or "" if the file, section or key is missing or reading fails.
    /// </summary>
    private static string Ini(string fichero, string seccion, string clave)
    {
        try
        {
            if (!File.Exists(fichero)) return "";
            var en = false;
            foreach (var l in File.ReadLines(fichero))
            {
                var t = l.Trim();
                if (t.Length == 0 || t.StartsWith(';') || t.StartsWith('#')) continue;
                if (t.StartsWith('[') && t.EndsWith(']'))
                    en = t[1..^1].Trim().Equals(seccion, StringComparison.OrdinalIgnoreCase);
                else if (en)
                {
                    var i = t.IndexOf('=');
                    // i > 0 skips lines that start with '='; the value keeps any later '='
                    // characters, so "A=b=c" gives "b=c".
                    if (i > 0 && t[..i].Trim().Equals(clave, StringComparison.OrdinalIgnoreCase))
                        return t[(i + 1)..].Trim();
                }
            }
        }
        catch { }
        return "";
    }
}
