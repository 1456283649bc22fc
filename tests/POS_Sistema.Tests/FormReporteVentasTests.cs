/*
 * Tests the sales report form over three tickets: a plain sale, a sale that was later rectified,
 * and its rectifying ticket. It checks what each filter radio button lists and the period summary
 * from ObtenerResumenPorFechas and its labels. It also checks that the print button stays disabled
 * while printing, and that an empty period gives no rows and zero totals.
 */
using POS_Sistema.Data;
using POS_Sistema.Models;
using static POS_Sistema.Tests.DialogosPrueba;

namespace POS_Sistema.Tests;

public class FormReporteVentasTests : BaseDatosTemporal
{
    [Fact]
    public void Consultar_VentasRectificativosYTodosConElResumenDelPeriodo()
    {
        var articulo = CrearArticulo("A1", 10, 20);
        var repo = new VentaRepository();
        repo.Guardar(new Venta { Lineas = { LineaVenta.DesdeArticulo(articulo, 1) } }, 1);
        var rectificada = new Venta { Lineas = { LineaVenta.DesdeArticulo(articulo, 2) } };
        repo.Guardar(rectificada, 1);
        // Saves a rectifying copy of the second sale, which becomes R01-000001 and marks 01-000002
        // as rectified.
        repo.Guardar(repo.ObtenerPorId(rectificada.Id)!.CrearCopiaParaRectificacion(), 1);

        using var form = new FormReporteVentas();
        form.Show();
        var grid = Todos<DataGridView>(form).Single();
        // Picks the filter by its radio text, runs the query and returns the ticket numbers
        // sorted, so the row order in the grid does not matter.
        string[] Consultar(string filtro)
        {
            Todos<RadioButton>(form).Single(r => r.Text == filtro).Checked = true;
            Boton(form, "Consultar").PerformClick();
            return grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["NumeroTicket"].Value).OrderBy(n => n).ToArray();
        }

        Assert.Equal(new[] { "01-000001", "01-000002" }, Consultar("Ventas"));
        Assert.Equal(new[] { "R01-000001" }, Consultar("Rectificativos"));
        Assert.Equal(new[] { "01-000001", "01-000002", "R01-000001" }, Consultar("Todos"));
        var resumen = repo.ObtenerResumenPorFechas(DateTime.Today, DateTime.Today);
        // Sales count only 01-000001 at 12.10, because the rectified 01-000002 is left out of the
        // total even though the Ventas filter lists it; the rectifying ticket adds 24.20.
        Assert.Equal((12.10m, 24.20m, 1, 1), resumen);
        Assert.Contains(Todos<Label>(form), l => l.Text == $"Ventas: 1 tickets | {12.10m:N2} €");
        Assert.Contains(Todos<Label>(form), l => l.Text == $"Rectificativos: 1 tickets | {24.20m:N2} €");

        // Mientras se imprime, el botón no lanza otro informe sobre los mismos contadores.
        var imprimir = Boton(form, "Imprimir");
        ContestandoMensajes(() =>
        {
            imprimir.PerformClick();
            Assert.False(imprimir.Enabled);
            // Pumps window messages for up to 30 seconds until printing ends and the button is
            // enabled again, while ContestandoMensajes answers any message box with OK.
            for (var limite = DateTime.Now.AddSeconds(30); !imprimir.Enabled && DateTime.Now < limite; Thread.Sleep(50))
                Application.DoEvents();
        }, DialogResult.OK);
        Assert.True(imprimir.Enabled);

        // Un período sin ventas no da filas ni totales.
        var fechas = Todos<DateTimePicker>(form).ToList();
        fechas[0].Value = DateTime.Today.AddYears(-1);
        fechas[1].Value = DateTime.Today.AddYears(-1).AddDays(7);
        Assert.Empty(Consultar("Todos"));
        Assert.Contains(Todos<Label>(form), l => l.Text == $"Ventas: 0 tickets | {0m:N2} €");
    }
}
