/*
 * Stand-in for the maker's AlrorelBackup.Nucleo library: the installer's PostgreSQL credentials
 * and the saved password, read from and written to the files that Configuracion describes.
 */
using Npgsql;

namespace AlrorelBackup.Nucleo;

/// <summary>Usuario y contraseña que dejó el instalador.</summary>
public sealed class CredencialInstalador
{
    public CredencialInstalador(string usuario, string clave) { Usuario = usuario; Clave = clave; }
    public string Usuario { get; }
    public string Clave { get; }
}

public static class CredencialesPostgres
{
    /// <summary>Lo que dejó el instalador, o null si no dejó usuario.</summary>
    public static CredencialInstalador? DelInstalador()
    {
        var d = Configuracion.Leer("instalador.txt");
        var usuario = Configuracion.Valor(d, "Usuario");
        return usuario == "" ? null : new CredencialInstalador(usuario, Configuracion.Valor(d, "Clave"));
    }

    /// <summary>La contraseña guardada para ese usuario y servidor, o "".</summary>
    public static string Contrasena(ConfigPostgres p)
    {
        var d = Configuracion.Leer("postgres.txt");
        return string.Equals(Configuracion.Valor(d, "Usuario"), p.Usuario, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Configuracion.Valor(d, "Servidor"), p.Servidor, StringComparison.OrdinalIgnoreCase)
            ? Configuracion.Valor(d, "Clave") : "";
    }

    /// <summary>
    /// Prueba las credenciales del instalador contra la PostgreSQL de este equipo; si entran, las
    /// guarda como ajustes y devuelve true.
    /// </summary>
    public static async Task<bool> AutoconfigurarAsync(CancellationToken ct)
    {
        var cred = DelInstalador();
        if (cred is null) return false;
        var d = Configuracion.Leer("instalador.txt");
        var servidor = Configuracion.Valor(d, "Servidor") is { Length: > 0 } s ? s : "localhost";
        var puerto = int.TryParse(Configuracion.Valor(d, "Puerto"), out var n) ? n : 5432;
        try
        {
            using var c = new NpgsqlConnection(new NpgsqlConnectionStringBuilder {
                Host = servidor, Port = puerto, Username = cred.Usuario, Password = cred.Clave,
                Database = "postgres", Timeout = 10, Pooling = false,
            }.ConnectionString);
            await c.OpenAsync(ct);
        }
        catch (Exception e) when (e is NpgsqlException or TimeoutException) { return false; }
        Configuracion.Guardar("postgres.txt", new Dictionary<string, string> {
            ["Usuario"] = cred.Usuario, ["Servidor"] = servidor, ["Puerto"] = puerto.ToString(), ["Clave"] = cred.Clave,
        });
        return true;
    }
}
