/*
 * Registro.Anotar appends one tab-separated line to the current month's cambios file, and a line
 * break inside the detail comes out as two spaces.
 */
namespace AdministradorDatos.Tests;

public sealed class RegistroTests
{
    [Fact]
    public void AnotarEscribeUnaLineaConElDetalleEnUnaSola()
    {
        DatosConexion d = BaseDePrueba.Datos();
        // The GUID makes this run's line recognisable as the file's last one.
        string marca = Guid.NewGuid().ToString("N");
        Registro.Anotar(d, "demo", "Guardar", marca + "\r\nsegunda", 3);
        string fichero = Path.Combine(Registro.Carpeta(), "cambios_" + DateTime.Now.ToString("yyyyMM") + ".txt");
        Assert.EndsWith("\tPostgreSQL\t" + d.Servidor + "\tdemo\t" + d.Usuario + "\tGuardar\t3\t" + marca + "  segunda",
            File.ReadLines(fichero).Last());
    }
}
