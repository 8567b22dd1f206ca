using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.SqlClient;
using Npgsql;

namespace AdministradorDatos;

/// <summary>
/// Las respuestas de los dos servidores llegan bajo caminos de código distintos (ADO.NET para SQL Server,
/// Npgsql para PostgreSQL). Esta fachada aísla el resto del programa de esas dos
/// esquinas y deja una sola forma de hablar con cualquiera de los dos.
/// </summary>
internal sealed class Servidor
{
    /// <summary>
    /// Las ediciones sobre una tabla sin clave primaria se escriben adivinando: si hay varias filas
    /// iguales la orden toca a todas ellas a la vez. Para impedirlo se añade
    /// una columna calculada, el identificador físico de la fila (%%physloc%% en SQL Server, ctid en
    /// PostgreSQL) que distingue de verdad.
    ///
    /// El nombre tiene dos guiones bajos por delante para que sea muy difícil de que exista ya en la tabla.
    /// </summary>
    public const string ColumnaFila = "__fila";
    /// <summary>Conexión en marcha.</summary>
    public DatosConexion Datos { get; }

    public Servidor(DatosConexion datos) => Datos = datos;

    private bool Pg => Datos.Motor == Motor.Postgres;

    /// <summary>
    /// El propio builder traduce bien los valores con espacios y caracteres especiales.
    /// </summary>
    public string Cadena(string? baseDatos)
    {
        if (Pg)
            return new NpgsqlConnectionStringBuilder {
                Host = Datos.Servidor,
                Port = Datos.Puerto > 0 ? Datos.Puerto : 5432,
                Username = Datos.Usuario,
                Password = Datos.Clave,
                Database = string.IsNullOrEmpty(baseDatos) ? "postgres" : baseDatos,
                Timeout = 10, CommandTimeout = 120,
                ApplicationName = "Administrador de datos",
                // Sin grupo de conexiones: una conexión guardada puede haberse quedado "rancia" y hacer esperar
                // hasta agotar el tiempo de espera. Este programa abre una conexión por cada consulta, así que
                // no gana nada reutilizarlas.
                Pooling = false,
            }.ConnectionString;

        var b = new SqlConnectionStringBuilder {
            DataSource = Datos.Puerto > 0 ? $"{Datos.Servidor},{Datos.Puerto}" : Datos.Servidor,
            InitialCatalog = string.IsNullOrEmpty(baseDatos) ? "master" : baseDatos,
            ConnectTimeout = 10, CommandTimeout = 120, ApplicationName = "Administrador de datos", Pooling = false,
            // En un equipo recién montado el certificado que presenta SQL Server casi nunca pasa la comprobación
            // normal y esta herramienta tiene que poder conectarse igualmente.
            TrustServerCertificate = true, Encrypt = SqlConnectionEncryptOption.Optional,
        };
        if (Datos.SeguridadWindows) b.IntegratedSecurity = true;
        else { b.UserID = Datos.Usuario; b.Password = Datos.Clave; }
        return b.ConnectionString;
    }

    public async System.Threading.Tasks.Task<DbConnection> AbrirAsync(string? baseDatos,
        System.Threading.CancellationToken ct = default)
    {
        DbConnection conexion = Pg ? new NpgsqlConnection(Cadena(baseDatos)) : new SqlConnection(Cadena(baseDatos));
        try { await conexion.OpenAsync(ct); }
        catch { conexion.Dispose(); throw; }
        return conexion;
    }

    /// <summary>El adaptador es siempre del mismo motor que la conexión.</summary>
    public DbDataAdapter Adaptador(DbCommand seleccion) => Pg
        ? new NpgsqlDataAdapter((NpgsqlCommand)seleccion)
        : new SqlDataAdapter((SqlCommand)seleccion);

