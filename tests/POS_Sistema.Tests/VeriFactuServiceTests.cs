using Microsoft.Data.Sqlite;
using POS_Sistema.Data;
using POS_Sistema.Models;
using POS_Sistema.Services;

namespace POS_Sistema.Tests;

public class VeriFactuServiceTests : BaseDatosTemporal
{
    private RegistroFacturacion RegistrarVenta(Articulo articulo)
    {
        var venta = new Venta { Lineas = { LineaVenta.DesdeArticulo(articulo, 1) } };
        new VentaRepository().Guardar(venta, 1);
        var registro = new VeriFactuService().GenerarRegistroAlta(venta);
        registro.Id = new RegistroFacturacionRepository().Insertar(registro);
        return registro;
    }

    [Fact]
    public void GenerarRegistroAlta_EncadenaConElAnterior()
    {
        var articulo = CrearArticulo("A1", 10, 5);
        var primero = RegistrarVenta(articulo);
        var segundo = RegistrarVenta(articulo);

        Assert.True(primero.EsPrimerRegistro);
        Assert.False(segundo.EsPrimerRegistro);
        Assert.Equal(primero.Huella, segundo.HuellaAnterior);
        Assert.Equal("01-000001", segundo.NumeroFacturaAnterior);
        Assert.Empty(new VeriFactuService().VerificarCadenaCompleta());
    }

    [Fact]
    public void VerificarCadenaCompleta_DetectaImporteAlterado()
    {
        var articulo = CrearArticulo("A1", 10, 5);
        RegistrarVenta(articulo);
        var alterado = RegistrarVenta(articulo);

        using (var conn = new SqliteConnection(DatabaseConfig.ConnectionString))
        {
            conn.Open();
            using var cmd = new SqliteCommand("UPDATE RegistrosFacturacion SET ImporteTotal = 1 WHERE Id = @Id", conn);
            cmd.Parameters.AddWithValue("@Id", alterado.Id);
            cmd.ExecuteNonQuery();
        }

        var problema = Assert.Single(new VeriFactuService().VerificarCadenaCompleta());
        Assert.Equal(alterado.Id, problema.Registro.Id);
        Assert.Equal("Hash incorrecto", problema.Problema);
    }
}
