/*
 * Records stock adjustments in SQLite and reads the adjustment history back. RegistrarAjuste
 * inserts an AjustesInventario row and overwrites the article's Existencias inside one
 * transaction, so both changes are stored together or neither is. The three query methods read
 * AjustesInventario newest first and turn each row into an AjusteInventario through MapearAjuste.
 * Dates are written as text in a fixed "yyyy-MM-dd HH:mm:ss" layout, which keeps text ordering
 * chronological and lets SQLite's date() filter by day. Every method opens and disposes its own
 * connection, so no connection state is shared between calls.
 */
using Microsoft.Data.Sqlite;
using POS_Sistema.Models;

namespace POS_Sistema.Data
{
    public class AjusteInventarioRepository
    {
        /// <summary>
        /// Read once in the constructor from DatabaseConfig; each method opens a fresh connection
        /// with it.
        /// </summary>
        private readonly string _connectionString;
        private readonly ArticuloRepository _articuloRepository;

        public AjusteInventarioRepository()
        {
            _connectionString = DatabaseConfig.ConnectionString;
            _articuloRepository = new ArticuloRepository();
        }

        /// <summary>
        /// Registra un ajuste de inventario y actualiza el stock del artículo
        /// </summary>
        public bool RegistrarAjuste(AjusteInventario ajuste)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            // Both commands below are created with this transaction, which ties the insert and the
            // stock update into one unit of work.
            using var transaction = connection.BeginTransaction();

