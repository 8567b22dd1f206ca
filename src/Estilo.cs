/*
 * Gives WinForms controls one shared look: a fixed colour palette, Segoe UI fonts, images read
 * from the assembly's embedded resources, and factories for labels, text boxes, pill buttons, a
 * branded header and a footer. Cabecera and PiePagina dock new panels into a target control and
 * return the label they create, so the caller can change its text later. Resource loading returns
 * null on any failure, so a missing logo or icon only leaves the picture out. Vestir restyles an
 * existing DataGridView in place.
 */
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace AdministradorDatos;

/// <summary>
/// Los mismos colores, la misma cabecera de marca y el mismo botón pastilla de todas nuestras herramientas.
/// </summary>
internal static class Estilo
{
    public static readonly Color Fondo = Color.FromArgb(255, 255, 255);
    public static readonly Color Campo = Color.FromArgb(234, 242, 253);
    public static readonly Color Tarjeta = Color.FromArgb(227, 238, 252);
    public static readonly Color TextoNormal = Color.FromArgb(15, 31, 58);
    public static readonly Color TextoEtiqueta = Color.FromArgb(66, 82, 107);
    public static readonly Color Azul = Color.FromArgb(29, 107, 255);
    public static readonly Color AzulOscuro = Color.FromArgb(20, 60, 140);
    public static readonly Color Borde = Color.FromArgb(207, 224, 251);
    public static readonly Color Rojo = Color.FromArgb(190, 30, 45);
    public static readonly Color FondoAmbar = Color.FromArgb(255, 243, 214);
    public static readonly Color Ambar = Color.FromArgb(150, 95, 0);
    /// <summary>Naranja corporativo: la raya de arriba y de abajo y el subtítulo.</summary>
    public static readonly Color Naranja = Color.FromArgb(209, 100, 53);

    /// <summary>Pie oscuro, el mismo en todas nuestras herramientas.</summary>
    public static readonly Color Pie = Color.FromArgb(31, 41, 55);
    public static readonly Color TextoPie = Color.FromArgb(203, 213, 225);
    /// <summary>Fondo del modo oscuro.</summary>
    public static readonly Color Noche = Color.FromArgb(6, 22, 47);

    public const string Programa = "Administrador de datos";
    public const int AltoCabecera = 64;
    public const int AltoRaya = 3;
    public const int AltoPie = 26;

    /// <summary>
    /// Each call builds a new Font, and no two controls made here share one instance.
    /// </summary>
    public static Font Fuente(float tamano = 10f, FontStyle estilo = FontStyle.Regular)
        => new("Segoe UI", tamano, estilo);

    private static Stream? Recurso(string nombre)
        => typeof(Estilo).Assembly.GetManifestResourceStream(nombre);

    /// <summary>
    /// Looks the resource up by its full manifest name and returns null when it is missing or
    /// cannot be read as an image, so every caller must handle having no picture.
    /// </summary>
    public static Image? Imagen(string nombre)
    {
        try
        {
            using Stream? s = Recurso(nombre);
            if (s == null) return null;
            using Image leida = Image.FromStream(s);
            return new Bitmap(leida);
        }
        catch { return null; }
    }

    /// <summary>
    /// Same null-on-failure rule as Imagen, for the fixed icon resource.
    /// </summary>
    public static Icon? Icono()
    {
        try { using Stream? s = Recurso("alrorel.ico"); return s == null ? null : new Icon(s); }
        catch { return null; }
    }

    /// <summary>
    /// Recorta el centro de la imagen a la proporción del lienzo pedido.
    /// </summary>
    public static Image Recortar(Image origen, int ancho, int alto)
    {
        // Example: a 400×300 source for a 100×100 canvas gives proporcion 1.0; 400/300 is wider,
        // so the crop is 300 wide at x = (400−300)/2 = 50, i.e. (50, 0, 300, 300).
        double proporcion = (double)ancho / alto;
        int w = origen.Width, h = origen.Height;
        Rectangle recorte = (double)w / h > proporcion
            ? new Rectangle((w - (int)(h * proporcion)) / 2, 0, (int)(h * proporcion), h)
            : new Rectangle(0, (h - (int)(w / proporcion)) / 2, w, (int)(w / proporcion));
        // The result has the crop's size, not ancho×alto: only the aspect ratio is matched, and
        // the caller owns the new bitmap.
        var lienzo = new Bitmap(recorte.Width, recorte.Height);
        using Graphics g = Graphics.FromImage(lienzo);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(origen, new Rectangle(0, 0, recorte.Width, recorte.Height), recorte, GraphicsUnit.Pixel);
        return lienzo;
    }

