/*
 * Paints a button as a rounded pill with a vertical gradient, soft shadow, top gloss and border,
 * replacing the standard drawing. The mouse overrides track hover and press in two flags and
 * invalidate, so OnPaint redraws with the new state. OnPaint takes base colours from Tipo and then
 * adjusts them for disabled, pressed or hovered state, in that order of priority. Pildora builds
 * every rounded shape and Mezclar derives every shade.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace AdministradorDatos;

/// <summary>Boton con forma de pildora y degradado.</summary>
internal sealed class BotonPildora : Button
{
    /// <summary>
    /// Hidden stops the designer from writing Tipo into generated code, so it must be set in code.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public TipoBoton Tipo { get; set; } = TipoBoton.Normal;

    private bool _encima, _pulsado;

    public BotonPildora()
    {
        // UserPaint with double buffering lets OnPaint draw everything without flicker;
        // ResizeRedraw repaints whenever the size changes.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e) { _encima = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears the pressed flag, so a press released outside the button does not leave
    /// it drawn dark.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _encima = false; _pulsado = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _pulsado = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _pulsado = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    /// <summary>
    /// The diameter is the smaller side, at least 2, and CloseFigure supplies the straight edges
    /// between the two half circles; for 100x30, d = 30, with arcs at x 0 and x 70.
    /// </summary>
    private static GraphicsPath Pildora(RectangleF r)
    {
        var d = Math.Max(2f, Math.Min(r.Height, r.Width));
        var gp = new GraphicsPath();
        gp.AddArc(r.X, r.Y, d, d, 90, 180);           // semicirculo izquierdo
        gp.AddArc(r.Right - d, r.Y, d, d, 270, 180);  // semicirculo derecho
        gp.CloseFigure();
        return gp;
    }

    /// <summary>
    /// Blends each channel linearly, t = 0 giving a and t = 1 giving b; alpha is dropped, so the
    /// result is opaque. White to black at 0.14 gives 255 - 35.7 = 219.
    /// </summary>
    private static Color Mezclar(Color a, Color b, float t) =>
        Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // The corners outside the pill take the parent's background; below 8 pixels nothing else
        // is drawn.
        g.Clear(Parent?.BackColor ?? Estilo.Fondo);
        if (Width < 8 || Height < 8) return;

        // The shadow band is 8% of the height, at least 2; at Height 30 it is 2.4, leaving a body
        // 25.6 tall.
        var sombra = Math.Max(2f, Height * 0.08f);
        var r = new RectangleF(1, 1, Width - 3f, Height - 2f - sombra);

        Color baseC, texto;
        // Only Principal and Cerrar are filled; Normal gets the light outlined look.
        var relleno = Tipo != TipoBoton.Normal;
        switch (Tipo)
        {
            case TipoBoton.Principal: baseC = Estilo.Azul; texto = Color.White; break;
            case TipoBoton.Cerrar:    baseC = Estilo.AzulOscuro; texto = Color.White; break;
            default:                  baseC = Color.FromArgb(246, 250, 255); texto = Estilo.TextoNormal; break;
        }
        // Disabled overrides pressed and hover and drops the filled styling.
        if (!Enabled)
        {
            baseC = Color.FromArgb(237, 240, 244);
            texto = Color.FromArgb(150, 162, 180);
            relleno = false;
        }
        else if (_pulsado) baseC = Mezclar(baseC, Color.Black, relleno ? 0.14f : 0.05f);
        else if (_encima) baseC = Mezclar(baseC, Color.White, relleno ? 0.14f : 0f);

        // For unfilled buttons t = 1 makes the top pure white, so they fade from white to their
        // tint.
        var arriba = Mezclar(baseC, Color.White, relleno ? 0.22f : 1f);
        var abajo = relleno ? Mezclar(baseC, Color.Black, 0.1f) : Mezclar(baseC, Estilo.Borde, 0.35f);
        // The outline of an unfilled button turns blue while hovered.
        var filo = relleno ? Mezclar(baseC, Color.Black, 0.18f) : (_encima && Enabled ? Estilo.Azul : Color.FromArgb(176, 203, 247));

        // Sombra del boton.
        if (Enabled)
            for (int n = 3; n >= 1; n--)
                using (var sp = Pildora(new RectangleF(r.X + 1, r.Y + sombra * n / 3f, r.Width - 2, r.Height)))
                using (var sc = new SolidBrush(Color.FromArgb(relleno ? 22 : 10, relleno ? baseC : Estilo.Azul)))
                    g.FillPath(sc, sp);

        using (var cuerpo = Pildora(r))
        {
            // The brush rectangle is a pixel taller at each end than the path, so the top and
            // bottom rows don't pick up the brush's wrapped colour.
            using (var grad = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), arriba, abajo, LinearGradientMode.Vertical))
                g.FillPath(grad, cuerpo);

            // Brillo de la mitad de arriba.
            var brillo = new RectangleF(r.X + r.Height * 0.18f, r.Y + 1.5f, r.Width - r.Height * 0.36f, r.Height * 0.46f);
            // Very small buttons skip the gloss.
            if (brillo.Width > 4 && brillo.Height > 2)
                using (var gp = Pildora(brillo))
                using (var bg = new LinearGradientBrush(
                           new RectangleF(brillo.X, brillo.Y - 1, brillo.Width, brillo.Height + 2),
                           Color.FromArgb(relleno ? 95 : 200, 255, 255, 255),
                           Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical))
                    g.FillPath(bg, gp);

            using (var borde = new Pen(filo, 1f)) g.DrawPath(borde, cuerpo);
        }

        // The text is centred in the body, excluding the shadow, and truncated with an ellipsis.
        TextRenderer.DrawText(g, Text, Font, Rectangle.Round(r), texto,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
            | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);

        // The dotted focus ring sits 3 pixels inside the body and appears only when focus cues are
        // shown.
        if (Focused && ShowFocusCues)
            using (var gp = Pildora(RectangleF.Inflate(r, -3, -3)))
            using (var foco = new Pen(Color.FromArgb(relleno ? 170 : 120, relleno ? Color.White : Estilo.Azul), 1f) { DashStyle = DashStyle.Dot })
                g.DrawPath(foco, gp);
    }
}
