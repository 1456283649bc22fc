using System.Reflection;
using POS_Sistema.Data;
using POS_Sistema.Models;

namespace POS_Sistema.Tests;

public class FormVentasTests : BaseDatosTemporal
{
    /// <summary>
    /// Depth-first: yields each child, then all of its descendants.
    /// </summary>
    private static IEnumerable<Control> Todos(Control c) => c.Controls.Cast<Control>().SelectMany(h => new[] { h }.Concat(Todos(h)));

    [Fact]
    public void EliminarLaUltimaLinea_QuitaLaLineaYRecalculaElTotal()
    {
        int familia = new FamiliaRepository().Insertar(new Familia { Codigo = "BEB", Nombre = "Bebidas" });
        var repo = new ArticuloRepository();
        foreach (var codigo in new[] { "A1", "A2", "A3" })
            repo.Insertar(new Articulo { Codigo = codigo, Descripcion = codigo, FamiliaId = familia, TipoIva = 3, Precio = 1, Existencias = 10 });
        using var form = new FormVentas();
        form.Show();

        // Three articles at price 1 each give three grid rows.
        foreach (var boton in Todos(form).OfType<Button>().Where(b => b.Tag is Articulo)) boton.PerformClick();
        var grid = Todos(form).OfType<DataGridView>().Single();
        grid.CurrentCell = grid.Rows[2].Cells[0];
        // The delete button is found as the only button with no text and this red back color.
        Todos(form).OfType<Button>().Single(b => b.Text == "" && b.BackColor == Color.FromArgb(231, 76, 60)).PerformClick();

        Assert.Equal(2, grid.Rows.Count);
        // Two lines remain at 1.21 each, which gives 2.42.
        Assert.Contains(Todos(form).OfType<Label>(), l => l.Text == $"{2.42m:N2} €");
    }

    [Fact]
    public void EditarElPrecio_SuprimirNoQuitaLaLineaYUnPrecioNegativoQuedaEnCero()
    {
        int familia = new FamiliaRepository().Insertar(new Familia { Codigo = "BEB", Nombre = "Bebidas" });
        new ArticuloRepository().Insertar(new Articulo { Codigo = "A1", Descripcion = "A1", FamiliaId = familia, TipoIva = 3, Precio = 1, Existencias = 10 });
        using var form = new FormVentas();
        form.Show();
        Todos(form).OfType<Button>().Single(b => b.Tag is Articulo).PerformClick();
        var grid = Todos(form).OfType<DataGridView>().Single();
        grid.CurrentCell = grid.Rows[0].Cells["Precio"];
        grid.BeginEdit(true);

        // Calls the form's protected OnKeyDown through reflection to send Delete while the price
        // cell is being edited.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object[] { new KeyEventArgs(Keys.Delete) });
        Assert.Equal(1, grid.Rows.Count);

        grid.EditingControl.Text = "-5";
        grid.EndEdit();
        // The price of -5 ends as zero, so the total shows 0.00.
        Assert.Contains(Todos(form).OfType<Label>(), l => l.Text == $"{0m:N2} €");
    }
}
