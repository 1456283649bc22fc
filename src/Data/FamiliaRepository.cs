/*
 * Reads and writes rows of the SQLite Familias table and maps each row to a Familia. Every public
 * method opens and disposes its own connection from DatabaseConfig.ConnectionString, so calls
 * share no state and each statement commits on its own. EliminarTodas is the one method that
 * groups statements in a transaction, and it also changes Articulos. ImportarFamilias chains
 * ObtenerPorId, Actualizar, InsertarConId and Insertar for each incoming family, so one import
 * opens several connections per item.
 */
using Microsoft.Data.Sqlite;
using POS_Sistema.Models;

namespace POS_Sistema.Data
{
    public class FamiliaRepository
    {
        /// <summary>
        /// Returns every family, inactive ones included, sorted by Orden with Nombre breaking ties;
        /// an empty table gives an empty list.
        /// </summary>
        public List<Familia> ObtenerTodas()
        {
            var familias = new List<Familia>();
            
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            // SELECT * feeds MapearFamilia, which reads columns by position, so the table's column
            // order must match that mapping.
            using var command = new SqliteCommand("SELECT * FROM Familias ORDER BY Orden, Nombre", connection);
            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                familias.Add(MapearFamilia(reader));
            }

            return familias;
        }

        /// <summary>
        /// Same ordering as ObtenerTodas, but keeps only rows whose Activa column is exactly 1.
        /// </summary>
        public List<Familia> ObtenerActivas()
        {
            var familias = new List<Familia>();
            
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            using var command = new SqliteCommand("SELECT * FROM Familias WHERE Activa = 1 ORDER BY Orden, Nombre", connection);
            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                familias.Add(MapearFamilia(reader));
            }

