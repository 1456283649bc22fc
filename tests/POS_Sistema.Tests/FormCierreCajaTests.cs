/*
 * Builds sales for today and yesterday plus a partial return, then opens FormCierreCaja. It checks
 * the per-payment totals, the ticket list, the difference against counted cash, and how totals
 * change with the date picker.
 */
using POS_Sistema.Data;
using POS_Sistema.Forms;
using POS_Sistema.Models;

namespace POS_Sistema.Tests;

public class FormCierreCajaTests : BaseDatosTemporal
{
    [Fact]
    public void Cierre_TotalesPorFormaDePagoDelDiaYDiferenciaDelEfectivoContado()
    {
        var articulo = CrearArticulo("A1", 10, 50);
        var repo = new VentaRepository();
        // Local helper that saves a sale of the shared article with the given payment method,
        // units and date.
        Venta Guardar(string pago, decimal unidades, DateTime fecha)
        {
            var v = new Venta { FormaPago = pago, Fecha = fecha, Lineas = { LineaVenta.DesdeArticulo(articulo, unidades) } };
            repo.Guardar(v, 1);
            return v;
        }
        var efectivo = Guardar("Efectivo", 3, DateTime.Now);
        Guardar("Efectivo", 1, DateTime.Now);
        Guardar("Tarjeta", 2, DateTime.Now);
        Guardar("Efectivo", 5, DateTime.Today.AddDays(-1));
        // The rectification copy, cut to one unit, stands for a return of one unit from the first
        // cash sale.
        var devolucion = repo.ObtenerPorId(efectivo.Id)!.CrearCopiaParaRectificacion();
        devolucion.Lineas[0].Cantidad = 1;
        repo.Guardar(devolucion, 1);

        using var form = new FormCierreCaja();
        form.Show();
        var formasPago = DialogosPrueba.Todos<DataGridView>(form).First(g => g.Columns.Contains("Neto"));
        // Joins every cell after the first column of that payment method's row, giving
        // count|sold|returned|net.
        string Fila(string forma) => string.Join("|", formasPago.Rows.Cast<DataGridViewRow>()
            .First(r => (string)r.Cells["FormaPago"].Value == forma).Cells.Cast<DataGridViewCell>().Skip(1).Select(c => c.Value));

        // Hoy: efectivo 4 unidades vendidas (48,40) y 1 devuelta (12,10); tarjeta 2 (24,20).
        Assert.Equal($"2|{48.40m:N2}|{-12.10m:N2}|{36.30m:N2}", Fila("Efectivo"));
        // Card: one ticket of 2 × 12.10 = 24.20 with no returns.
        Assert.Equal($"1|{24.20m:N2}|{0m:N2}|{24.20m:N2}", Fila("Tarjeta"));
        // Today's ticket list holds the three sales plus the return.
        Assert.Equal(4, DialogosPrueba.Todos<DataGridView>(form).First(g => g.Columns.Contains("Hora")).Rows.Count);

        DialogosPrueba.Todos<TextBox>(form).First().Text = "30";
        // Counting 30 against 36.30 expected leaves 6.30 missing.
        Assert.Contains(DialogosPrueba.Todos<Label>(form), l => l.Text == $"Faltan {6.30m:N2} €");
        // The decimal separator is taken from the current culture so the text box parses 36.30
        // correctly.
        DialogosPrueba.Todos<TextBox>(form).First().Text = "36.30".Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
        Assert.Contains(DialogosPrueba.Todos<Label>(form), l => l.Text == "Caja cuadrada");

        DialogosPrueba.Todos<DateTimePicker>(form).First().Value = DateTime.Today.AddDays(-1);
        // Yesterday holds only the 5-unit cash sale: 5 × 12.10 = 60.50.
        Assert.Equal($"1|{60.50m:N2}|{0m:N2}|{60.50m:N2}", Fila("Efectivo"));
        Assert.Single(formasPago.Rows.Cast<DataGridViewRow>());
        Assert.Contains(DialogosPrueba.Todos<Label>(form), l => l.Text == $"Efectivo esperado: {60.50m:N2} €");
    }
}
