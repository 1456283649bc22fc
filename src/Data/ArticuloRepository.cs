/*
 * Reads and writes articles in a SQLite database, opening a new connection in each method call so
 * no connection is shared between calls. Every query passes its rows to MapearArticulo, which
 * reads the first eight columns by position and the stock fields by name, with helpers that turn
 * NULLs and unusable dates into defaults. InsertarOActualizar and ImportarArticulos look up the
 * article code first to choose between an insert and an update. EliminarTodos clears the rows that
 * point at articles, then deletes the articles, all in one transaction.
 */
using Microsoft.Data.Sqlite;
using POS_Sistema.Models;

namespace POS_Sistema.Data
{
    public class ArticuloRepository
    {
        public List<Articulo> ObtenerTodos()
        {
            var articulos = new List<Articulo>();
            using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
            conn.Open();
            // The LEFT JOIN keeps articles that have no family or whose family id matches no row,
            // and COALESCE turns the missing name into an empty string. The alias must stay
            // FamiliaNombre and must stay last, because MapearArticulo looks for it by that name
            // in the last position.
            using var cmd = new SqliteCommand(
                @"SELECT a.*, COALESCE(f.Nombre, '') as FamiliaNombre
                    FROM Articulos a
                    LEFT JOIN Familias f ON a.FamiliaId = f.Id
                    ORDER BY a.Descripcion", conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                articulos.Add(MapearArticulo(reader));
            }
            return articulos;
        }

        public Articulo? ObtenerPorId(int id)
        {
            using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
            conn.Open();
            // Without the join, FamiliaNombre is never set from the row, and the same holds for
            // ObtenerPorCodigo and Buscar.
            using var cmd = new SqliteCommand("SELECT * FROM Articulos WHERE Id = @Id", conn);
            cmd.Parameters.AddWithValue("@Id", id);
            using var reader = cmd.ExecuteReader();
            return reader.Read() ? MapearArticulo(reader) : null;
        }

        public Articulo? ObtenerPorCodigo(string codigo)
        {
            using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
            conn.Open();
            using var cmd = new SqliteCommand("SELECT * FROM Articulos WHERE Codigo = @Codigo", conn);
            cmd.Parameters.AddWithValue("@Codigo", codigo);
            using var reader = cmd.ExecuteReader();
            // Only the first row read is mapped, so if codes repeat, the result is whichever
            // matching row SQLite returns first.
            return reader.Read() ? MapearArticulo(reader) : null;
        }

        public List<Articulo> Buscar(string texto)
        {
            var articulos = new List<Articulo>();
            using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
            conn.Open();
            using var cmd = new SqliteCommand(
                @"SELECT * FROM Articulos
                    WHERE Codigo LIKE @Texto OR Descripcion LIKE @Texto
                    ORDER BY Descripcion", conn);
            // The text is wrapped in % on both sides so it can match anywhere in the code or
            // description. For example, "cola" matches a description "Coca Cola 33cl", since
            // SQLite's LIKE ignores ASCII case by default. An empty string becomes "%%" and
            // returns every row whose code or description is not NULL.
            cmd.Parameters.AddWithValue("@Texto", $"%{texto}%");
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                articulos.Add(MapearArticulo(reader));
            }
            return articulos;
        }

