/*
 * Servidor against the shared test database: listing databases, objects and columns, the filtered
 * and limited SELECT, saving a keyed table through Constructor and a keyless one through
 * ComandosSinClave, and Claro's messages. Leer and Guardar open their own connection inside
 * Task.Run and fill with key information, as the main window does, so PrimaryKey shows whether the
 * table has a key.
 */
using System.Data;
using System.Data.Common;

namespace AdministradorDatos.Tests;

/// <summary>
/// The fixture is shared by the whole collection: clientes and vista_clientes exist once, so tests
/// that add tables use their own names.
/// </summary>
[Collection("PostgreSQL")]
public sealed class ServidorTests(BaseDePrueba bd)
{
    private Servidor S => bd.Servidor;

    [Fact]
    public async Task ListaBasesObjetosYColumnas()
    {
        Assert.Contains(bd.Nombre, await S.BasesAsync());
        List<Objeto> objetos = await S.ObjetosAsync(bd.Nombre);
        Assert.Contains("clientes", objetos.Select(o => o.ToString()));
        // Views are listed with "  (vista)" after the name; tables have nothing added.
        Assert.Contains("vista_clientes  (vista)", objetos.Select(o => o.ToString()));
        List<Columna> columnas = await S.ColumnasAsync(bd.Nombre, objetos.First(o => o.Nombre == "clientes"));
        // Each column shows its name, type and nullability, and the serial id shows as integer.
        Assert.Equal(new[] { "id   integer  no nulo", "nombre   text  no nulo" }, columnas.Select(c => c.ToString()));
    }

    [Fact]
    public async Task SeleccionAplicaElFiltroYElTope()
    {
        var o = new Objeto("public", "clientes", false);
        // The filter leaves two of the three rows; a limit of 1 cuts that to one.
        Assert.Equal(2, (await Leer(S.Seleccion(o, "nombre <> 'Eva'", 10))).Rows.Count);
        Assert.Equal(1, (await Leer(S.Seleccion(o, "nombre <> 'Eva'", 1))).Rows.Count);
    }

    [Fact]
    public async Task GuardaConClaveConAdaptadorYConstructor()
    {
        bd.Ejecutar(bd.Nombre, "CREATE TABLE con_clave (id serial PRIMARY KEY, nombre text); "
            + "INSERT INTO con_clave (nombre) VALUES ('Ana'), ('Luis'), ('Eva')");
        int filas = await Guardar(new Objeto("public", "con_clave", false), false, t =>
        {
            t.Rows[0]["nombre"] = "Ana María";
            t.Rows[2].Delete();
            DataRow nueva = t.NewRow(); nueva["nombre"] = "Sara"; t.Rows.Add(nueva);
        });
        // The update, the delete and the insert each count as one row for Update; sorted by name,
        // the table ends with the rename, Eva gone and Sara added.
        Assert.Equal(3, filas);
        Assert.Equal("Ana María,Luis,Sara", bd.Textos("con_clave", "nombre"));
    }

    [Fact]
    public async Task GuardaSinClaveSoloLaFilaTocada()
    {
        // The first two rows are identical, so only the physical row id can tell them apart.
        bd.Ejecutar(bd.Nombre, "CREATE TABLE sin_clave (texto text, n int); "
            + "INSERT INTO sin_clave VALUES ('igual', 1), ('igual', 1), ('otra', 2)");
        int filas = await Guardar(new Objeto("public", "sin_clave", false), true, t =>
        {
            // No key information comes back, which is the case in which the window reads again
            // with the row id.
            Assert.Empty(t.PrimaryKey);
            t.Rows[1]["texto"] = "cambiada";
            t.Rows[2].Delete();
            DataRow nueva = t.NewRow(); nueva["texto"] = "nueva"; nueva["n"] = 3; t.Rows.Add(nueva);
        });
        Assert.Equal(3, filas);
        // Exactly one 'igual' is left, so only row 1 was changed, and 'otra' is gone.
        Assert.Equal("cambiada,igual,nueva", bd.Textos("sin_clave", "texto"));
    }

    [Fact]
    public void ClaroDaElMensajeYElDetalleDePostgreSql()
    {
        var falta = Assert.ThrowsAny<Exception>(() => bd.Ejecutar(bd.Nombre, "SELECT nada FROM clientes"));
        Assert.Equal("column \"nada\" does not exist", Servidor.Claro(falta));
        // Claro gives the same text when the exception is wrapped in an AggregateException.
        Assert.Equal(Servidor.Claro(falta), Servidor.Claro(new AggregateException(falta)));
        // Id 1 already belongs to the first row of clientes, so this insert breaks clientes_pkey.
        var repetida = Assert.ThrowsAny<Exception>(() => bd.Ejecutar(bd.Nombre, "INSERT INTO clientes (id, nombre) VALUES (1, 'x')"));
        // The detail, even when Npgsql redacts it, goes on a second line.
        string[] lineas = Servidor.Claro(repetida).Split('\n');
        Assert.Equal(2, lineas.Length);
        Assert.Equal("duplicate key value violates unique constraint \"clientes_pkey\"", lineas[0]);
    }

    private Task<DataTable> Leer(string sql) => Task.Run(async () =>
    {
        using DbConnection c = await S.AbrirAsync(bd.Nombre);
        using DbCommand cmd = c.CreateCommand();
        cmd.CommandText = sql;
        using DbDataAdapter a = S.Adaptador(cmd);
        a.MissingSchemaAction = MissingSchemaAction.AddWithKey;
        var t = new DataTable();
        a.Fill(t);
        return t;
    });

    /// <summary>Reads the table as the main window does, applies the edits and saves them.</summary>
    private Task<int> Guardar(Objeto o, bool conFila, Action<DataTable> editar) => Task.Run(async () =>
    {
        using DbConnection c = await S.AbrirAsync(bd.Nombre);
        using DbCommand cmd = c.CreateCommand();
        // The keyless path reads with SeleccionConFila, so the row id column is there for
        // ComandosSinClave.
        cmd.CommandText = conFila ? S.SeleccionConFila(o, "", 100) : S.Seleccion(o, "", 100);
        using DbDataAdapter a = S.Adaptador(cmd);
        a.MissingSchemaAction = MissingSchemaAction.AddWithKey;
        var t = new DataTable();
        a.Fill(t);
        editar(t);
        using DbCommandBuilder? constructor = conFila ? null : S.Constructor(a);
        if (conFila) S.ComandosSinClave(a, c, o, t);
        return a.Update(t);
    });
}
