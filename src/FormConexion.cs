/*
 * Builds a fixed-size connection dialog with an illustrated left column and, to its right,
 * label-and-field rows placed by a running vertical offset. The constructor fills the fields from
 * the previous connection data or from defaults. It then wires engine and Windows-security changes
 * to AlCambiarMotor, which keeps the visible and enabled fields consistent. Conectar runs Aceptar,
 * which checks the server and user, builds a new DatosConexion into Datos and closes with OK.
 * Cancel closes with Cancel and leaves Datos as its initial empty instance.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AdministradorDatos;

/// <summary>
/// Pantalla inicial del Administrador de datos: servidor, usuario, clave y base.
/// </summary>
internal sealed class FormConexion : Form
{
    /// <summary>
    /// Index 0 is PostgreSQL and index 1 is SQL Server, and every engine test in this form compares
    /// SelectedIndex against 1.
    /// </summary>
    private readonly ComboBox _motor = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _servidor, _puerto, _usuario, _clave, _base;
    private readonly CheckBox _windows = new() { Text = "Usar la seguridad integrada de Windows", AutoSize = true };
    /// <summary>
    /// Has no field on screen, so it passes unchanged from the previous data into the result.
    /// </summary>
    private readonly string _origen;
    /// <summary>
    /// Only Aceptar replaces it, so after a cancel callers get a default new DatosConexion.
    /// </summary>
    public DatosConexion Datos { get; private set; } = new();

    /// <summary>botonCancelar deja cambiar el texto del botón de cerrar.</summary>
    public FormConexion(DatosConexion? previos, string? aviso, string botonCancelar = "Salir")
    {
        Text = "Administrador de datos";
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Estilo.Fuente(10F);
        BackColor = Estilo.Fondo;
        ForeColor = Estilo.TextoNormal;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(760, 526);

        var icono = Estilo.Icono();
        if (icono is not null) Icon = icono;

        // El panel raiz tambien define el color real de todo el fondo.
        var raiz = new Panel { Dock = DockStyle.Fill, BackColor = Estilo.Fondo };
        Controls.Add(raiz);
        Estilo.Cabecera(this, "Conexión con el servidor");
        Estilo.PiePagina(this);

        // Columna izquierda ilustrada. La imagen ilustracion.png se pinta recortada; si no está,
        // queda el color de fondo de la columna.
        var ilustracion = new Panel { Location = new Point(0, 0), Size = new Size(260, 430),
            BackColor = Estilo.Noche };
        var arte = Estilo.Imagen("ilustracion.png");
        if (arte is not null)
        {
            ilustracion.BackgroundImage = Estilo.Recortar(arte, 260, 430);
            ilustracion.BackgroundImageLayout = ImageLayout.Stretch;
        }
        raiz.Controls.Add(ilustracion);

        int x = 284, y = 20;   // arranca a la derecha de la ilustración
        // With x = 284, the right column is 760 - 284 - 24 = 452 pixels wide, leaving a 24-pixel
        // right margin.
        int ancho = 760 - x - 24;

        if (!string.IsNullOrEmpty(aviso))
        {
            raiz.Controls.Add(new Label { Text = aviso, Location = new Point(x, y), Size = new Size(ancho, 58),
                BackColor = Estilo.FondoAmbar, ForeColor = Estilo.Ambar, Font = Estilo.Fuente(9F, FontStyle.Bold), Padding = new Padding(10, 4, 10, 4), TextAlign = ContentAlignment.MiddleLeft });
            // The 58-pixel warning plus a 12-pixel gap pushes every later row down by 70. The
            // buttons stay at a fixed y of 372.
            y += 70;
        }

        // Filas: etiqueta a la izquierda, campo de texto a la derecha.
        raiz.Controls.Add(Estilo.Etiqueta("Tipo de servidor", x, y, 160, 22, 10F));
        _motor.Location = new Point(x + 168, y); _motor.Size = new Size(ancho - 168, 27);
        _motor.Font = Estilo.Fuente(10F);
        _motor.Items.AddRange(new object[] { "PostgreSQL", "SQL Server" });
        raiz.Controls.Add(_motor);
        y += 38;

        raiz.Controls.Add(Estilo.Etiqueta("Servidor o IP", x, y, 160, 22, 10F));
        // The box stops 140 pixels short of the column edge to make room for the port label at x +
        // ancho - 132 and the 52-pixel port box, which ends exactly at the edge.
        _servidor = Estilo.Caja(x + 168, y, ancho - 168 - 140); raiz.Controls.Add(_servidor);
        raiz.Controls.Add(Estilo.Etiqueta("Puerto", x + ancho - 132, y, 76, 22, 10F));
        _puerto = Estilo.Caja(x + ancho - 52, y, 52); raiz.Controls.Add(_puerto);
        y += 38;

        // Has no label of its own and lines up with the field column at x + 168.
        _windows.Location = new Point(x + 168, y + 2);
        _windows.Font = Estilo.Fuente(9.5F);
        raiz.Controls.Add(_windows);
        y += 32;

        raiz.Controls.Add(Estilo.Etiqueta("Usuario", x, y, 160, 22, 10F));
        _usuario = Estilo.Caja(x + 168, y, ancho - 168); raiz.Controls.Add(_usuario);
        y += 38;

        raiz.Controls.Add(Estilo.Etiqueta("Contraseña", x, y, 160, 22, 10F));
        _clave = Estilo.Caja(x + 168, y, ancho - 168); _clave.UseSystemPasswordChar = true;
        raiz.Controls.Add(_clave);
        y += 38;

        raiz.Controls.Add(Estilo.Etiqueta("Base de datos (opcional)", x, y, 160, 22, 10F));
        _base = Estilo.Caja(x + 168, y, ancho - 168); raiz.Controls.Add(_base);

        var conectar = Estilo.Boton("Conectar", TipoBoton.Principal, x + ancho - 300, 372, 170, 38);
        var cancelar = Estilo.Boton(botonCancelar, TipoBoton.Cerrar, x + ancho - 120, 372, 120, 38);
        conectar.Click += (_, _) => Aceptar();
        cancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        raiz.Controls.Add(conectar); raiz.Controls.Add(cancelar);
        // Enter triggers Conectar and Escape triggers the close button.
        AcceptButton = conectar; CancelButton = cancelar;

        var d = previos ?? new DatosConexion();
        // Any engine other than SqlServer falls to index 0, PostgreSQL.
        _motor.SelectedIndex = d.Motor == Motor.SqlServer ? 1 : 0;
        // A port of zero or less is shown as an empty field.
        _servidor.Text = d.Servidor; _puerto.Text = d.Puerto > 0 ? d.Puerto.ToString() : "";
        // An empty user gets "postgres" only when the engine is PostgreSQL.
        _usuario.Text = d.Usuario != "" ? d.Usuario : (d.Motor == Motor.Postgres ? "postgres" : "");
        _clave.Text = d.Clave; _base.Text = d.Base;
        _windows.Checked = d.SeguridadWindows;
        _origen = d.Origen;

        // The handlers are attached only after the values are loaded, so setting SelectedIndex
        // above does not clear the loaded port. The direct call with false then applies visibility
        // without touching any text.
        _motor.SelectedIndexChanged += (_, _) => AlCambiarMotor(true);
        _windows.CheckedChanged += (_, _) => AlCambiarMotor(false);
        AlCambiarMotor(false);

        // Al abrir, el cursor queda en el servidor si está vacío; si no, en la contraseña.
        Shown += (_, _) => { if (_servidor.Text.Trim() == "") _servidor.Focus(); else _clave.Focus(); };
    }

    /// <summary>
    /// porUsuario is true only for a combo change made after construction, which clears the port
    /// and refills an empty PostgreSQL user.
    /// </summary>
    private void AlCambiarMotor(bool porUsuario)
    {
        bool sql = _motor.SelectedIndex == 1;
        _windows.Visible = sql;
        // Unchecking raises CheckedChanged, which calls this method again with false before this
        // call continues.
        if (!sql) _windows.Checked = false;
        // The user and password are disabled only for SQL Server with integrated security.
        _usuario.Enabled = _clave.Enabled = !sql || !_windows.Checked;
        if (porUsuario)
        {
            _puerto.Text = ""; // cada motor tiene el suyo
            if (!sql && _usuario.Text.Trim() == "") _usuario.Text = "postgres";
        }
    }

    /// <summary>
    /// For example, SQL Server with integrated security and an empty user passes, but PostgreSQL
    /// with an empty user stops at the second check.
    /// </summary>
    private void Aceptar()
    {
        if (_servidor.Text.Trim() == "")
        {
            MessageBox.Show(this, "Escriba el nombre o la dirección IP del servidor.", "Administrador de datos",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            _servidor.Focus(); return;
        }
        bool sql = _motor.SelectedIndex == 1;
        if ((!sql || !_windows.Checked) && _usuario.Text.Trim() == "")
        {
            MessageBox.Show(this, "Escriba el usuario.", "Administrador de datos",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            _usuario.Focus(); return;
        }
        // A blank or non-numeric port such as "abc" becomes 0. The password is the only text kept
        // untrimmed. SeguridadWindows can be true only for SQL Server.
        Datos = new DatosConexion
        {
            Motor = sql ? Motor.SqlServer : Motor.Postgres,
            Servidor = _servidor.Text.Trim(),
            Puerto = int.TryParse(_puerto.Text.Trim(), out var p) ? p : 0,
            Usuario = _usuario.Text.Trim(),
            Clave = _clave.Text,
            Base = _base.Text.Trim(),
            SeguridadWindows = sql && _windows.Checked,
            Origen = _origen,
        };
        DialogResult = DialogResult.OK;
        Close();
    }
}
