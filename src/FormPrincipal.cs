/*
 * Builds the main window in code: a left column with the database chooser, the chosen database's
 * tables and views and the selected one's columns, and to its right a bar with the filter, the row
 * limit and the buttons above the rows grid and a status line. Database work is awaited, so the
 * window stays usable; every failure goes to the status line as Servidor.Claro's text. A table
 * with a primary key is saved through Adaptador + Constructor; one without is read again with its
 * physical row id and saved through ComandosSinClave. Views are read-only. Each save is logged with
 * Registro.Anotar and the rows are read again.
 */
using System.Data;
using System.Data.Common;

namespace AdministradorDatos;

/// <summary>Ventana principal: bases, tablas y vistas, columnas y filas que se pueden editar.</summary>
internal sealed class FormPrincipal : Form
{
    private readonly Servidor _servidor;
    private readonly ComboBox _bases = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
    private readonly ListBox _objetos = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly ListBox _columnas = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly TextBox _filtro;
    private readonly NumericUpDown _tope = new() { Minimum = 1, Maximum = 1000000, Value = 1000 };
    private readonly DataGridView _rejilla = new() { Dock = DockStyle.Fill };
    private readonly Label _estado;
    private readonly Button _guardar;
    /// <summary>Lo que está en la rejilla: el objeto, la selección que lo leyó y si lleva la columna de la fila.</summary>
    private Objeto? _objeto;
    private string _seleccion = "";
    private bool _conFila;

    /// <summary>True cuando el usuario pidió otra conexión; NuevaConexion trae sus datos.</summary>
    public bool Reconectar { get; private set; }
    public DatosConexion? NuevaConexion { get; private set; }

    private string Base => _bases.SelectedItem as string ?? "";

    public FormPrincipal(Servidor servidor, List<string> bases)
    {
        _servidor = servidor;
        Text = "Administrador de datos";
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = Estilo.Fuente(10F);
        BackColor = Estilo.Fondo;
        ForeColor = Estilo.TextoNormal;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1300, 720);

        var icono = Estilo.Icono();
        if (icono is not null) Icon = icono;

        // Docked controls: the one added last takes the outer edge, so each fill goes in first.
        var raiz = new Panel { Dock = DockStyle.Fill, BackColor = Estilo.Fondo };
        Controls.Add(raiz);
        var d = servidor.Datos;
        Estilo.Cabecera(this, d.NombreMotor + "  ·  " + d.Servidor + (d.Origen == "" ? "" : "  ·  " + d.Origen));
        Estilo.PiePagina(this);

