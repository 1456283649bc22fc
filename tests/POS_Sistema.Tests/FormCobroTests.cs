/*
 * Tests for the payment dialog FormCobro on the database that BaseDatosTemporal provides. Each
 * test builds an unsaved sale with VentaDe, opens the form, fills its controls and presses Aceptar
 * as a cashier would. It then checks the form's outputs and reads the stored sale and stock back
 * through VentaRepository and ArticuloRepository.
 */
using POS_Sistema.Data;
using POS_Sistema.Models;

namespace POS_Sistema.Tests;

public class FormCobroTests : BaseDatosTemporal
{
    /// <summary>
    /// With the default empty texto every control matches, since Contains("") is always true, so
    /// Buscar&lt;TextBox&gt;(f) returns the first text box found in the form.
    /// </summary>
    private static T Buscar<T>(Form f, string texto = "") where T : Control => DialogosPrueba.Todos<T>(f).First(c => c.Text.Contains(texto));

    private static Venta VentaDe(Cliente cliente, params (Articulo Articulo, decimal Cantidad)[] lineas)
    {
        // Copies the customer's id, name and NIF onto the sale; the invoice test relies on the NIF
        // copied here reaching the saved ticket.
        var venta = new Venta { ClienteId = cliente.Id, ClienteNombre = cliente.Nombre, ClienteNIF = cliente.NIF };
        foreach (var (articulo, cantidad) in lineas) venta.Lineas.Add(LineaVenta.DesdeArticulo(articulo, cantidad));
        return venta;
    }

    [Fact]
    public void EfectivoConCambio_GuardaElTicketYDescuentaStock()
    {
        var cafe = CrearArticulo("CAF", 1.20, 10, tipoIva: 2);
        var zumo = CrearArticulo("ZUM", 2.20, 10);
        var venta = VentaDe(new ClienteRepository().ObtenerClienteContado(), (cafe, 2), (zumo, 1));
        // Dated three hours back so the later check can tell whether the stored date is taken at
        // payment or comes from the Venta.
        venta.Fecha = DateTime.Now.AddHours(-3);
        using var form = new FormCobro(venta);
        form.Show();

        Buscar<TextBox>(form).Text = "20";
        var antesDelCobro = DateTime.Now.AddSeconds(-1);
        Buscar<Button>(form, "Aceptar").PerformClick();

        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal("01-000001", form.NumeroTicketGenerado);
        // The expected total is 5.30, so paying 20 leaves 14.70 in change.
        Assert.Equal(20m - 5.30m, form.Cambio);
        Assert.False(form.GenerarFactura);
        var guardada = new VentaRepository().ObtenerPorNumeroTicket("01-000001")!;
        Assert.Equal(("Efectivo", 20m, 5.30m), (guardada.FormaPago, guardada.ImporteRecibido, guardada.Total));
        Assert.True(guardada.Fecha >= antesDelCobro, $"venta fechada {guardada.Fecha:HH:mm:ss}, no al cobrar");
        // Ten in stock minus the two coffees sold leaves 8.
        Assert.Equal(8, new ArticuloRepository().ObtenerPorId(cafe.Id)!.Existencias);
    }

    [Fact]
    public void EfectivoPorDebajoDelTotal_NoSeAceptaNiGuarda()
    {
        var venta = VentaDe(new ClienteRepository().ObtenerClienteContado(), (CrearArticulo("A1", 10, 5), 1));
        using var form = new FormCobro(venta);
        form.Show();

        // Total 12,10 €: 13 lo cubre, 12 no.
        Buscar<TextBox>(form).Text = "13";
        var aceptar = Buscar<Button>(form, "Aceptar");
        Assert.True(aceptar.Enabled);
        Buscar<TextBox>(form).Text = "12";
        // Typing 12 has already disabled the button, so this click must not save anything.
        aceptar.PerformClick();

        Assert.False(aceptar.Enabled);
        Assert.Contains(DialogosPrueba.Todos<Label>(form), l => l.Text.StartsWith("Falta"));
        Assert.Equal(DialogResult.None, form.DialogResult);
        // Nothing comes back for an empty ticket number, which shows that no sale was stored.
        Assert.Empty(new VentaRepository().BuscarPorNumeroTicket(""));
    }

    [Fact]
    public void Factura_SoloParaClienteConNifQueNoSeaElDeContado()
    {
        var articulo = CrearArticulo("A1", 10, 5);
        var contado = new ClienteRepository().ObtenerClienteContado();
        contado.NIF = "00000000T";
        // The counter customer is refused an invoice even after being given a NIF, and this is
        // checked without showing the form.
        using (var formContado = new FormCobro(VentaDe(contado, (articulo, 1))))
            Assert.False(Buscar<CheckBox>(formContado, "Factura").Enabled);

        var cliente = new Cliente { Codigo = "C1", Nombre = "Juan Pérez", NIF = "12345678Z" };
        cliente.Id = new ClienteRepository().Insertar(cliente);
        using var form = new FormCobro(VentaDe(cliente, (articulo, 1)));
        form.Show();
        Buscar<RadioButton>(form, "Tarjeta").Checked = true;
        Buscar<CheckBox>(form, "Factura").Checked = true;
        Buscar<Button>(form, "Aceptar").PerformClick();

        Assert.True(form.GenerarFactura);
        // With card payment the amount received is the total, so the change is 0.
        Assert.Equal(0m, form.Cambio);
        var guardada = new VentaRepository().ObtenerPorNumeroTicket(form.NumeroTicketGenerado)!;
        Assert.True(guardada.EsFactura);
        // The first invoice of the current year gets counter 000001.
        Assert.Equal($"{DateTime.Now.Year}-000001", guardada.NumeroFactura);
        Assert.Equal(("Tarjeta", guardada.Total, "12345678Z"), (guardada.FormaPago, guardada.ImporteRecibido, guardada.ClienteNIF));
    }
}
