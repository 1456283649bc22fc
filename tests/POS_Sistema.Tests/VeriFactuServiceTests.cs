/*
 * Tests the billing-record service against a database by saving sales, generating their billing
 * records and inserting them in order. It checks that each record chains to the one before through
 * hash and invoice number, that chain verification flags a tampered amount, and that it accepts a
 * cancellation record. It also checks that a corrective sale stores the reference to the invoice
 * it corrects.
 */
using Microsoft.Data.Sqlite;
using POS_Sistema.Data;
using POS_Sistema.Models;
using POS_Sistema.Services;

namespace POS_Sistema.Tests;

public class VeriFactuServiceTests : BaseDatosTemporal
{
    /// <summary>
    /// Saves a one-line sale, builds its registration record and stores it, copying the new
    /// database Id onto the returned object so tests can target that row later.
    /// </summary>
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
        // The second record's previous hash must equal the first record's own hash.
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
            // Alters the stored amount directly in SQL, bypassing the service, so this row no
            // longer matches its stored hash.
            using var cmd = new SqliteCommand("UPDATE RegistrosFacturacion SET ImporteTotal = 1 WHERE Id = @Id", conn);
            cmd.Parameters.AddWithValue("@Id", alterado.Id);
            cmd.ExecuteNonQuery();
        }

        // Assert.Single also proves the untouched first record still verifies.
        var problema = Assert.Single(new VeriFactuService().VerificarCadenaCompleta());
        Assert.Equal(alterado.Id, problema.Registro.Id);
        Assert.Equal("Hash incorrecto", problema.Problema);
    }

    [Fact]
    public void VerificarCadenaCompleta_AceptaUnRegistroDeAnulacion()
    {
        var original = RegistrarVenta(CrearArticulo("A1", 10, 5));
        var servicio = new VeriFactuService();
        new RegistroFacturacionRepository().Insertar(servicio.GenerarRegistroAnulacion(original));

        Assert.Empty(servicio.VerificarCadenaCompleta());
    }

    [Fact]
    public void RegistroRectificativo_GuardaLaReferenciaALaFacturaRectificada()
    {
        var original = RegistrarVenta(CrearArticulo("A1", 10, 5));
        var ventas = new VentaRepository();
        // The copy is saved as a new sale before its record is generated, so the record can be
        // fetched by the new sale's Id.
        var rectificativo = ventas.ObtenerPorId(original.VentaId)!.CrearCopiaParaRectificacion();
        ventas.Guardar(rectificativo, 1);
        new RegistroFacturacionRepository().Insertar(new VeriFactuService().GenerarRegistroAlta(rectificativo));

        var guardado = new RegistroFacturacionRepository().ObtenerPorVenta(rectificativo.Id)!;
        // Compares all four reference fields as one tuple; the corrected invoice is identified by
        // series and number concatenated.
        Assert.Equal(("I", "B12345674", original.SerieFactura + original.NumeroFactura, (DateTime?)original.FechaExpedicion),
            (guardado.TipoRectificativa, guardado.NifFacturaRectificada, guardado.NumSerieFacturaRectificada, guardado.FechaFacturaRectificada));
    }
}
