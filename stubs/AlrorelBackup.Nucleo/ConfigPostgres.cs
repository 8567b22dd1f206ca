/*
 * Stand-in for the maker's AlrorelBackup.Nucleo library: the saved PostgreSQL settings. The
 * password is not kept here; CredencialesPostgres.Contrasena looks it up.
 */
namespace AlrorelBackup.Nucleo;

/// <summary>Con que usuario, servidor y puerto se habla con PostgreSQL.</summary>
public sealed class ConfigPostgres
{
    public string Usuario { get; set; } = "";
    public string Servidor { get; set; } = "";
    public int Puerto { get; set; }
}