    /// <summary>Versión corta para pintarla en letra pequeña: sin el número de revisión.</summary>
    public static string TextoVersion()
    {
        System.Version? v = typeof(Estilo).Assembly.GetName().Version;
        return v == null ? "" : $"versión {v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>Cabecera de marca: raya, recuadro blanco con el logo, el nombre del programa y el subtítulo que se devuelve.</summary>
    public static Label Cabecera(Control destino, string subtitulo)
    {
        var raya = new Panel { Dock = DockStyle.Top, Height = AltoRaya, BackColor = Naranja };
        var bloque = new Panel { Dock = DockStyle.Top, Height = AltoCabecera, BackColor = Color.White };

        // Without the logo the texts stay at x 196, leaving the logo's space blank.
        Image? logo = Imagen("logo_alrorel.png");
        if (logo != null)
            bloque.Controls.Add(new PictureBox {
                Image = logo, Location = new Point(20, 17), Size = new Size(156, 30),
                SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White,
            });

        bloque.Controls.Add(Etiqueta(Programa, 196, 9, 500, 28, 13f, FontStyle.Bold, TextoNormal));
        // This label is returned so the caller can rewrite the subtitle; the right anchor lets it
        // stretch as the target widens.
        Label info = Etiqueta(subtitulo, 197, 30, 900, 30, 10.0f, FontStyle.Bold, Naranja);
        info.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        bloque.Controls.Add(info);

        // WinForms docks the last-added control nearest the edge, so adding the stripe first puts
        // the white block at the very top with the stripe just under it.
        destino.Controls.Add(raya);
        destino.Controls.Add(bloque);
        return info;
    }

    /// <summary>
    /// Footer counterpart of Cabecera at the bottom edge, returning the label that shows the
    /// program name and short version.
    /// </summary>
    public static Label PiePagina(Control destino)
    {
        var pie = new Panel { Dock = DockStyle.Bottom, Height = AltoPie, BackColor = Pie };
        var lbl = new Label {
            Dock = DockStyle.Fill, Padding = new Padding(20, 0, 20, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            Font = Fuente(8.5f), ForeColor = TextoPie, BackColor = Pie,
            Text = Programa + "  ·  " + TextoVersion(),
        };
        pie.Controls.Add(lbl);

        var raya = new Panel { Dock = DockStyle.Bottom, Height = AltoRaya, BackColor = Naranja };
        // Same docking order: the dark footer ends at the bottom edge with the orange stripe just
        // above it.
        destino.Controls.Add(raya);
        destino.Controls.Add(pie);
        return lbl;
    }

    public static Button Boton(string texto, TipoBoton tipo, int x, int y, int ancho, int alto = 34)
    {
        // TipoBoton.Normal gets regular weight and every other type bold; colours and shape are
        // left to BotonPildora.
        return new BotonPildora {
            Text = texto, Tipo = tipo,
            Location = new Point(x, y), Size = new Size(ancho, alto),
            Font = Fuente(9.5f, tipo == TipoBoton.Normal ? FontStyle.Regular : FontStyle.Bold),
        };
    }

    /// <summary>
    /// A null colour falls back to TextoEtiqueta; the transparent background lets the parent
    /// panel's colour show through.
    /// </summary>
    public static Label Etiqueta(string texto, int x, int y, int ancho, int alto = 22,
        float tamano = 10f, FontStyle estilo = FontStyle.Regular, Color? color = null)
    {
        return new Label {
            Text = texto,
            Location = new Point(x, y),
            Size = new Size(ancho, alto),
            Font = Fuente(tamano, estilo),
            ForeColor = color ?? TextoEtiqueta,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft,
        };
    }

    public static TextBox Caja(int x, int y, int ancho)
    {
        return new TextBox {
            Location = new Point(x, y), Size = new Size(ancho, 27),
            BackColor = Campo, ForeColor = TextoNormal, BorderStyle = BorderStyle.FixedSingle,
            Font = Fuente(10f),
        };
    }

    public static void Vestir(DataGridView g)
    {
        g.BackgroundColor = Fondo;
        g.BorderStyle = BorderStyle.None;
        g.GridColor = Borde;
        // Without this the grid draws headers with system visual styles and ignores the header
        // colours set below.
        g.EnableHeadersVisualStyles = false;
        g.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle {
            BackColor = AzulOscuro, ForeColor = Color.White, Font = Fuente(9f, FontStyle.Bold),
            SelectionBackColor = AzulOscuro, SelectionForeColor = Color.White,
            Alignment = DataGridViewContentAlignment.MiddleLeft,
        };
        g.ColumnHeadersHeight = 30;
        g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        // NullValue "" shows database nulls as blank cells.
        g.DefaultCellStyle = new DataGridViewCellStyle {
            BackColor = Fondo, ForeColor = TextoNormal, Font = Fuente(9.5f),
            SelectionBackColor = Azul, SelectionForeColor = Color.White,
            NullValue = "",
        };
        g.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(246, 250, 255) };
        g.RowHeadersWidth = 28;
        g.AllowUserToResizeRows = false;
        g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        g.SelectionMode = DataGridViewSelectionMode.CellSelect;
        // Setting ThrowException to false drops a value the cell cannot format or parse, so the
        // error is not thrown.
        g.DataError += (_, e) => e.ThrowException = false;
    }
}
