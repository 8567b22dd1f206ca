/*
 * Arranque.Resolver with the stand-in AlrorelBackup.Nucleo pointed at a temporary folder, and the
 * WINLAB2027.cfg beside the test assembly written, removed and put back.
 */
namespace AdministradorDatos.Tests;

/// <summary>
/// The class shares the PostgreSQL collection, so it never runs in parallel with the other server
/// tests while it changes ALRORELBACKUP_CARPETA, which is process-wide.
/// </summary>
[Collection("PostgreSQL")]
public sealed class ArranqueTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty settings folder,
    /// named from a fresh GUID.
    /// </summary>
    private readonly string _carpeta = Path.Combine(Path.GetTempPath(), "alrorel_" + Guid.NewGuid().ToString("N"));
    private readonly string _cfg = Path.Combine(AppContext.BaseDirectory, "WINLAB2027.cfg");
    private readonly string _cfgOriginal;
    private readonly DatosConexion _d = BaseDePrueba.Datos();

    public ArranqueTests()
    {
        Directory.CreateDirectory(_carpeta);
        Environment.SetEnvironmentVariable("ALRORELBACKUP_CARPETA", _carpeta);
        // The cfg file must already exist beside the test assembly; its text is kept so that
        // Dispose can restore it after a test rewrites or deletes it.
        _cfgOriginal = File.ReadAllText(_cfg);
    }

    public void Dispose()
    {
        File.WriteAllText(_cfg, _cfgOriginal);
        // Clearing the variable makes Configuracion.Carpeta fall back to local application data
        // before the temporary folder is deleted with its files.
        Environment.SetEnvironmentVariable("ALRORELBACKUP_CARPETA", null);
        Directory.Delete(_carpeta, true);
    }

    private void Escribir(string fichero, string texto) => File.WriteAllText(Path.Combine(_carpeta, fichero), texto);

    /// <summary>
    /// The installer file gets the test server's host and port, so only the password decides
    /// whether AutoconfigurarAsync can connect.
    /// </summary>
    private void Instalador(string clave)
        => Escribir("instalador.txt", $"Usuario={_d.Usuario}\nClave={clave}\nServidor={_d.Servidor}\nPuerto={_d.Puerto}\n");

    [Fact]
    public void ConLasCredencialesDelInstaladorSeAutoconfiguraYAbreLaBaseDelFichero()
    {
        Instalador(_d.Clave);
        // With the right installer password, Resolver auto-configures and writes postgres.txt with
        // the password, and it takes the database from this file.
        File.WriteAllText(_cfg, $"[General]\nServidor={_d.Servidor}\nBaseDatos=demo\n");
        DatosConexion? r = Arranque.Resolver();
        Assert.NotNull(r);
        Assert.Equal(("WinLab 2027", "demo", _d.Usuario, _d.Clave, _d.Puerto), (r!.Origen, r.Base, r.Usuario, r.Clave, r.Puerto));
        Assert.Contains("Clave=" + _d.Clave, File.ReadAllLines(Path.Combine(_carpeta, "postgres.txt")));
    }

    [Fact]
    public void SinFicheroUsaLosAjustesGuardadosSinBase()
    {
        File.Delete(_cfg);
        Escribir("instalador.txt", "Usuario=otro\n");
        // Puerto=0 is saved but 5432 is expected, and with no cfg file the database stays empty.
        Escribir("postgres.txt", "Usuario=otro\nServidor=localhost\nPuerto=0\nClave=guardada\n");
        DatosConexion? r = Arranque.Resolver();
        Assert.NotNull(r);
        Assert.Equal(("localhost", 5432, "", "otro", "guardada"), (r!.Servidor, r.Puerto, r.Base, r.Usuario, r.Clave));
    }

    [Fact]
    public void SinCredencialesQueEntrenDevuelveNull()
    {
        // An empty folder has no installer user; a wrong password then fails to connect, so
        // nothing is saved as postgres.txt.
        Assert.Null(Arranque.Resolver());
        Instalador("no-es-la-clave");
        Assert.Null(Arranque.Resolver());
        Assert.False(File.Exists(Path.Combine(_carpeta, "postgres.txt")));
    }
}
