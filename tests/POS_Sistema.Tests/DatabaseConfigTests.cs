/*
 * Checks that running database initialization a second time leaves the schema text unchanged and
 * does not add a second CONTADO client.
 */
using Microsoft.Data.Sqlite;
using POS_Sistema.Data;

namespace POS_Sistema.Tests;

public class DatabaseConfigTests : BaseDatosTemporal
{
    private string Esquema()
    {
        using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
        conn.Open();
        // Joins every object's SQL ordered by name, so two calls can be compared as plain strings.
        using var cmd = new SqliteCommand("SELECT group_concat(sql, ';') FROM (SELECT sql FROM sqlite_master ORDER BY name)", conn);
        return (string)cmd.ExecuteScalar()!;
    }

    [Fact]
    public void InicializarBaseDatos_DosVecesDejaUnSoloEsquema()
    {
        string antes = Esquema();
        DatabaseConfig.InicializarBaseDatos();

        Assert.Equal(antes, Esquema());
        Assert.Contains("CREATE TABLE Ventas", antes);
        using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
        conn.Open();
        using var cmd = new SqliteCommand("SELECT COUNT(*) FROM Clientes WHERE Codigo = 'CONTADO'", conn);
        // COUNT(*) comes back from SQLite as a long, hence 1L.
        Assert.Equal(1L, cmd.ExecuteScalar());
    }
}
