/*
 * Checks that FormClienteDetalle proposes the next code after the highest existing one,
 * upper-cases the NIF and saves the client as active. It also checks that FormClientes filters its
 * list and refuses to delete the CONTADO client created by database initialization.
 */
using POS_Sistema.Data;
using POS_Sistema.Forms;
using POS_Sistema.Models;
using static POS_Sistema.Tests.DialogosPrueba;

namespace POS_Sistema.Tests;

public class FormClientesTests : BaseDatosTemporal
{
    [Fact]
    public void ClienteDetalle_NuevoTomaElSiguienteCodigoYSeGuarda()
    {
        new ClienteRepository().Insertar(new Cliente { Codigo = "000007", Nombre = "Ana López" });
        using var form = new FormClienteDetalle(null);
        form.Show();
        // The next code after 000007, zero-padded to six digits.
        Assert.Equal("000008", Control<TextBox>(form, "txtCodigo").Text);
        Control<TextBox>(form, "txtNombre").Text = "Bar Pepe";
        Control<TextBox>(form, "txtNIF").Text = "b87654321";

        Boton(form, "Guardar").PerformClick();

        Assert.Equal(DialogResult.OK, form.DialogResult);
        var cliente = new ClienteRepository().ObtenerPorCodigo("000008")!;
        // The NIF typed in lower case is stored upper-cased, and the client is saved as active.
        Assert.Equal(("Bar Pepe", "B87654321", true), (cliente.Nombre, cliente.NIF, cliente.Activo));
    }

    [Fact]
    public void Buscar_FiltraLaListaYEliminarRechazaElClienteDeContado()
    {
        new ClienteRepository().Insertar(new Cliente { Codigo = "000001", Nombre = "Ana López" });
        using var form = new FormClientes();
        form.Show();
        var rejilla = Control<DataGridView>(form, "dgvClientes");
        // Two rows: the inserted client plus CONTADO, which database initialization creates.
        Assert.Equal(2, rejilla.Rows.Count);

        // The lower-case text matches the CONTADO code, so the filter is expected to ignore case.
        Control<TextBox>(form, "txtBuscar").Text = "contado";
        Assert.Equal("CONTADO", ((Cliente)rejilla.Rows.Cast<DataGridViewRow>().Single().DataBoundItem).Codigo);
        rejilla.CurrentCell = rejilla.Rows[0].Cells[0];
        var mensajes = ContestandoMensajes(() => Control<Button>(form, "btnEliminar").PerformClick());

        // ContestandoMensajes answers Yes to the confirmation; the refusal box follows, and the
        // client is still there afterwards.
        Assert.Equal(new[] { "Confirmar Eliminación", "No se puede eliminar" }, mensajes);
        Assert.NotNull(new ClienteRepository().ObtenerPorCodigo("CONTADO"));
    }
}
