/*
 * Checks that ImportarFamilias updates a family whose Id already exists and creates one with a new
 * Id, keeping the given Id.
 */
using POS_Sistema.Data;
using POS_Sistema.Models;

namespace POS_Sistema.Tests;

public class FamiliaRepositoryTests : BaseDatosTemporal
{
    [Fact]
    public void ImportarFamilias_ActualizaLaExistenteYCreaLaNuevaConSuId()
    {
        var repo = new FamiliaRepository();
        int lacteos = repo.Insertar(new Familia { Codigo = "LAC", Nombre = "Lácteos" });

        // Filas id;nombre como las lee la importación CSV de FormFamilias.
        var resultado = repo.ImportarFamilias(new List<Familia>
        {
            new Familia { Id = lacteos, Nombre = "LÁCTEOS Y HUEVOS", Activa = true },
            new Familia { Id = 7, Nombre = "PANADERÍA", Activa = true }
        });

        // One existing family, one new family, and zero in the tuple's third slot.
        Assert.Equal((1, 1, 0), resultado);
        var actualizada = repo.ObtenerPorId(lacteos)!;
        // The update replaces the name but keeps the code that was set when the family was
        // inserted.
        Assert.Equal(("LAC", "LÁCTEOS Y HUEVOS"), (actualizada.Codigo, actualizada.Nombre));
        var nueva = repo.ObtenerPorId(7)!;
        // The new family keeps Id 7, and its code and Orden both come from that id.
        Assert.Equal(("FAM7", "PANADERÍA", 7), (nueva.Codigo, nueva.Nombre, nueva.Orden));
        Assert.Equal(2, repo.ObtenerTodas().Count);
    }
}