            return familias;
        }

        public Familia? ObtenerPorId(int id)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            using var command = new SqliteCommand("SELECT * FROM Familias WHERE Id = @Id", connection);
            command.Parameters.AddWithValue("@Id", id);
            using var reader = command.ExecuteReader();

            // Only the first row is mapped; no matching row yields null rather than an exception.
            return reader.Read() ? MapearFamilia(reader) : null;
        }

        public Familia? ObtenerPorCodigo(string codigo)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            using var command = new SqliteCommand("SELECT * FROM Familias WHERE Codigo = @Codigo", connection);
            command.Parameters.AddWithValue("@Codigo", codigo);
            using var reader = command.ExecuteReader();

            // If several rows share the code, only the first one returned is mapped.
            return reader.Read() ? MapearFamilia(reader) : null;
        }

        public int Insertar(Familia familia)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            // last_insert_rowid() is tracked per connection, so the SELECT has to run on the same
            // connection as the INSERT to return this row's id.
            using var command = new SqliteCommand(@"
            INSERT INTO Familias (Codigo, Nombre, Descripcion, Orden, ColorHex, Activa)
            VALUES (@Codigo, @Nombre, @Descripcion, @Orden, @ColorHex, @Activa);
            SELECT last_insert_rowid();", connection);

            command.Parameters.AddWithValue("@Codigo", familia.Codigo);
            command.Parameters.AddWithValue("@Nombre", familia.Nombre);
            // A null Descripcion is stored as an empty string, not NULL.
            command.Parameters.AddWithValue("@Descripcion", familia.Descripcion ?? "");
            command.Parameters.AddWithValue("@Orden", familia.Orden);
            command.Parameters.AddWithValue("@ColorHex", familia.ColorHex);
            // The bool is stored as 1 or 0; MapearFamilia treats only 1 as active.
            command.Parameters.AddWithValue("@Activa", familia.Activa ? 1 : 0);

            return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// Overwrites every editable column from the object; an Id with no matching row changes
        /// nothing and raises no error.
        /// </summary>
        public void Actualizar(Familia familia)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            // FechaModificacion comes from SQLite's CURRENT_TIMESTAMP (UTC text) rather than the
            // application clock, and FechaCreacion is left untouched.
            using var command = new SqliteCommand(@"
            UPDATE Familias SET
                Codigo = @Codigo,
                Nombre = @Nombre,
                Descripcion = @Descripcion,
                Orden = @Orden,
                ColorHex = @ColorHex,
                Activa = @Activa,
                FechaModificacion = CURRENT_TIMESTAMP
            WHERE Id = @Id", connection);

            command.Parameters.AddWithValue("@Id", familia.Id);
            command.Parameters.AddWithValue("@Codigo", familia.Codigo);
            command.Parameters.AddWithValue("@Nombre", familia.Nombre);
            command.Parameters.AddWithValue("@Descripcion", familia.Descripcion ?? "");
            command.Parameters.AddWithValue("@Orden", familia.Orden);
            command.Parameters.AddWithValue("@ColorHex", familia.ColorHex);
            command.Parameters.AddWithValue("@Activa", familia.Activa ? 1 : 0);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Hard delete of one row; unlike EliminarTodas, it does not clear FamiliaId on articles.
        /// </summary>
        public void Eliminar(int id)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            using var command = new SqliteCommand("DELETE FROM Familias WHERE Id = @Id", connection);
            command.Parameters.AddWithValue("@Id", id);
            command.ExecuteNonQuery();
        }

        public bool TieneArticulos(int familiaId)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            using var command = new SqliteCommand(
                "SELECT COUNT(*) FROM Articulos WHERE FamiliaId = @FamiliaId", connection);
            command.Parameters.AddWithValue("@FamiliaId", familiaId);

            // Any count of one or more linked articles gives true; zero gives false.
            return Convert.ToInt32(command.ExecuteScalar()) > 0;
        }

        public int ObtenerSiguienteOrden()
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            // Yields one past the highest Orden: with Orden values 1, 3 and 5 the result is 6, and
            // on an empty table COALESCE turns the NULL max into 0, giving 1.
            using var command = new SqliteCommand("SELECT COALESCE(MAX(Orden), 0) + 1 FROM Familias", connection);
            return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// Elimina TODAS las familias de la base de datos.
        /// Los artículos quedarán sin familia asignada (FamiliaId = NULL).
        /// </summary>
        /// <returns>Número de familias eliminadas</returns>
        public int EliminarTodas()
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            // Both statements run in one transaction, so after a failure neither the cleared
            // FamiliaId values nor the deletions persist.
            using var transaction = connection.BeginTransaction();
            try
            {
                // Primero poner NULL en los artículos que tengan familia
                using var updateCommand = new SqliteCommand(
                    "UPDATE Articulos SET FamiliaId = NULL", 
                    connection, 
                    transaction);
                // This updates every article, even those already without a family. It runs before
                // the delete so that no article is left pointing at a removed family.
                updateCommand.ExecuteNonQuery();

                // Luego eliminar todas las familias
                using var deleteCommand = new SqliteCommand(
                    "DELETE FROM Familias",
                    connection,
                    transaction);
                // The rows affected by the DELETE are the count of removed families.
                int eliminadas = deleteCommand.ExecuteNonQuery();

                transaction.Commit();
                return eliminadas;
            }
            catch
            {
                // Rolls back and rethrows the original exception, so callers still see the
                // failure.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Importa familias manteniendo sus IDs originales.
        /// Si ya existe una familia con ese Id, se actualiza.
        /// </summary>
        /// <param name="familias">Lista de familias a importar</param>
        /// <returns>Tupla con (nuevas, actualizadas, errores)</returns>
        public (int nuevas, int actualizadas, int errores) ImportarFamilias(List<Familia> familias)
        {
            int nuevas = 0, actualizadas = 0, errores = 0;

            // Items are processed one by one with no shared transaction, so items imported before
            // a failure stay saved.
            foreach (var familia in familias)
            {
                try
                {
                    // Buscar por ID
                    var existente = familia.Id > 0 
                        ? ObtenerPorId(familia.Id) 
                        : null;

                    if (existente != null)
                    {
                        // Actualizar (preserva el ID original)
                        existente.Nombre = familia.Nombre;
                        if (!string.IsNullOrEmpty(familia.Codigo)) 
                            existente.Codigo = familia.Codigo;
                        Actualizar(existente);
                        actualizadas++;
                    }
                    else
                    {
                        // Insertar con ID específico
                        if (familia.Id > 0)
                        {
                            // Keeps the incoming Id. The else branch lets SQLite assign a new one
                            // instead.
                            InsertarConId(familia);
                        }
                        else
                        {
                            Insertar(familia);
                        }
                        nuevas++;
                    }
                }
                catch
                {
                    // The exception is discarded and only counted, so the caller learns how many
                    // items failed but not which ones or why.
                    errores++;
                }
            }

            return (nuevas, actualizadas, errores);
        }

        private void InsertarConId(Familia familia)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            using var command = new SqliteCommand(@"
            INSERT INTO Familias (Id, Codigo, Nombre, Descripcion, Orden, ColorHex, Activa)
            VALUES (@Id, @Codigo, @Nombre, @Descripcion, @Orden, @ColorHex, @Activa)", connection);

            command.Parameters.AddWithValue("@Id", familia.Id);
            // An empty code is built from the Id: Id 12 with no Codigo is stored as "FAM12".
            command.Parameters.AddWithValue("@Codigo", string.IsNullOrEmpty(familia.Codigo) ? $"FAM{familia.Id}" : familia.Codigo);
            command.Parameters.AddWithValue("@Nombre", familia.Nombre);
            command.Parameters.AddWithValue("@Descripcion", familia.Descripcion ?? "");
            // An Orden of zero or less falls back to the Id: Id 4 with Orden 0 is stored with
            // Orden 4.
            command.Parameters.AddWithValue("@Orden", familia.Orden > 0 ? familia.Orden : familia.Id);
            // An empty colour falls back to the same default string MapearFamilia uses for a NULL
            // ColorHex.
            command.Parameters.AddWithValue("@ColorHex", string.IsNullOrEmpty(familia.ColorHex) ? "#3498DB" : familia.ColorHex);
            command.Parameters.AddWithValue("@Activa", familia.Activa ? 1 : 0);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Columns are read by position: 0 Id, 1 Codigo, 2 Nombre, 3 Descripcion, 4 Orden, 5
        /// ColorHex, 6 Activa, 7 FechaCreacion, 8 FechaModificacion. Codigo and Nombre have no null
        /// check, so NULL there throws. Null dates become DateTime.Now, and DateTime.Parse throws
        /// on text it cannot read.
        /// </summary>
        private Familia MapearFamilia(SqliteDataReader reader)
        {
            return new Familia
            {
                Id = reader.GetInt32(0),
                Codigo = reader.GetString(1),
                Nombre = reader.GetString(2),
                Descripcion = reader.IsDBNull(3) ? "" : reader.GetString(3),
                Orden = reader.GetInt32(4),
                ColorHex = reader.IsDBNull(5) ? "#3498DB" : reader.GetString(5),
                Activa = reader.GetInt32(6) == 1,
                FechaCreacion = reader.IsDBNull(7) ? DateTime.Now : DateTime.Parse(reader.GetString(7)),
                FechaModificacion = reader.IsDBNull(8) ? DateTime.Now : DateTime.Parse(reader.GetString(8))
            };
        }

    }
}