    public DbCommandBuilder Constructor(DbDataAdapter adaptador) => Pg
        ? new NpgsqlCommandBuilder((NpgsqlDataAdapter)adaptador)
        : new SqlCommandBuilder((SqlDataAdapter)adaptador);

    public string Comillas(string nombre) => Pg
        ? "\"" + nombre.Replace("\"", "\"\"") + "\""
        : "[" + nombre.Replace("]", "]]") + "]";

    public string NombreCompleto(Objeto o) => Comillas(o.Esquema) + "." + Comillas(o.Nombre);

    public string Seleccion(Objeto o, string filtro, int tope)
    {
        string where = string.IsNullOrWhiteSpace(filtro) ? "" : " WHERE " + filtro.Trim();
        return Pg
            ? $"SELECT * FROM {NombreCompleto(o)}{where} LIMIT {tope}"
            : $"SELECT TOP ({tope}) * FROM {NombreCompleto(o)}{where}";
    }

    /// <summary>La misma selección con la columna del identificador físico por delante.</summary>
    public string SeleccionConFila(Objeto o, string filtro, int tope)
    {
        string where = string.IsNullOrWhiteSpace(filtro) ? "" : " WHERE " + filtro.Trim();
        return Pg
            ? $"SELECT ctid::text AS {Comillas(ColumnaFila)}, * FROM {NombreCompleto(o)}{where} LIMIT {tope}"
            : $"SELECT TOP ({tope}) CONVERT(varchar(20), %%physloc%%, 2) AS {Comillas(ColumnaFila)}, * FROM {NombreCompleto(o)}{where}";
    }

    private string CondicionFila(string parametro) => Pg
        ? $"ctid = CAST({parametro} AS tid)"
        : $"%%physloc%% = CONVERT(binary(8), {parametro}, 2)";

    /// <summary>
    /// Sentencias de edición para una tabla sin clave primaria, identificando la fila por su ubicación física
    /// y nunca por sus valores. Cada parámetro toma su valor de la columna del mismo origen; la ubicación se
    /// toma siempre de la versión original de la fila.
    /// </summary>
    public void ComandosSinClave(DbDataAdapter adaptador, DbConnection conexion, Objeto o, DataTable tabla)
    {
        // Se quedan fuera la columna de la fila, las automáticas, las de solo lectura y las binarias.
        var columnas = tabla.Columns.Cast<DataColumn>()
           .Where(c => c.ColumnName != ColumnaFila && !c.AutoIncrement && !c.ReadOnly && c.DataType != typeof(byte[])).ToList();

        static DbParameter Par(DbCommand cmd, string nombre, string origen, DataRowVersion version)
        {
            DbParameter p = cmd.CreateParameter();
            p.ParameterName = nombre; p.SourceColumn = origen; p.SourceVersion = version;
            cmd.Parameters.Add(p);
            return p;
        }

        DbCommand actualiza = conexion.CreateCommand();
        actualiza.CommandText = "UPDATE " + NombreCompleto(o) + " SET "
            + string.Join(", ", columnas.Select((c, i) => Comillas(c.ColumnName) + " = @p" + i))
            + " WHERE " + CondicionFila("@fila");
        for (int i = 0; i < columnas.Count; i++) Par(actualiza, "@p" + i, columnas[i].ColumnName, DataRowVersion.Current);
        Par(actualiza, "@fila", ColumnaFila, DataRowVersion.Original);

        DbCommand ins = conexion.CreateCommand();
        ins.CommandText = "INSERT INTO " + NombreCompleto(o) + " ("
            + string.Join(", ", columnas.Select(c => Comillas(c.ColumnName))) + ") VALUES ("
            + string.Join(", ", columnas.Select((c, i) => "@p" + i)) + ")";
        for (int i = 0; i < columnas.Count; i++) Par(ins, "@p" + i, columnas[i].ColumnName, DataRowVersion.Current);

        DbCommand borra = conexion.CreateCommand();
        borra.CommandText = "DELETE FROM " + NombreCompleto(o) + " WHERE " + CondicionFila("@fila");
        Par(borra, "@fila", ColumnaFila, DataRowVersion.Original);

        adaptador.UpdateCommand = actualiza;
        adaptador.InsertCommand = ins;
        adaptador.DeleteCommand = borra;
    }

