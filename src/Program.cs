/*
 * Runs a connect, list and open loop: it takes saved connection details, shows the connection
 * dialog when details are missing or a listing failed, lists the server's databases, then runs the
 * main window. When that window asks to reconnect, the loop starts again. Unhandled UI-thread
 * exceptions are shown in a message box.
 */
namespace AdministradorDatos;

static class Program
{
    /// <summary>
    ///  The main entry point for the application.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => ErrorInesperado(e.Exception);

        DatosConexion? datos = Arranque.Resolver();
        string? aviso = null;

        while (true)
        {
            List<string>? bases = null;

            while (bases is null)
            {
                // After a failed listing, aviso holds the error text, so the dialog reopens with
                // it; cancelling returns exit code 0.
                if (datos is null || aviso is not null)
                {
                    using FormConexion form = new(datos, aviso, "Salir");
                    if (form.ShowDialog() != DialogResult.OK) return 0;

                    datos = form.Datos;
                    aviso = null;
                }

                try
                {
                    Servidor servidor = new(datos!);
                    Cursor.Current = Cursors.WaitCursor;
                    // Task.Run moves the async listing off the UI synchronization context, so
                    // blocking on GetResult cannot deadlock on it.
                    bases = Task.Run(() => servidor.BasesAsync()).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    aviso = "No se ha podido conectar con el servidor.\n" + Servidor.Claro(ex);
                }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }
            }

            FormPrincipal principal = new(new Servidor(datos!), bases);

            Application.Run(principal);

            if (!principal.Reconectar) return 0;

            // With no new details, the previous ones are reused and the dialog is skipped.
            datos = principal.NuevaConexion ?? datos;
            aviso = null;
        }
    }

    static void ErrorInesperado(Exception? e)
    {
        MessageBox.Show(
            "Ha ocurrido un error inesperado.\n\n" + e?.Message,
            "Administrador de datos",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }
}
