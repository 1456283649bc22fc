/*
 * Tests the supplier detail form. The first test creates a supplier by passing null and then
 * reopens it with the stored object to edit it. The second checks that saving without a CIF/NIF
 * only shows a validation message.
 */
using POS_Sistema.Data;
using POS_Sistema.Forms;
using static POS_Sistema.Tests.DialogosPrueba;

namespace POS_Sistema.Tests;

public class FormProveedorDetalleTests : BaseDatosTemporal
{
    [Fact]
    public void NuevoYDespuesEditado_QuedaUnSoloProveedorConLosCambios()
    {
        using (var nuevo = new FormProveedorDetalle(null))
        {
            nuevo.Show();
            Control<TextBox>(nuevo, "txtCifNif").Text = "b12345678";
            Control<TextBox>(nuevo, "txtNombre").Text = "Lácteos del Sur";
            Boton(nuevo, "Guardar").PerformClick();
            Assert.Equal(DialogResult.OK, nuevo.DialogResult);
        }
        var repo = new ProveedorRepository();
        // Passing the stored supplier opens the form for editing, so saving must update that row
        // and not add another.
        using (var edicion = new FormProveedorDetalle(repo.ObtenerTodos().Single()))
        {
            edicion.Show();
            Control<TextBox>(edicion, "txtLocalidad").Text = "Córdoba";
            Boton(edicion, "Guardar").PerformClick();
        }

        var proveedor = Assert.Single(repo.ObtenerTodos());
        // The CIF/NIF is stored in upper case and a new supplier is active.
        Assert.Equal(("B12345678", "Lácteos del Sur", "Córdoba", true), (proveedor.CifNif, proveedor.Nombre, proveedor.Localidad, proveedor.Activo));
    }

    [Fact]
    public void SinCifNif_AvisaYNoGuarda()
    {
        using var form = new FormProveedorDetalle(null);
        form.Show();
        Control<TextBox>(form, "txtNombre").Text = "Sin CIF";

        var mensajes = ContestandoMensajes(() => Boton(form, "Guardar").PerformClick());

        // Only the validation message appears, and no supplier is stored.
        Assert.Equal(new[] { "Validación" }, mensajes);
        Assert.Empty(new ProveedorRepository().ObtenerTodos());
    }
}
