/*
 * Holds one start-up connection: engine, server, port, database, credentials, a
 * Windows-authentication flag and a label of their source.
 */
namespace AdministradorDatos;

/// <summary>Con que servidor abrir el programa y sobre que base.</summary>
internal sealed class DatosConexion
{
    public Motor Motor { get; set; }
    public string Servidor { get; set; } = "localhost";
    /// <summary>
    /// Left at 0 unless set.
    /// </summary>
    public int Puerto { get; set; }
    public string Base { get; set; } = "";
    public string Usuario { get; set; } = "";
    public string Clave { get; set; } = "";
    public bool SeguridadWindows { get; set; }

    /// <summary>De donde salieron los datos, para que el usuario lo sepa.</summary>
    public string Origen { get; set; } = "";

    /// <summary>
    /// Motor.Postgres reads as PostgreSQL; any other value reads as SQL Server.
    /// </summary>
    public string NombreMotor => Motor != Motor.Postgres ? "SQL Server" : "PostgreSQL";
}
