/*
 * Tests VentaRepository.Guardar directly. For plain sales it checks consecutive ticket numbers and
 * the stock taken off. For a rectifying copy it checks that the stock comes back and that the
 * original is marked as rectified. VentaDe builds a sale with a single line.
 */
using POS_Sistema.Data;
using POS_Sistema.Models;

namespace POS_Sistema.Tests;

public class VentaRepositoryTests : BaseDatosTemporal
{
    private static Venta VentaDe(Articulo articulo, decimal cantidad) =>
        new Venta { Lineas = { LineaVenta.DesdeArticulo(articulo, cantidad) } };

    [Fact]
    public void Guardar_NumeraTicketsSeguidosYDescuentaStock()
    {
        var articulo = CrearArticulo("A1", 10, 20);
        var repo = new VentaRepository();

        var primera = VentaDe(articulo, 3);
        // Guardar returns a positive value when it succeeds and sets NumeroTicket on the Venta
        // passed in.
        Assert.True(repo.Guardar(primera, 1) > 0);
        var segunda = VentaDe(articulo, 2);
        repo.Guardar(segunda, 1);

        Assert.Equal("01-000001", primera.NumeroTicket);
        Assert.Equal("01-000002", segunda.NumeroTicket);
        // 20 − 3 − 2 = 15.
        Assert.Equal(15, new ArticuloRepository().ObtenerPorId(articulo.Id)!.Existencias);
    }

    [Fact]
    public void Guardar_RectificativoDevuelveStockYMarcaElOriginal()
    {
        var articulo = CrearArticulo("A1", 10, 20);
        var repo = new VentaRepository();
        var original = VentaDe(articulo, 4);
        repo.Guardar(original, 1);

        var rectificativo = repo.ObtenerPorId(original.Id)!.CrearCopiaParaRectificacion();
        Assert.True(repo.Guardar(rectificativo, 1) > 0);

        // Rectifying tickets carry the R prefix and a counter of their own, starting at 000001.
        Assert.Equal("R01-000001", rectificativo.NumeroTicket);
        // 20 − 4 + 4 = 20.
        Assert.Equal(20, new ArticuloRepository().ObtenerPorId(articulo.Id)!.Existencias);
        var marcado = repo.ObtenerPorId(original.Id)!;
        Assert.True(marcado.Rectificado);
        Assert.Equal("R01-000001", marcado.RectificadoPor);
    }
}
