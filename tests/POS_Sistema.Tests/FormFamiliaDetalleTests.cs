/*
 * Tests the family detail form in create mode: with a family already stored at order 4 it offers
 * order 5, and it saves the panel color as a hex string together with the active flag.
 */
using POS_Sistema.Data;
using POS_Sistema.Models;
using static POS_Sistema.Tests.DialogosPrueba;

namespace POS_Sistema.Tests;

public class FormFamiliaDetalleTests : BaseDatosTemporal
{
    [Fact]
    public void Nueva_TomaElSiguienteOrdenYGuardaElColorEnHexadecimal()
    {
        new FamiliaRepository().Insertar(new Familia { Codigo = "BEB", Nombre = "Bebidas", Orden = 4 });
        using var form = new FormFamiliaDetalle(null);
        form.Show();
        Assert.Equal(5, Control<NumericUpDown>(form, "nudOrden").Value);
        Control<TextBox>(form, "txtCodigo").Text = "FRU";
        Control<TextBox>(form, "txtNombre").Text = "Frutas";
        // Color.Green is RGB 0,128,0, which is stored as "#008000".
        Control<Panel>(form, "pnlColor").BackColor = Color.Green;
        Control<CheckBox>(form, "chkActiva").Checked = false;

        Boton(form, "Guardar").PerformClick();

        Assert.Equal(DialogResult.OK, form.DialogResult);
        var guardada = new FamiliaRepository().ObtenerPorCodigo("FRU")!;
        Assert.Equal(("Frutas", 5, "#008000", false), (guardada.Nombre, guardada.Orden, guardada.ColorHex, guardada.Activa));
    }
}
