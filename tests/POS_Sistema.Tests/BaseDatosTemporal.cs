/*
 * Gives every test class a fresh SQLite file in the temporary folder, initialised with the schema
 * and a company with CIF B12345674. It offers a helper that inserts articles, and removes the file
 * on Dispose. DatabaseConfig.RutaBaseDatos is static and global, which is why the assembly turns
 * off test parallelization.
 */
using POS_Sistema.Data;
using POS_Sistema.Models;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace POS_Sistema.Tests;

/// <summary>
/// Cada test trabaja sobre su propio fichero SQLite temporal, con la empresa configurada.
/// </summary>
public abstract class BaseDatosTemporal : IDisposable
{
    protected readonly string RutaBaseDatos;

    protected BaseDatosTemporal()
    {
        RutaBaseDatos = Path.Combine(Path.GetTempPath(), $"pos_test_{Guid.NewGuid():N}.db");
        // Every repository reads this static path, so it must be set before InicializarBaseDatos
        // and before any derived constructor runs.
        DatabaseConfig.RutaBaseDatos = RutaBaseDatos;
        DatabaseConfig.InicializarBaseDatos();
        new EmpresaRepository().Guardar(new Empresa { CIF = "B12345674", Nombre = "Comercio de Prueba SL" });
    }

    /// <summary>
    /// Inserts the article and stores the new Id on the returned object; tipoIva defaults to 3.
    /// </summary>
    protected static Articulo CrearArticulo(string codigo, double precio, double existencias, int tipoIva = 3)
    {
        var articulo = new Articulo { Codigo = codigo, Descripcion = "Artículo " + codigo, TipoIva = tipoIva, Precio = precio, Existencias = existencias };
        articulo.Id = new ArticuloRepository().Insertar(articulo);
        return articulo;
    }

    public virtual void Dispose()
    {
        // Pooled connections can keep the file open, so pools are cleared before the delete;
        // delete errors are ignored.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { File.Delete(RutaBaseDatos); } catch { }
    }
}
