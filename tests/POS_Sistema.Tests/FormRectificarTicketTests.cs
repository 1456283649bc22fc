/*
 * Tests the form that issues a rectifying ticket for a whole sale. SeleccionarTicket searches for
 * a ticket number, selects the single match and returns the grid of lines to return. The test then
 * calls GuardarRectificativo and checks that the original is marked, that the lines are copied,
 * that stock is restored and that the rectified ticket no longer shows up in the search.
 */
using POS_Sistema.Data;
using POS_Sistema.Models;

namespace POS_Sistema.Tests;

public class FormRectificarTicketTests : BaseDatosTemporal
{
    /// <summary>
    /// Busca el ticket en el formulario, lo selecciona y devuelve la rejilla de líneas a devolver.
    /// </summary>
    internal static DataGridView SeleccionarTicket(FormRectificarTicket form, string numero, out Button buscar)
    {
        var grids = DialogosPrueba.Todos<DataGridView>(form).ToList();
        // The two grids are told apart by their columns: the ticket list has Numero, and the lines
        // to return have Cantidad.
        var tickets = grids.First(g => g.Columns.Contains("Numero"));
        // The first text box in the form is used as the search box.
        DialogosPrueba.Todos<TextBox>(form).First().Text = numero;
        buscar = DialogosPrueba.Boton(form, "Buscar");
        buscar.PerformClick();
        Assert.Equal(1, tickets.Rows.Count);
        // Selecting the single row makes the form fill the lines grid that is returned.
        tickets.CurrentCell = tickets.Rows[0].Cells[0];
        return grids.First(g => g.Columns.Contains("Cantidad"));
    }

    [Fact]
    public void Rectificacion_DevuelveTodoElTicketYMarcaElOriginal()
    {
        var a = CrearArticulo("A1", 10, 20);
        var b = CrearArticulo("B1", 5, 20);
        var repo = new VentaRepository();
        repo.Guardar(new Venta { Lineas = { LineaVenta.DesdeArticulo(a, 3), LineaVenta.DesdeArticulo(b, 1) } }, 1);
        repo.Guardar(new Venta { Lineas = { LineaVenta.DesdeArticulo(a, 1) } }, 1);

        using var form = new FormRectificarTicket();
        form.Show();
        // "000001" matches 01-000001 but not 01-000002, so only one row is found.
        var lineas = SeleccionarTicket(form, "000001", out var buscar);

        // Todas las líneas, tal como se vendieron, sin nada que editar ni quitar.
        Assert.Equal(2, lineas.Rows.Count);
        Assert.True(lineas.ReadOnly);
        Assert.DoesNotContain(DialogosPrueba.Todos<Button>(form), c => c.Text.Contains("Quitar"));
        // Net 3 × 10 + 1 × 5 = 35, which with tax included gives 42.35.
        Assert.Contains(DialogosPrueba.Todos<Label>(form), l => l.Text == $"Total a devolver: {42.35m:N2} €");
        Assert.True(form.GuardarRectificativo());

        var original = repo.ObtenerPorNumeroTicket("01-000001")!;
        Assert.Equal((true, "R01-000001"), (original.Rectificado, original.RectificadoPor));
        var rectificativo = repo.ObtenerPorNumeroTicket("R01-000001")!;
        Assert.Equal(original.Total, rectificativo.Total);
        Assert.Equal(new[] { 3m, 1m }, rectificativo.Lineas.Select(l => l.Cantidad));
        // Article a: 20, minus the 3 and 1 sold, plus the 3 returned, is 19; b goes back to 20.
        Assert.Equal(20 - 1, new ArticuloRepository().ObtenerPorId(a.Id)!.Existencias);
        Assert.Equal(20, new ArticuloRepository().ObtenerPorId(b.Id)!.Existencias);
        Assert.Null(new RegistroFacturacionRepository().ObtenerPorVenta(rectificativo.Id));

        // Un ticket ya rectificado no vuelve a salir en la búsqueda.
        buscar.PerformClick();
        Assert.Equal(0, DialogosPrueba.Todos<DataGridView>(form).First(g => g.Columns.Contains("Numero")).Rows.Count);
    }
}
