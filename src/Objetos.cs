/*
 * Records for tables, views and columns, whose ToString gives the text shown in lists.
 */
namespace AdministradorDatos;

/// <summary>Una tabla o una vista de la base de datos.</summary>
internal sealed record Objeto(string Esquema, string Nombre, bool EsVista)
{
    public override string ToString() => Nombre + (EsVista ? "  (vista)" : "");
}

/// <summary>Una columna de una tabla.</summary>
internal sealed record Columna(string Nombre, string Tipo, int? Largo, bool AdmiteNulos)
{
    /// <summary>
    /// A length appears only when positive: "id   varchar(50)  no nulo".
    /// </summary>
    public override string ToString() =>
        Nombre + "   " + Tipo + (Largo is > 0 ? "(" + Largo + ")" : "")
             + (AdmiteNulos ? "" : "  no nulo");
}