            try
            {
                // Insertar el ajuste
                var sqlAjuste = @"
                INSERT INTO AjustesInventario 
                (ArticuloId, ArticuloCodigo, ArticuloDescripcion, CantidadAnterior, 
                 CantidadNueva, TipoAjuste, Motivo, Usuario, FechaAjuste)
                VALUES 
                (@ArticuloId, @ArticuloCodigo, @ArticuloDescripcion, @CantidadAnterior,
                 @CantidadNueva, @TipoAjuste, @Motivo, @Usuario, @FechaAjuste)";

                using (var cmd = new SqliteCommand(sqlAjuste, connection, transaction))
                {
                    cmd.Parameters.AddWithValue("@ArticuloId", ajuste.ArticuloId);
                    cmd.Parameters.AddWithValue("@ArticuloCodigo", ajuste.ArticuloCodigo);
                    cmd.Parameters.AddWithValue("@ArticuloDescripcion", ajuste.ArticuloDescripcion);
                    cmd.Parameters.AddWithValue("@CantidadAnterior", ajuste.CantidadAnterior);
                    cmd.Parameters.AddWithValue("@CantidadNueva", ajuste.CantidadNueva);
                    // The enum is stored as its integer value and MapearAjuste casts it back, so
                    // renumbering TipoAjusteInventario members would change the meaning of rows
                    // already saved.
                    cmd.Parameters.AddWithValue("@TipoAjuste", (int)ajuste.TipoAjuste);
                    // A null Motivo is saved as an empty string; MapearAjuste also turns a NULL
                    // Motivo into "".
                    cmd.Parameters.AddWithValue("@Motivo", ajuste.Motivo ?? "");
                    cmd.Parameters.AddWithValue("@Usuario", ajuste.Usuario);
                    // Zero-padded, largest-unit-first text sorts the same as the timestamps it
                    // encodes, which ORDER BY FechaAjuste DESC depends on, and date() in
                    // ObtenerPorFechas can parse it.
                    cmd.Parameters.AddWithValue("@FechaAjuste", ajuste.FechaAjuste.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();
                }

                // Actualizar stock del artículo
                var sqlStock = @"
                UPDATE Articulos 
                SET Existencias = @NuevasCantidad, 
                    FechaModificacion = @FechaModificacion
                WHERE Id = @ArticuloId";

                using (var cmd = new SqliteCommand(sqlStock, connection, transaction))
                {
                    // Existencias is set to the absolute CantidadNueva, not shifted by a
                    // difference; CantidadAnterior is kept only in the history row. If no article
                    // has this Id, the update touches zero rows without an error and the
                    // adjustment is still committed.
                    cmd.Parameters.AddWithValue("@NuevasCantidad", ajuste.CantidadNueva);
                    // The modification stamp uses the current clock, not ajuste.FechaAjuste.
                    cmd.Parameters.AddWithValue("@FechaModificacion", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@ArticuloId", ajuste.ArticuloId);
                    cmd.ExecuteNonQuery();
                }

                // Reached only when both statements succeeded.
                transaction.Commit();
                return true;
            }
            catch
            {
                // Undoes the inserted history row as well, then rethrows the original exception,
                // so the method returns true or throws and never returns false.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Obtiene todos los ajustes de inventario
        /// </summary>
        public List<AjusteInventario> ObtenerTodos()
        {
            var ajustes = new List<AjusteInventario>();
            try
            {
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();
                
                // Verificar que la tabla existe
                using var checkCmd = new SqliteCommand(
                    "SELECT name FROM sqlite_master WHERE type='table' AND name='AjustesInventario'", 
                    connection);
                // ExecuteScalar yields null when sqlite_master has no matching row, so a database
                // without this table gives an empty list instead of a "no such table" error.
                var tableExists = checkCmd.ExecuteScalar();
                
                if (tableExists == null)
                {
                    // Tabla no existe aún, retornar lista vacía
                    return ajustes;
                }
                
                using var cmd = new SqliteCommand("SELECT * FROM AjustesInventario ORDER BY FechaAjuste DESC", connection);
                using var reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    ajustes.Add(MapearAjuste(reader));
                }
            }
            catch
            {
                // La tabla que aún no existe ya se trata arriba; cualquier otro error llega al llamador.
                throw;
            }

            return ajustes;
        }

        /// <summary>
        /// Obtiene ajustes en un rango de fechas
        /// </summary>
        public List<AjusteInventario> ObtenerPorFechas(DateTime desde, DateTime hasta)
        {
            var ajustes = new List<AjusteInventario>();
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            // date() cuts both sides down to the day, so the range covers whole days at both ends:
            // with desde and hasta on the same day, every adjustment of that day is returned
            // whatever its time. Unlike ObtenerTodos, a missing table surfaces here as an
            // exception.
            var sql = @"
            SELECT * FROM AjustesInventario 
            WHERE date(FechaAjuste) >= date(@Desde) AND date(FechaAjuste) <= date(@Hasta)
            ORDER BY FechaAjuste DESC";

            using var cmd = new SqliteCommand(sql, connection);
            // The "yyyy-MM-dd" format drops any time part of desde and hasta before the
            // comparison.
            cmd.Parameters.AddWithValue("@Desde", desde.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@Hasta", hasta.ToString("yyyy-MM-dd"));
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                ajustes.Add(MapearAjuste(reader));
            }

            return ajustes;
        }

        /// <summary>
        /// Obtiene ajustes por artículo
        /// </summary>
        public List<AjusteInventario> ObtenerPorArticulo(int articuloId)
        {
            var ajustes = new List<AjusteInventario>();
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            using var cmd = new SqliteCommand("SELECT * FROM AjustesInventario WHERE ArticuloId = @ArticuloId ORDER BY FechaAjuste DESC", connection);
            cmd.Parameters.AddWithValue("@ArticuloId", articuloId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                ajustes.Add(MapearAjuste(reader));
            }

            return ajustes;
        }

        /// <summary>
        /// Columns are looked up by name, so the column order returned by SELECT * does not matter.
        /// Only Motivo is checked for NULL, matching how RegistrarAjuste writes it; FechaAjuste is
        /// parsed back from the text layout written on insert.
        /// </summary>
        private static AjusteInventario MapearAjuste(SqliteDataReader reader)
        {
            return new AjusteInventario
            {
                Id = reader.GetInt32(reader.GetOrdinal("Id")),
                ArticuloId = reader.GetInt32(reader.GetOrdinal("ArticuloId")),
                ArticuloCodigo = reader.GetString(reader.GetOrdinal("ArticuloCodigo")),
                ArticuloDescripcion = reader.GetString(reader.GetOrdinal("ArticuloDescripcion")),
                CantidadAnterior = reader.GetDouble(reader.GetOrdinal("CantidadAnterior")),
                CantidadNueva = reader.GetDouble(reader.GetOrdinal("CantidadNueva")),
                TipoAjuste = (TipoAjusteInventario)reader.GetInt32(reader.GetOrdinal("TipoAjuste")),
                Motivo = reader.IsDBNull(reader.GetOrdinal("Motivo")) ? "" : reader.GetString(reader.GetOrdinal("Motivo")),
                Usuario = reader.GetString(reader.GetOrdinal("Usuario")),
                FechaAjuste = DateTime.Parse(reader.GetString(reader.GetOrdinal("FechaAjuste")))
            };
        }
    }
}
