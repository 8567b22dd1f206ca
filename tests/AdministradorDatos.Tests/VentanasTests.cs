/*
 * The two windows, shown under Xvfb and driven through their own controls. Async handlers run on
 * the Windows Forms context that each test installs, and Esperar pumps messages until the window
 * has done its work.
 */
using System.Data;
using System.Reflection;

namespace AdministradorDatos.Tests;

[Collection("PostgreSQL")]
public sealed class VentanasTests(BaseDePrueba bd)
{
    /// <summary>
    /// The private field is read by reflection; a renamed field fails here with
    /// NullReferenceException.
    /// </summary>
    private static T Campo<T>(Form form, string nombre)
        => (T)form.GetType().GetField(nombre, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    /// <summary>
    /// DoEvents runs the continuations that the async handlers posted to the Windows Forms context;
    /// after 30 seconds the test fails.
    /// </summary>
    private static void Esperar(Func<bool> condicion)
    {
        var tope = DateTime.Now.AddSeconds(30);
        while (!condicion())
        {
            Assert.True(DateTime.Now < tope, "La ventana no terminó a tiempo.");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void ConexionRechazaServidorYUsuarioVaciosYDaLosDatosAlConectar()
    {
        using var form = new FormConexion(null, "", "Salir");
        form.Show();
        // Aceptar is private and is invoked by reflection on the test thread.
        var aceptar = form.GetType().GetMethod("Aceptar", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // Each refusal shows a message box; the timer counts and closes it.
        int avisos = 0;
        // The timer ticks inside the message box's own loop, so it can close the box and let
        // Aceptar return.
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) { avisos++; f.Close(); }
        };
        timer.Start();

        // A server of only a space is refused, and so is an empty user; after both refusals the
        // dialog result stays None and no data is taken.
        Campo<TextBox>(form, "_servidor").Text = " ";
        aceptar.Invoke(form, null);
        Campo<TextBox>(form, "_servidor").Text = "localhost";
        Campo<TextBox>(form, "_usuario").Text = "";
        aceptar.Invoke(form, null);
        Assert.Equal((2, DialogResult.None, ""), (avisos, form.DialogResult, form.Datos.Usuario));

        // The user comes back trimmed, while the password keeps its spaces; the port is parsed
        // from the text.
        Campo<TextBox>(form, "_usuario").Text = " prueba ";
        Campo<TextBox>(form, "_puerto").Text = "5433";
        Campo<TextBox>(form, "_clave").Text = " clave ";
        aceptar.Invoke(form, null);
        DatosConexion d = form.Datos;
        Assert.Equal((DialogResult.OK, Motor.Postgres, "localhost", 5433, "prueba", " clave "),
            (form.DialogResult, d.Motor, d.Servidor, d.Puerto, d.Usuario, d.Clave));
    }

    [Fact]
    public void PrincipalGuardaYAnotaLaFilaEditadaDeUnaTablaSinClave()
    {
        // With this context installed, the form's awaited handlers resume on this thread, where
        // Esperar pumps them.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Two identical rows in a table without a key force the save through the physical row id.
        bd.Ejecutar(bd.Nombre, "CREATE TABLE apuntes (texto text); INSERT INTO apuntes VALUES ('igual'), ('igual')");
        DatosConexion datos = BaseDePrueba.Datos();
        datos.Base = bd.Nombre;
        // BasesAsync runs on the thread pool and is waited for, so it does not post back to the
        // context that only Esperar pumps.
        List<string> bases = Task.Run(() => new Servidor(datos).BasesAsync()).GetAwaiter().GetResult();

        // As Program creates it.
        using var form = new FormPrincipal(new Servidor(datos), bases);
        form.Show();
        var objetos = Campo<ListBox>(form, "_objetos");
        Esperar(() => objetos.Items.Count > 0);
        // Setting SelectedItem raises SelectedIndexChanged, which reads the columns and then the
        // rows.
        objetos.SelectedItem = objetos.Items.Cast<Objeto>().First(o => o.Nombre == "apuntes");
        var rejilla = Campo<DataGridView>(form, "_rejilla");
        Esperar(() => rejilla.DataSource is DataTable { Rows.Count: 2 });
        // The row id column was hidden by the DataBindingComplete handler.
        Assert.False(rejilla.Columns[Servidor.ColumnaFila].Visible);

        ((DataTable)rejilla.DataSource).Rows[0]["texto"] = "cambiada";
        Campo<Button>(form, "_guardar").PerformClick();
        var estado = Campo<Label>(form, "_estado");
        // The status shows the saved count only after the rows have been read again.
        Esperar(() => estado.Text.StartsWith("1 filas guardadas"));
        Assert.Equal("cambiada,igual", bd.Textos("apuntes", "texto"));
        string fichero = Path.Combine(Registro.Carpeta(), "cambios_" + DateTime.Now.ToString("yyyyMM") + ".txt");
        // The log line carries the quoted, schema-qualified name and the counts from the changes
        // copy: one modified row.
        Assert.EndsWith("\tGuardar\t1\t\"public\".\"apuntes\": 0 nuevas, 1 cambiadas, 0 borradas", File.ReadLines(fichero).Last());

        form.Close();
        // Closing without choosing another connection leaves Reconectar false.
        Assert.False(form.Reconectar);
    }
}
