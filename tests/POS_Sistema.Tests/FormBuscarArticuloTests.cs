/*
 * Checks that FormBuscarArticulo lists all articles, filters the grid as text is typed, and
 * returns the article of the current row when accepting.
 */
using POS_Sistema.Forms;
using static POS_Sistema.Tests.DialogosPrueba;

namespace POS_Sistema.Tests;

public class FormBuscarArticuloTests : BaseDatosTemporal
{
    [Fact]
    public void Buscar_FiltraPorTextoYAceptarDevuelveElArticuloDeLaFila()
    {
        CrearArticulo("AGUA", 0.5, 10);
        var refresco = CrearArticulo("COLA", 1.2, 5);
        using var form = new FormBuscarArticulo();
        form.Show();
        var rejilla = Control<DataGridView>(form, "dgvResultados");
        Assert.Equal(2, rejilla.Rows.Count);

        // The lower-case "col" matches the code COLA, so the filter is expected to ignore case.
        Control<TextBox>(form, "txtBuscar").Text = "col";
        Assert.Equal(1, rejilla.Rows.Count);
        // The current cell decides which row btnAceptar returns.
        rejilla.CurrentCell = rejilla.Rows[0].Cells[0];
        Control<Button>(form, "btnAceptar").PerformClick();

        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal(refresco.Id, form.ArticuloSeleccionado!.Id);
    }
}
