/*
 * Drives the goods-receipt detail form the way a user would and then checks the persisted results
 * through the repositories. Each form test creates one supplier, opens the form, fills the single
 * grid either cell by cell or through real cell edits, and clicks Guardar with dialogs answered
 * automatically. The returned dialog captions show which path the save took, and the stock read
 * back afterwards shows whether the receipt was applied. The last test calls the repository
 * directly to check confirmation and cancellation.
 */
using POS_Sistema.Data;
using POS_Sistema.Forms;
using POS_Sistema.Models;
using static POS_Sistema.Tests.DialogosPrueba;

namespace POS_Sistema.Tests;

public class EntradaMercanciaTests : BaseDatosTemporal
{
    /// <summary>
    /// Returns the new supplier's id so tests that insert receipts directly can link them to it.
    /// </summary>
    private static int CrearProveedor() =>
        new ProveedorRepository().Insertar(new Proveedor { CifNif = "B11111111", Nombre = "Distribuciones Norte" });

    private static FormEntradaMercanciaDetalle AbrirNuevaConProveedor()
    {
        CrearProveedor();
        var form = new FormEntradaMercanciaDetalle();
        form.Show();
        // Only one supplier exists, so index 0 selects it without looking up its position.
        Todos<ComboBox>(form).Single().SelectedIndex = 0;
        return form;
    }

    // Escribe en la primera fila como el usuario: celda actual, edición, texto y fin de edición.
    private static void Escribir(DataGridView grid, string columna, string texto)
    {
        // The current cell must be set before BeginEdit, because EditingControl exists only while
        // that cell is in edit mode.
        grid.CurrentCell = grid.Rows[0].Cells[columna];
        grid.BeginEdit(true);
        // Replacing the comma with the current culture's separator makes "2,5" mean two and a half
        // on any machine.
        grid.EditingControl.Text = texto.Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
        grid.EndEdit();
    }

    [Fact]
    public void Detalle_GuardarConfirmandoSubeElStockYGuardaElProveedor()
    {
        var articulo = CrearArticulo("A1", 2, 5);
        using var form = AbrirNuevaConProveedor();
        // La fila queda como la deja FormBuscarArticulo al elegir el artículo.
        var fila = Todos<DataGridView>(form).Single().Rows[0];
        fila.Cells["ArticuloId"].Value = articulo.Id;
        fila.Cells["Codigo"].Value = articulo.Codigo;
        fila.Cells["Descripcion"].Value = articulo.Descripcion;
        fila.Cells["PrecioUnitario"].Value = 1.5;
        fila.Cells["Cantidad"].Value = 12;

        var mensajes = ContestandoMensajes(() => Boton(form, "Guardar").PerformClick());

        Assert.Equal(new[] { "Éxito" }, mensajes);
        // The article starts with 5 in stock, so confirming 12 units leaves 5 + 12 = 17.
        Assert.Equal(17, new ArticuloRepository().ObtenerPorId(articulo.Id)!.Existencias);
        var entrada = Assert.Single(new EntradaMercanciaRepository().ObtenerTodas());
        Assert.Equal((EstadoEntrada.Confirmada, "Distribuciones Norte"), (entrada.Estado, entrada.ProveedorNombre));
    }

    [Fact]
    public void Detalle_CantidadYDescuentoFraccionariosEscritosEnUnaFilaNuevaSeGuardanYSubenElStock()
    {
        var articulo = CrearArticulo("A1", 2, 5);
        using var form = AbrirNuevaConProveedor();
        var grid = Todos<DataGridView>(form).Single();

        // Typing the code through the editor, rather than setting Value, runs the same lookup a
        // user triggers, which fills ArticuloId.
        Escribir(grid, "Codigo", "A1");
        Escribir(grid, "Cantidad", "2,5");
        Escribir(grid, "Descuento", "2,5");

        Assert.Equal(new[] { "Éxito" }, ContestandoMensajes(() => Boton(form, "Guardar").PerformClick()));
        var repo = new EntradaMercanciaRepository();
        var linea = Assert.Single(repo.ObtenerPorId(Assert.Single(repo.ObtenerTodas()).Id).Lineas);
        Assert.Equal((2.5m, 2.5m), (linea.Cantidad, linea.PorcentajeDescuento));
        // Fractional quantities must survive the save: 5 + 2.5 = 7.5.
        Assert.Equal(7.5, new ArticuloRepository().ObtenerPorId(articulo.Id)!.Existencias);
    }

