/*
 * A database of its own on the PostgreSQL that .ci/run starts (PGHOST, PGPORT, PGUSER and
 * PGPASSWORD, by default localhost, 5432, prueba and prueba), created for the run and dropped after
 * it. Every test class that talks to the server or changes the environment is in its collection,
 * so they run one after the other.
 */
namespace AdministradorDatos.Tests;

public sealed class BaseDePrueba : IDisposable
{
    public string Nombre { get; } = "prueba_" + Guid.NewGuid().ToString("N").Substring(0, 8);

    internal static DatosConexion Datos() => new()
    {
        Motor = Motor.Postgres, Servidor = Entorno("PGHOST", "localhost"), Puerto = int.Parse(Entorno("PGPORT", "5432")),
        Usuario = Entorno("PGUSER", "prueba"), Clave = Entorno("PGPASSWORD", "prueba"),
    };

    private static string Entorno(string nombre, string valor)
        => Environment.GetEnvironmentVariable(nombre) is { Length: > 0 } v ? v : valor;

    internal Servidor Servidor { get; } = new(Datos());

    public BaseDePrueba()
    {
        Ejecutar("", "CREATE DATABASE " + Nombre);
        Ejecutar(Nombre, "CREATE TABLE clientes (id serial PRIMARY KEY, nombre text NOT NULL);"
            + "INSERT INTO clientes (nombre) VALUES ('Ana'), ('Luis'), ('Eva');"
            + "CREATE VIEW vista_clientes AS SELECT nombre FROM clientes");
    }

    public void Dispose() => Ejecutar("", "DROP DATABASE IF EXISTS " + Nombre + " WITH (FORCE)");

    /// <summary>Runs the SQL off the calling thread, so no UI context can deadlock on it.</summary>
    public object? Ejecutar(string baseDatos, string sql) => Task.Run(async () =>
    {
        using var c = await Servidor.AbrirAsync(baseDatos);
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }).GetAwaiter().GetResult();

    public object? Textos(string tabla, string columna)
        => Ejecutar(Nombre, $"SELECT string_agg({columna}, ',' ORDER BY {columna}) FROM {tabla}");
}

[CollectionDefinition("PostgreSQL")]
public sealed class ColeccionPostgreSql : ICollectionFixture<BaseDePrueba> { }
