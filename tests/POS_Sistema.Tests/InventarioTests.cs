/*
 * Tests the stock report form and the manual inventory adjustment form; ConMinimo sets an
 * article's minimum and saves it. The report test checks the below-minimum filter, the totals and
 * the warning when there is nothing to print. The adjustment tests check that a save without any
 * change is refused, that a real change is stored with its reason and listed in the history grid,
 * and that an article with negative stock starts its count at zero.
 */
using POS_Sistema.Data;
using POS_Sistema.Forms;
using POS_Sistema.Models;
using static POS_Sistema.Tests.DialogosPrueba;

namespace POS_Sistema.Tests;

public class InventarioTests : BaseDatosTemporal
{
    private static Articulo ConMinimo(Articulo articulo, double minimo)
    {
        articulo.StockMinimo = minimo;
        new ArticuloRepository().Actualizar(articulo);
        return articulo;
    }

    [Fact]
    public void ReporteExistencias_SoloBajoMinimoMuestraEsosArticulosYSusTotales()
    {
        // CrearArticulo takes code, price and stock: A1 has 1 against a minimum of 3 and D1 has 2
        // against 5, so both are below; B1 has 5 against 3.
        ConMinimo(CrearArticulo("A1", 2, 1), 3);
        ConMinimo(CrearArticulo("B1", 4, 5), 3);
        CrearArticulo("C1", 1, 0);
        ConMinimo(CrearArticulo("D1", 3, 2), 5);
        using var form = new FormReporteExistencias();
        form.Show();
        var grid = Todos<DataGridView>(form).Single();
        Assert.Equal(4, grid.Rows.Count);

        Todos<CheckBox>(form).Single(c => c.Text.Contains("bajo mínimo")).Checked = true;

        Assert.Equal(new[] { "A1", "D1" }, grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Codigo"].Value).OrderBy(c => c));
        Assert.Contains(Todos<Label>(form), l => l.Text == "Total artículos: 2 | Bajo mínimo: 2");
        // The value is price × stock for A1 and D1: 2 × 1 + 3 × 2 = 8.
        Assert.Contains(Todos<Label>(form), l => l.Text == $"Valor inventario: {8m:N2} €");

        // Sin filas que mostrar no hay nada que imprimir.
        Todos<TextBox>(form).Single().Text = "no existe";
        // A filter text that no article matches empties the grid, so Imprimir only shows a
        // warning.
        Assert.Equal(new[] { "Aviso" }, ContestandoMensajes(() => Boton(form, "Imprimir").PerformClick(), DialogResult.OK));
    }

    [Fact]
    public void AjusteManual_CambiaElStockYQuedaEnElHistorial_SinCambioSeRechaza()
    {
        var articulo = CrearArticulo("A1", 2, 10);
        using var form = new FormAjusteInventario();
        form.Show();
        var articulos = Todos<DataGridView>(form).Single(g => g.Columns.Contains("StockMin"));
        var historial = Todos<DataGridView>(form).Single(g => g != articulos);
        articulos.CurrentCell = articulos.Rows[0].Cells["Codigo"];
        var cantidad = Todos<NumericUpDown>(form).Single();
        var guardar = Boton(form, "Guardar Ajuste");

        // With the count left as loaded, saving is refused with a warning and no adjustment is
        // stored.
        Assert.Equal(new[] { "Aviso" }, ContestandoMensajes(() => guardar.PerformClick()));
        Assert.Empty(new AjusteInventarioRepository().ObtenerTodos());

        cantidad.Value = 7.5m;
        // The exact type match leaves out any control that merely derives from TextBox, so only
        // the reason box is found.
        Todos<TextBox>(guardar.Parent).Single(t => t.GetType() == typeof(TextBox)).Text = "Rotura en almacén";
        // Saving asks for confirmation and then reports success.
        Assert.Equal(new[] { "Confirmar Ajuste", "Éxito" }, ContestandoMensajes(() => guardar.PerformClick()));

        Assert.Equal(7.5, new ArticuloRepository().ObtenerPorId(articulo.Id)!.Existencias);
        var ajuste = Assert.Single(new AjusteInventarioRepository().ObtenerTodos());
        Assert.Equal((10d, 7.5, "Rotura en almacén"), (ajuste.CantidadAnterior, ajuste.CantidadNueva, ajuste.Motivo));
        var fila = Assert.Single(historial.Rows.Cast<DataGridViewRow>());
        // The difference is new minus old, 7.5 − 10 = −2.5, shown with N2 format.
        Assert.Equal(((-2.5).ToString("N2"), "Rotura en almacén"), (fila.Cells["Diferencia"].Value, fila.Cells["Motivo"].Value));
    }

    [Fact]
    public void AjusteManual_ArticuloConStockNegativoEmpiezaElRecuentoEnCero()
    {
        CrearArticulo("A1", 2, 10);
        var negativo = CrearArticulo("B1", 2, -3);
        using var form = new FormAjusteInventario();
        form.Show();
        var articulos = Todos<DataGridView>(form).Single(g => g.Columns.Contains("StockMin"));
        foreach (var codigo in new[] { "A1", "B1" })
            articulos.CurrentCell = articulos.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Codigo"].Value == codigo).Cells["Codigo"];

        // B1's −3 is offered as 0 to start the count.
        Assert.Equal(0m, Todos<NumericUpDown>(form).Single().Value);
        Assert.Equal(new[] { "Confirmar Ajuste", "Éxito" }, ContestandoMensajes(() => Boton(form, "Guardar Ajuste").PerformClick()));
        // Saving 0 differs from −3, so it is accepted and the stock becomes 0.
        Assert.Equal(0, new ArticuloRepository().ObtenerPorId(negativo.Id)!.Existencias);
    }
}
