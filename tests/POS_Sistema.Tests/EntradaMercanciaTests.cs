using POS_Sistema.Data;
using POS_Sistema.Forms;
using POS_Sistema.Models;
using static POS_Sistema.Tests.DialogosPrueba;

namespace POS_Sistema.Tests;

public class EntradaMercanciaTests : BaseDatosTemporal
{
    private static int CrearProveedor() =>
        new ProveedorRepository().Insertar(new Proveedor { CifNif = "B11111111", Nombre = "Distribuciones Norte" });

    [Fact]
    public void Detalle_GuardarConfirmandoSubeElStockYGuardaElProveedor()
    {
        CrearProveedor();
        var articulo = CrearArticulo("A1", 2, 5);
        using var form = new FormEntradaMercanciaDetalle();
        form.Show();
        Todos<ComboBox>(form).Single().SelectedIndex = 0;
        // La fila queda como la deja FormBuscarArticulo al elegir el artículo.
        var fila = Todos<DataGridView>(form).Single().Rows[0];
        fila.Cells["ArticuloId"].Value = articulo.Id;
        fila.Cells["Codigo"].Value = articulo.Codigo;
        fila.Cells["Descripcion"].Value = articulo.Descripcion;
        fila.Cells["PrecioUnitario"].Value = 1.5;
        fila.Cells["Cantidad"].Value = 12;

        var mensajes = ContestandoMensajes(() => Boton(form, "Guardar").PerformClick());

        Assert.Equal(new[] { "Éxito" }, mensajes);
        Assert.Equal(17, new ArticuloRepository().ObtenerPorId(articulo.Id)!.Existencias);
        var entrada = Assert.Single(new EntradaMercanciaRepository().ObtenerTodas());
        Assert.Equal((EstadoEntrada.Confirmada, "Distribuciones Norte"), (entrada.Estado, entrada.ProveedorNombre));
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
        double Stock() => new ArticuloRepository().ObtenerPorId(articulo.Id)!.Existencias;

        repo.ConfirmarEntrada(id);
        Assert.Throws<InvalidOperationException>(() => repo.ConfirmarEntrada(id));
        Assert.Equal(8, Stock());

        repo.AnularEntrada(id);
        Assert.Equal(5, Stock());
        Assert.Equal(EstadoEntrada.Anulada, repo.ObtenerPorId(id).Estado);
    }
}
