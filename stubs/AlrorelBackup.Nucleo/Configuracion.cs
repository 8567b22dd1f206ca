/*
 * Stand-in for the maker's AlrorelBackup.Nucleo library: settings kept as plain "Clave=valor"
 * text files in one folder. The folder is the ALRORELBACKUP_CARPETA environment variable when set,
 * else AlrorelBackup under the user's local application data.
 *   postgres.txt    saved settings: Usuario, Servidor, Puerto and Clave (the password)
 *   instalador.txt  what the installer left: Usuario and Clave, optionally Servidor and Puerto
 */
namespace AlrorelBackup.Nucleo;

/// <summary>Los ajustes guardados.</summary>
public sealed class Configuracion
{
    public ConfigPostgres Postgres { get; private set; } = new();

    public static Configuracion Cargar()
    {
        var d = Leer("postgres.txt");
        return new Configuracion { Postgres = new ConfigPostgres {
            Usuario = Valor(d, "Usuario"), Servidor = Valor(d, "Servidor"),
            Puerto = int.TryParse(Valor(d, "Puerto"), out var p) ? p : 0,
        } };
    }

    internal static string Carpeta()
    {
        var c = Environment.GetEnvironmentVariable("ALRORELBACKUP_CARPETA");
        return string.IsNullOrEmpty(c)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlrorelBackup")
            : c!;
    }

    /// <summary>Las parejas del fichero, vacías si no existe.</summary>
    internal static Dictionary<string, string> Leer(string fichero)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var ruta = Path.Combine(Carpeta(), fichero);
        if (!File.Exists(ruta)) return d;
        foreach (var l in File.ReadAllLines(ruta))
        {
            var i = l.IndexOf('=');
            if (i > 0) d[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
        }
        return d;
    }

    internal static string Valor(Dictionary<string, string> d, string clave)
        => d.TryGetValue(clave, out var v) ? v : "";

    internal static void Guardar(string fichero, Dictionary<string, string> d)
    {
        Directory.CreateDirectory(Carpeta());
        File.WriteAllLines(Path.Combine(Carpeta(), fichero), d.Select(p => p.Key + "=" + p.Value));
    }
}