        // Columna derecha: la rejilla, la línea de estado debajo y la barra encima.
        var derecha = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 0, 12, 0) };
        Estilo.Vestir(_rejilla);
        _rejilla.AllowUserToAddRows = false;
        // The physical row id is read only to find the row again; it is never shown.
        _rejilla.DataBindingComplete += (_, _) =>
        {
            var fila = _rejilla.Columns[Servidor.ColumnaFila];
            if (fila is not null) fila.Visible = false;
        };
        derecha.Controls.Add(_rejilla);
        _estado = new Label { Dock = DockStyle.Bottom, Height = 30, Font = Estilo.Fuente(9.5F),
            ForeColor = Estilo.TextoEtiqueta, TextAlign = ContentAlignment.MiddleLeft };
        derecha.Controls.Add(_estado);

        var barra = new Panel { Dock = DockStyle.Top, Height = 56 };
        barra.Controls.Add(Estilo.Etiqueta("Filtro (WHERE)", 0, 16, 110, 22, 10F));
        _filtro = Estilo.Caja(112, 16, 180); barra.Controls.Add(_filtro);
        barra.Controls.Add(Estilo.Etiqueta("Filas", 302, 16, 44, 22, 10F));
        _tope.Location = new Point(348, 16); _tope.Size = new Size(70, 27); _tope.Font = Estilo.Fuente(10F);
        barra.Controls.Add(_tope);
        var consultar = Estilo.Boton("Consultar", TipoBoton.Principal, 428, 12, 96, 36);
        _guardar = Estilo.Boton("Guardar", TipoBoton.Principal, 530, 12, 96, 36);
        // Rows are added and deleted with these buttons: the grid selects cells, not rows, and
        // Mono's grid breaks when the user types into its own new row.
        var nueva = Estilo.Boton("Nueva fila", TipoBoton.Normal, 632, 12, 96, 36);
        var borrar = Estilo.Boton("Borrar fila", TipoBoton.Normal, 734, 12, 96, 36);
        var cambiar = Estilo.Boton("Cambiar conexión", TipoBoton.Normal, 836, 12, 140, 36);
        consultar.Click += async (_, _) => await ConsultarAsync();
        _guardar.Click += async (_, _) => await GuardarAsync();
        nueva.Click += (_, _) => NuevaFila();
        borrar.Click += (_, _) => BorrarFila();
        cambiar.Click += (_, _) => CambiarConexion();
        barra.Controls.Add(consultar); barra.Controls.Add(_guardar); barra.Controls.Add(nueva);
        barra.Controls.Add(borrar); barra.Controls.Add(cambiar);
        derecha.Controls.Add(barra);
        raiz.Controls.Add(derecha);

        // Columna izquierda: base, tablas y vistas, y abajo las columnas del objeto elegido.
        var izquierda = new Panel { Dock = DockStyle.Left, Width = 290, BackColor = Estilo.Tarjeta,
            Padding = new Padding(16, 12, 16, 12) };
        var abajo = new Panel { Dock = DockStyle.Bottom, Height = 230 };
        abajo.Controls.Add(Lista(_columnas));
        abajo.Controls.Add(Titulo("Columnas"));
        izquierda.Controls.Add(Lista(_objetos));
        izquierda.Controls.Add(abajo);
        izquierda.Controls.Add(Titulo("Tablas y vistas"));
        _bases.Font = Estilo.Fuente(10F);
        izquierda.Controls.Add(_bases);
        izquierda.Controls.Add(Titulo("Base de datos"));
        raiz.Controls.Add(izquierda);

        // The database in the connection details is chosen first; without it, the first one.
        _bases.Items.AddRange(bases.ToArray<object>());
        _bases.SelectedIndex = bases.Count == 0 ? -1 : Math.Max(0, bases.IndexOf(d.Base));

        // The handlers go on after the first choice, so the tables are read once, when shown.
        _bases.SelectedIndexChanged += async (_, _) => await CargarObjetosAsync();
        _objetos.SelectedIndexChanged += async (_, _) => await AbrirObjetoAsync();
        Shown += async (_, _) => await CargarObjetosAsync();
        // Enter en el filtro consulta.
        AcceptButton = consultar;
    }

    private static Label Titulo(string texto)
    {
        var l = Estilo.Etiqueta(texto, 0, 0, 100, 30, 10F, FontStyle.Bold);
        l.Dock = DockStyle.Top;
        return l;
    }

    private static ListBox Lista(ListBox l)
    {
        l.BackColor = Estilo.Campo; l.ForeColor = Estilo.TextoNormal; l.BorderStyle = BorderStyle.None;
        l.Font = Estilo.Fuente(9.5F);
        return l;
    }

    private void Avisar(string texto, bool error)
    {
        _estado.Text = texto;
        _estado.ForeColor = error ? Estilo.Rojo : Estilo.TextoEtiqueta;
    }

    private async Task CargarObjetosAsync()
    {
        _objetos.Items.Clear(); _columnas.Items.Clear();
        _objeto = null; _rejilla.DataSource = null;
        if (Base == "") return;
        try
        {
            List<Objeto> lista = await _servidor.ObjetosAsync(Base);
            _objetos.Items.AddRange(lista.ToArray<object>());
            Avisar(lista.Count + " tablas y vistas en " + Base + ".", false);
        }
        catch (Exception ex) { Avisar(Servidor.Claro(ex), true); }
    }

    private async Task AbrirObjetoAsync()
    {
        if (_objetos.SelectedItem is not Objeto o) return;
        _columnas.Items.Clear();
        try
        {
            List<Columna> columnas = await _servidor.ColumnasAsync(Base, o);
            _columnas.Items.AddRange(columnas.ToArray<object>());
        }
        catch (Exception ex) { Avisar(Servidor.Claro(ex), true); return; }
        _objeto = o;
        await ConsultarAsync();
    }

    /// <summary>Lee las filas del objeto abierto con el filtro y el tope de la barra.</summary>
    private async Task ConsultarAsync()
    {
        if (_objeto is not Objeto o) return;
        string baseDatos = Base, filtro = _filtro.Text;
        int tope = (int)_tope.Value;
        try
        {
            string sql = _servidor.Seleccion(o, filtro, tope);
            DataTable tabla = await LeerAsync(baseDatos, sql);
            // A table without a primary key is read again with the physical row id, so its edits
            // touch exactly the row that was changed.
            bool conFila = !o.EsVista && tabla.PrimaryKey.Length == 0;
            if (conFila)
            {
                sql = _servidor.SeleccionConFila(o, filtro, tope);
                tabla = await LeerAsync(baseDatos, sql);
            }
            _seleccion = sql; _conFila = conFila;
            _rejilla.DataSource = tabla;
            _rejilla.ReadOnly = o.EsVista;
            _rejilla.AllowUserToDeleteRows = _guardar.Enabled = !o.EsVista;
            Avisar(tabla.Rows.Count + " filas de " + o.Nombre + (o.EsVista ? ", vista de solo lectura." : "."), false);
        }
        catch (Exception ex) { Avisar(Servidor.Claro(ex), true); }
    }

    private Task<DataTable> LeerAsync(string baseDatos, string sql) => Task.Run(async () =>
    {
        using DbConnection c = await _servidor.AbrirAsync(baseDatos);
        using DbCommand cmd = c.CreateCommand();
        cmd.CommandText = sql;
        using DbDataAdapter adaptador = _servidor.Adaptador(cmd);
        // Con la información de claves la tabla sabe si tiene clave primaria.
        adaptador.MissingSchemaAction = MissingSchemaAction.AddWithKey;
        var tabla = new DataTable();
        adaptador.Fill(tabla);
        return tabla;
    });

    /// <summary>Añade una fila vacía al final y la deja lista para escribir en ella.</summary>
    private void NuevaFila()
    {
        if (_rejilla.ReadOnly || _rejilla.DataSource is not DataTable tabla) return;
        tabla.DefaultView.AddNew();
        var fila = _rejilla.Rows[_rejilla.Rows.Count - 1];
        _rejilla.CurrentCell = fila.Cells.Cast<DataGridViewCell>().FirstOrDefault(c => c.Visible && !c.ReadOnly);
        _rejilla.Focus();
    }

    /// <summary>Marca como borrada la fila actual; Guardar la borra en el servidor.</summary>
    private void BorrarFila()
    {
        if (_rejilla.ReadOnly || _rejilla.CurrentRow?.DataBoundItem is not DataRowView fila) return;
        fila.Delete();
        Avisar("Fila borrada; Guardar la borra en el servidor.", false);
    }

    /// <summary>Escribe en el servidor las filas nuevas, cambiadas y borradas de la rejilla.</summary>
    private async Task GuardarAsync()
    {
        if (_objeto is not Objeto o || o.EsVista || _rejilla.DataSource is not DataTable tabla) return;
        _rejilla.EndEdit();
        BindingContext[tabla].EndCurrentEdit();
        // The changes are saved from a copy, so the bound table is not touched off the UI thread.
        DataTable? cambios = tabla.GetChanges();
        if (cambios is null) { Avisar("No hay cambios que guardar.", false); return; }
        string baseDatos = Base, sql = _seleccion;
        bool conFila = _conFila;
        int Cuantas(DataRowState estado) => cambios.Rows.Cast<DataRow>().Count(r => r.RowState == estado);
        string detalle = _servidor.NombreCompleto(o) + ": " + Cuantas(DataRowState.Added) + " nuevas, "
            + Cuantas(DataRowState.Modified) + " cambiadas, " + Cuantas(DataRowState.Deleted) + " borradas";
        try
        {
            int filas = await Task.Run(async () =>
            {
                using DbConnection c = await _servidor.AbrirAsync(baseDatos);
                using DbCommand cmd = c.CreateCommand();
                cmd.CommandText = sql;
                using DbDataAdapter adaptador = _servidor.Adaptador(cmd);
                using DbCommandBuilder? constructor = conFila ? null : _servidor.Constructor(adaptador);
                if (conFila) _servidor.ComandosSinClave(adaptador, c, o, cambios);
                return adaptador.Update(cambios);
            });
            Registro.Anotar(_servidor.Datos, baseDatos, "Guardar", detalle, filas);
            await ConsultarAsync();
            Avisar(filas + " filas guardadas en " + o.Nombre + ".", false);
        }
        catch (Exception ex) { Avisar(Servidor.Claro(ex), true); }
    }

    /// <summary>Pide otros datos de conexión; si se aceptan, la ventana se cierra para volver a conectar.</summary>
    private void CambiarConexion()
    {
        using var form = new FormConexion(_servidor.Datos, null, "Cancelar");
        if (form.ShowDialog(this) != DialogResult.OK) return;
        NuevaConexion = form.Datos;
        Reconectar = true;
        Close();
    }
}