    public async System.Threading.Tasks.Task<List<string>> BasesAsync(System.Threading.CancellationToken ct = default)
    {
        string sql = Pg
            ? "SELECT datname FROM pg_database WHERE NOT datistemplate AND datallowconn AND datname <> 'postgres' ORDER BY lower(datname)"
            : "SELECT name FROM sys.databases WHERE HAS_DBACCESS(name) = 1 AND database_id > 4 " +
              "AND name NOT IN ('distribution','ReportServer','ReportServerTempDB','SSISDB') ORDER BY name";
        var lista = new List<string>();
        using DbConnection c = await AbrirAsync(null, ct);
        using DbCommand cmd = c.CreateCommand();
        cmd.CommandText = sql;
        using DbDataReader r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct)) lista.Add(r.GetString(0));
        return lista;
    }

    public async System.Threading.Tasks.Task<List<Objeto>> ObjetosAsync(string baseDatos,
        System.Threading.CancellationToken ct = default)
    {
        string esquemas = Pg ? "'pg_catalog','information_schema'" : "'sys','INFORMATION_SCHEMA'";
        string sql = "SELECT table_schema, table_name, table_type FROM information_schema.tables " +
                     $"WHERE table_schema NOT IN ({esquemas}) ORDER BY table_type, table_name";

        var lista = new List<Objeto>();
        using DbConnection c = await AbrirAsync(baseDatos, ct);
        using DbCommand cmd = c.CreateCommand();
        cmd.CommandText = sql;
        using DbDataReader r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            lista.Add(new Objeto(r.GetString(0), r.GetString(1), r.GetString(2).Contains("VIEW", System.StringComparison.OrdinalIgnoreCase)));
        return lista;
    }

    public async System.Threading.Tasks.Task<List<Columna>> ColumnasAsync(string baseDatos, Objeto o,
        System.Threading.CancellationToken ct = default)
    {
        var lista = new List<Columna>();
        using DbConnection c = await AbrirAsync(baseDatos, ct);
        using DbCommand cmd = c.CreateCommand();
        cmd.CommandText = "SELECT column_name, data_type, character_maximum_length, is_nullable " +
                          "FROM information_schema.columns WHERE table_schema = @e AND table_name = @t ORDER BY ordinal_position";
        DbParameter pe = cmd.CreateParameter(); pe.ParameterName = "@e"; pe.Value = o.Esquema; cmd.Parameters.Add(pe);
        DbParameter pt = cmd.CreateParameter(); pt.ParameterName = "@t"; pt.Value = o.Nombre; cmd.Parameters.Add(pt);
        using DbDataReader r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            lista.Add(new Columna(r.GetString(0), r.GetString(1),
                r.IsDBNull(2) ? null : System.Convert.ToInt32(r.GetValue(2)),
                string.Equals(r.GetString(3), "YES", System.StringComparison.OrdinalIgnoreCase)));
        return lista;
    }

    /// <summary>Mensaje legible de un error, con el detalle y la pista de PostgreSQL cuando los hay.</summary>
    public static string Claro(System.Exception e)
    {
        System.Exception fondo = e is System.AggregateException a && a.InnerException != null ? a.InnerException : e;
        return fondo switch {
            PostgresException p => p.MessageText + (string.IsNullOrEmpty(p.Detail) ? "" : "\n" + p.Detail) + (string.IsNullOrEmpty(p.Hint) ? "" : "\n" + p.Hint),
            NpgsqlException n when n.InnerException != null => n.Message + "\n" + n.InnerException.Message,
            _ => fondo.Message,
        };
    }
}
