/*
 * Fills FormArticuloDetalle's controls by name and presses Guardar. It checks that a new article
 * is stored with its family, VAT type, price and stock, and that editing to another article's code
 * is refused without saving.
 */
using POS_Sistema.Data;
using POS_Sistema.Models;
using static POS_Sistema.Tests.DialogosPrueba;

namespace POS_Sistema.Tests;

public class FormArticuloDetalleTests : BaseDatosTemporal
{
    [Fact]
    public void Nuevo_GuardaLosDatosDeLosControlesConSuFamilia()
    {
        // With one family inserted, the test expects index 1 of cboFamilia to be Bebidas.
        new FamiliaRepository().Insertar(new Familia { Codigo = "BEB", Nombre = "Bebidas" });
        using var form = new FormArticuloDetalle(null);
        form.Show();
        // Leading and trailing spaces are expected to be trimmed, giving "AG1" in the database.
        Control<TextBox>(form, "txtCodigo").Text = " AG1 ";
        Control<TextBox>(form, "txtDescripcion").Text = "Agua 1,5L";
        Control<ComboBox>(form, "cboFamilia").SelectedIndex = 1;
        Control<ComboBox>(form, "cboTipoIva").SelectedIndex = 2;
        Control<NumericUpDown>(form, "nudPrecio").Value = 0.5m;
        Control<NumericUpDown>(form, "nudExistencias").Value = 24;
        // 0.5 with VAT type 2 shows 0.55, so the test expects a 10% rate for index 2.
        Assert.Equal($"{0.55:N2} €", Control<Label>(form, "lblPrecioConIva").Text);

        Boton(form, "Guardar").PerformClick();

        Assert.Equal(DialogResult.OK, form.DialogResult);
        var guardado = Assert.Single(new ArticuloRepository().ObtenerTodos());
        Assert.Equal(("AG1", "Agua 1,5L", "Bebidas", 2, 0.5, 24.0),
            (guardado.Codigo, guardado.Descripcion, guardado.FamiliaNombre, guardado.TipoIva, guardado.Precio, guardado.Existencias));
    }

    [Fact]
    public void Editar_ConCodigoDeOtroArticuloSeRechazaYNoGuarda()
    {
        CrearArticulo("A1", 1, 0);
        var segundo = CrearArticulo("A2", 2, 0);
        using var form = new FormArticuloDetalle(segundo);
        form.Show();
        // A1 already belongs to the other article.
        Control<TextBox>(form, "txtCodigo").Text = "A1";
        Control<NumericUpDown>(form, "nudPrecio").Value = 9;

        var mensajes = ContestandoMensajes(() => Boton(form, "Guardar").PerformClick());

        // Exactly one "Validación" box appears, and the form stays open.
        Assert.Equal(new[] { "Validación" }, mensajes);
        Assert.NotEqual(DialogResult.OK, form.DialogResult);
        var enBase = new ArticuloRepository().ObtenerPorId(segundo.Id)!;
        // Neither the code nor the new price 9 reached the database.
        Assert.Equal(("A2", 2.0), (enBase.Codigo, enBase.Precio));
    }
}