    [Fact]
    public void Detalle_CodigoCambiadoAUnoSinArticuloNoSeGuardaConElArticuloAnterior()
    {
        var articulo = CrearArticulo("A1", 2, 5);
        using var form = AbrirNuevaConProveedor();
        var grid = Todos<DataGridView>(form).Single();

        Escribir(grid, "Codigo", "A1");
        Assert.Equal(articulo.Id, grid.Rows[0].Cells["ArticuloId"].Value);
        // After a code with no matching article is typed, the row must not keep the earlier
        // ArticuloId, so the save stops at validation.
        Escribir(grid, "Codigo", "ZZ9");
        grid.Rows[0].Cells["Cantidad"].Value = 2;

        // DialogResult.OK closes the validation dialog, and no receipt is stored.
        Assert.Equal(new[] { "Validación" }, ContestandoMensajes(() => Boton(form, "Guardar").PerformClick(), DialogResult.OK));
        Assert.Empty(new EntradaMercanciaRepository().ObtenerTodas());
    }

    [Fact]
    public void Detalle_EditarUnaPendienteLaGuardaSobreSiMismaConLasLineasNuevas()
    {
        var a = CrearArticulo("A1", 2, 5);
        var b = CrearArticulo("B1", 3, 5);
        var repo = new EntradaMercanciaRepository();
        int id = repo.Insertar(new EntradaMercancia
        {
            NumeroEntrada = repo.GenerarNumeroEntrada(),
            ProveedorId = CrearProveedor(),
            ProveedorNombre = "Distribuciones Norte",
            Lineas = { new LineaEntradaMercancia { ArticuloId = a.Id, CodigoArticulo = "A1", Descripcion = a.Descripcion, Cantidad = 3 } }
        });

        // Passing an existing receipt puts the form in edit mode, which the window title confirms.
        using var form = new FormEntradaMercanciaDetalle(repo.ObtenerPorId(id));
        form.Show();
        Assert.Equal("Editar Entrada de Mercancía", form.Text);
        var grid = Todos<DataGridView>(form).Single();
        grid.Rows[0].Cells["Cantidad"].Value = 4;
        var fila = grid.Rows[grid.Rows.Add()];
        fila.Cells["ArticuloId"].Value = b.Id;
        fila.Cells["Codigo"].Value = b.Codigo;
        fila.Cells["Descripcion"].Value = b.Descripcion;
        fila.Cells["Cantidad"].Value = 2;

        var mensajes = ContestandoMensajes(() => Boton(form, "Guardar").PerformClick());

        Assert.Equal(new[] { "Éxito" }, mensajes);
        var entrada = repo.ObtenerPorId(Assert.Single(repo.ObtenerTodas()).Id);
        // The same id with a single stored receipt shows that the update replaced the record
        // instead of inserting a new one.
        Assert.Equal((id, EstadoEntrada.Confirmada), (entrada.Id, entrada.Estado));
        Assert.Equal(new[] { ("A1", 4m), ("B1", 2m) }, entrada.Lineas.Select(l => (l.CodigoArticulo, l.Cantidad)));
        // The pending quantity of 3 was never applied, so the stock rises only by the new lines: 5
        // + 4 = 9 and 5 + 2 = 7.
        Assert.Equal((9d, 7d), (new ArticuloRepository().ObtenerPorId(a.Id)!.Existencias, new ArticuloRepository().ObtenerPorId(b.Id)!.Existencias));
    }

    [Fact]
    public void Confirmar_SubeElStockUnaSolaVezYAnularLoDevuelve()
    {
        var articulo = CrearArticulo("A1", 2, 5);
        var repo = new EntradaMercanciaRepository();
        int id = repo.Insertar(new EntradaMercancia
        {
            NumeroEntrada = repo.GenerarNumeroEntrada(),
            ProveedorId = CrearProveedor(),
            Lineas = { new LineaEntradaMercancia { ArticuloId = articulo.Id, CodigoArticulo = "A1", Cantidad = 3 } }
        });
        // Re-reads the article on every call, so each assertion sees the stock stored at that
        // moment.
        double Stock() => new ArticuloRepository().ObtenerPorId(articulo.Id)!.Existencias;

        repo.ConfirmarEntrada(id);
        // A second confirmation throws and must leave the stock unchanged, so 5 + 3 = 8
        // afterwards.
        Assert.Throws<InvalidOperationException>(() => repo.ConfirmarEntrada(id));
        Assert.Equal(8, Stock());

        // Cancelling a confirmed receipt takes its 3 units back out, returning the stock to 5.
        repo.AnularEntrada(id);
        Assert.Equal(5, Stock());
        Assert.Equal(EstadoEntrada.Anulada, repo.ObtenerPorId(id).Estado);
    }
}
