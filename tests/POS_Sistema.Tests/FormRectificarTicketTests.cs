using POS_Sistema.Data;
using POS_Sistema.Models;
using POS_Sistema.Services;

namespace POS_Sistema.Tests;

public class FormRectificarTicketTests : BaseDatosTemporal
{
    [Fact]
    public void Rectificacion_DevuelveLasLineasElegidasMarcaElOriginalYGuardaRegistroR5()
    {
        new VeriFactuService().ActivarVeriFactu();
        var a = CrearArticulo("A1", 10, 20);
        var b = CrearArticulo("B1", 5, 20);
        var repo = new VentaRepository();
        repo.Guardar(new Venta { Lineas = { LineaVenta.DesdeArticulo(a, 3), LineaVenta.DesdeArticulo(b, 1) } }, 1);
        repo.Guardar(new Venta { Lineas = { LineaVenta.DesdeArticulo(a, 1) } }, 1);

        using var form = new FormRectificarTicket();
        form.Show();
        var grids = DialogosPrueba.Todos<DataGridView>(form).ToList();
        var (tickets, lineas) = (grids.First(g => g.Columns.Contains("Numero")), grids.First(g => g.Columns.Contains("Cantidad")));
        DialogosPrueba.Todos<TextBox>(form).First().Text = "000001";
        var buscar = DialogosPrueba.Todos<Button>(form).First(c => c.Text.Contains("Buscar"));
        buscar.PerformClick();
        Assert.Equal(1, tickets.Rows.Count);
        tickets.CurrentCell = tickets.Rows[0].Cells[0];

        // Se devuelve 1 de las 3 unidades de A y se quita la línea de B.
        Assert.Equal(2, lineas.Rows.Count);
        lineas.Rows[0].Cells["Cantidad"].Value = 1m;
        lineas.CurrentCell = lineas.Rows[1].Cells["Codigo"];
        DialogosPrueba.Todos<Button>(form).First(c => c.Text.Contains("Quitar")).PerformClick();
        Assert.Contains(DialogosPrueba.Todos<Label>(form), l => l.Text == $"Total a devolver: {12.10m:N2} €");
        Assert.True(form.GuardarRectificativo());

        var original = repo.ObtenerPorNumeroTicket("01-000001")!;
        Assert.Equal((true, "R01-000001"), (original.Rectificado, original.RectificadoPor));
        var rectificativo = repo.ObtenerPorNumeroTicket("R01-000001")!;
        Assert.Equal((12.10m, 1m), (rectificativo.Total, Assert.Single(rectificativo.Lineas).Cantidad));
        Assert.Equal(20 - 3 - 1 + 1, new ArticuloRepository().ObtenerPorId(a.Id)!.Existencias);
        Assert.Equal(19, new ArticuloRepository().ObtenerPorId(b.Id)!.Existencias);
        var registro = new RegistroFacturacionRepository().ObtenerPorVenta(rectificativo.Id)!;
        Assert.Equal((TipoFacturaVeriFactu.R5, "R01", "01000001"), (registro.TipoFactura, registro.SerieFactura, registro.NumSerieFacturaRectificada));

        // Un ticket ya rectificado no vuelve a salir en la búsqueda.
        buscar.PerformClick();
        Assert.Equal(0, tickets.Rows.Count);
    }
}