        public List<Articulo> ObtenerPorFamilia(int familiaId)
        {
            var articulos = new List<Articulo>();
            using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
            conn.Open();
            using var cmd = new SqliteCommand(
                @"SELECT a.*, COALESCE(f.Nombre, '') as FamiliaNombre
                    FROM Articulos a
                    LEFT JOIN Familias f ON a.FamiliaId = f.Id
                    WHERE a.FamiliaId = @FamiliaId
                    ORDER BY a.Descripcion", conn);
            cmd.Parameters.AddWithValue("@FamiliaId", familiaId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                articulos.Add(MapearArticulo(reader));
            }
            return articulos;
        }

        public int Insertar(Articulo articulo)
        {
            using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
            conn.Open();
            // Both statements run on the same connection, so last_insert_rowid gives the id of the
            // row just inserted, and ExecuteScalar returns it as the method's result.
            using var cmd = new SqliteCommand(@"
            INSERT INTO Articulos (Codigo, Descripcion, FamiliaId, TipoIva, Precio, Existencias, StockMinimo)
            VALUES (@Codigo, @Descripcion, @FamiliaId, @TipoIva, @Precio, @Existencias, @StockMinimo);
            SELECT last_insert_rowid();", conn);
            cmd.Parameters.AddWithValue("@Codigo", articulo.Codigo);
            cmd.Parameters.AddWithValue("@Descripcion", articulo.Descripcion);
            // A null FamiliaId is bound as DBNull.Value, which stores SQL NULL in the column; the
            // join queries then show an empty family name for it.
            cmd.Parameters.AddWithValue("@FamiliaId", (object?)articulo.FamiliaId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@TipoIva", articulo.TipoIva);
            cmd.Parameters.AddWithValue("@Precio", articulo.Precio);
            cmd.Parameters.AddWithValue("@Existencias", articulo.Existencias);
            cmd.Parameters.AddWithValue("@StockMinimo", articulo.StockMinimo);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        public void Actualizar(Articulo articulo)
        {
            using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
            conn.Open();
            // Every column is overwritten, including Existencias and StockMinimo, so the object
            // must carry the current stock values. If no row has this Id, nothing is updated and
            // no error is raised.
            using var cmd = new SqliteCommand(@"
            UPDATE Articulos SET
                Codigo = @Codigo,
                Descripcion = @Descripcion,
                FamiliaId = @FamiliaId,
                TipoIva = @TipoIva,
                Precio = @Precio,
                Existencias = @Existencias,
                StockMinimo = @StockMinimo,
                FechaModificacion = CURRENT_TIMESTAMP
            WHERE Id = @Id", conn);
            cmd.Parameters.AddWithValue("@Id", articulo.Id);
            cmd.Parameters.AddWithValue("@Codigo", articulo.Codigo);
            cmd.Parameters.AddWithValue("@Descripcion", articulo.Descripcion);
            cmd.Parameters.AddWithValue("@FamiliaId", (object?)articulo.FamiliaId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@TipoIva", articulo.TipoIva);
            cmd.Parameters.AddWithValue("@Precio", articulo.Precio);
            cmd.Parameters.AddWithValue("@Existencias", articulo.Existencias);
            cmd.Parameters.AddWithValue("@StockMinimo", articulo.StockMinimo);
            cmd.ExecuteNonQuery();
        }

        public void Eliminar(int id)
        {
            using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
            conn.Open();
            using var cmd = new SqliteCommand("DELETE FROM Articulos WHERE Id = @Id", conn);
            cmd.Parameters.AddWithValue("@Id", id);
            cmd.ExecuteNonQuery();
        }

        public int EliminarTodos()
        {
            using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
            conn.Open();
            // All four statements share this transaction. If any of them throws, the rollback
            // undoes the earlier ones and the exception is rethrown to the caller.
            using var transaction = conn.BeginTransaction();
            try
            {
                // Sales lines are kept with their article link set to NULL, while goods-entry
                // lines and inventory adjustments are deleted. Both steps come before the article
                // delete, so no remaining row points at a removed article.
                using (var cmdSetNull = new SqliteCommand("UPDATE LineasVenta SET ArticuloId = NULL", conn, transaction))
                {
                    cmdSetNull.ExecuteNonQuery();
                }
                using (var cmdDelLinEntrada = new SqliteCommand("DELETE FROM LineasEntradaMercancia", conn, transaction))
                {
                    cmdDelLinEntrada.ExecuteNonQuery();
                }
                using (var cmdDelAjustes = new SqliteCommand("DELETE FROM AjustesInventario", conn, transaction))
                {
                    cmdDelAjustes.ExecuteNonQuery();
                }
                using var cmd = new SqliteCommand("DELETE FROM Articulos", conn, transaction);
                // The count covers only the rows removed from Articulos, not the rows cleared or
                // deleted in the other tables.
                int count = cmd.ExecuteNonQuery();
                transaction.Commit();
                return count;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// This changes the caller's object: when the code already exists, its Id is replaced by
        /// the stored one so that Actualizar hits that row. The lookup and the write use separate
        /// connections and no shared transaction.
        /// </summary>
        public void InsertarOActualizar(Articulo articulo)
        {
            var existente = ObtenerPorCodigo(articulo.Codigo);
            if (existente != null)
            {
                articulo.Id = existente.Id;
                Actualizar(articulo);
            }
            else
            {
                Insertar(articulo);
            }
        }

        /// <summary>
        /// Each article is written on its own connections, with no transaction across the list. A
        /// failing row is only counted, and the rows before and after it stay saved. For example,
        /// three rows where one code exists, one is new and one throws give (1, 1, 1). The objects
        /// in the list are modified in place.
        /// </summary>
        public (int nuevos, int actualizados, int errores) ImportarArticulos(List<Articulo> articulos)
        {
            int nuevos = 0, actualizados = 0, errores = 0;
            // Cargar conjunto de IDs de familia válidos para evitar violaciones de clave foránea
            var familiasValidas = ObtenerFamiliasExistentes();
            foreach (var articulo in articulos)
            {
                try
                {
                    // Si la familia no existe en la BD, importar sin asignar familia
                    if (articulo.FamiliaId.HasValue && !familiasValidas.Contains(articulo.FamiliaId.Value))
                        articulo.FamiliaId = null;
                    // The family was already nulled above if it was unknown, so the ??= below lets
                    // an existing article keep its stored family. For example, an incoming family
                    // 99 that is not in the set, on an article stored with family 4, ends up saved
                    // as 4.
                    var existente = ObtenerPorCodigo(articulo.Codigo);
                    if (existente != null)
                    {
                        articulo.Id = existente.Id;
                        // La fila importada no trae existencias ni mínimo: se conservan los guardados,
                        // y también la familia cuando la fila no da ninguna.
                        articulo.Existencias = existente.Existencias;
                        articulo.StockMinimo = existente.StockMinimo;
                        articulo.FamiliaId ??= existente.FamiliaId;
                        Actualizar(articulo);
                        actualizados++;
                    }
                    else
                    {
                        Insertar(articulo);
                        nuevos++;
                    }
                }
                catch
                {
                    // Every exception lands here; only the count is kept, not the message or the
                    // row.
                    errores++;
                }
            }
            return (nuevos, actualizados, errores);
        }

        private HashSet<int> ObtenerFamiliasExistentes()
        {
            var ids = new HashSet<int>();
            using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
            conn.Open();
            using var cmd = new SqliteCommand("SELECT Id FROM Familias", conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                ids.Add(reader.GetInt32(0));
            return ids;
        }

        /// <summary>
        /// Columns 0 to 7 are read by position as Id, Codigo, Descripcion, FamiliaId, TipoIva,
        /// Precio, FechaCreacion and FechaModificacion, so every query passed here must start with
        /// those columns in that order. NULLs become empty strings, no family, TipoIva 3 and price
        /// 0.
        /// </summary>
        private Articulo MapearArticulo(SqliteDataReader reader)
        {
            var articulo = new Articulo
            {
                Id = reader.GetInt32(0),
                Codigo = reader.IsDBNull(1) ? "" : reader.GetString(1),
                Descripcion = reader.IsDBNull(2) ? "" : reader.GetString(2),
                FamiliaId = reader.IsDBNull(3) ? (int?)null : reader.GetInt32(3),
                TipoIva = reader.IsDBNull(4) ? 3 : reader.GetInt32(4),
                Precio = reader.IsDBNull(5) ? 0 : reader.GetDouble(5),
                FechaCreacion = ParsearFechaSegura(reader, 6),
                FechaModificacion = ParsearFechaSegura(reader, 7)
            };
            
            // Agregar nombre de familia si está disponible (para joins)
            // FamiliaNombre va detrás de a.*, que ya incluye Existencias y StockMinimo (añadidas
            // al final de la tabla), así que se busca como última columna y por su nombre.
            int ultima = reader.FieldCount - 1;
            // Checking the name stops queries without the join from reading their last Articulos
            // column as a family name.
            if (reader.GetName(ultima) == "FamiliaNombre" && !reader.IsDBNull(ultima))
            {
                articulo.FamiliaNombre = reader.GetString(ultima);
            }
            
            // Mapear Existencias y StockMinimo
            articulo.Existencias = LeerDoubleSeguro(reader, "Existencias");
            articulo.StockMinimo = LeerDoubleSeguro(reader, "StockMinimo");
            
            return articulo;
        }

        /// <summary>
        /// Returns 0 for a NULL value, for a column the result set lacks (GetOrdinal throws, and
        /// the catch absorbs it) and for a value that cannot be read as a double.
        /// </summary>
        private double LeerDoubleSeguro(SqliteDataReader reader, string nombreColumna)
        {
            try
            {
                int ordinal = reader.GetOrdinal(nombreColumna);
                return reader.IsDBNull(ordinal) ? 0 : reader.GetDouble(ordinal);
            }
            catch
            {
                return 0;
            }
        }
        
        /// <summary>
        /// Any unusable date becomes DateTime.Now. That covers NULL, blank, "0", "0.0", text that
        /// TryParse rejects under the current culture, and a value GetString cannot read. Such rows
        /// show the time they were read, which changes on every load.
        /// </summary>
        private DateTime ParsearFechaSegura(SqliteDataReader reader, int ordinal)
        {
            if (reader.IsDBNull(ordinal))
                return DateTime.Now;

            try
            {
                string valor = reader.GetString(ordinal);
                
                // Manejar valores inválidos o placeholder
                if (string.IsNullOrWhiteSpace(valor) || valor == "0.0" || valor == "0")
                    return DateTime.Now;
                
                if (DateTime.TryParse(valor, out DateTime dt))
                    return dt;
                
                return DateTime.Now;
            }
            catch
            {
                return DateTime.Now;
            }
        }
    }
}
