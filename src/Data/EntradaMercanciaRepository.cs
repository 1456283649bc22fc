/*
 * Reads and writes goods-receipt entries (a header row in EntradasMercancia plus its lines in
 * LineasEntradaMercancia) in a SQLite database, and moves article stock when an entry is confirmed
 * or cancelled. Every public method opens its own connection from DatabaseConfig.ConnectionString
 * and closes it on return. Writes that touch more than one row run in one transaction that is
 * rolled back and rethrown on any exception. An entry is meant to be numbered with
 * GenerarNumeroEntrada, saved with Insertar or Actualizar, then moved by ConfirmarEntrada (which
 * adds line quantities to Articulos.Existencias) or by AnularEntrada (which subtracts them again
 * only if the entry was confirmed).
 */
using Microsoft.Data.Sqlite;
using POS_Sistema.Models;
using System;
using System.Collections.Generic;

namespace POS_Sistema.Data
{
    /// <summary>
    /// Repositorio para operaciones con entradas de mercancía
    /// </summary>
    public class EntradaMercanciaRepository
    {
        /// <summary>
        /// Obtiene todas las entradas de mercancía
        /// </summary>
        public List<EntradaMercancia> ObtenerTodas()
        {
            var entradas = new List<EntradaMercancia>();

            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            // Newest first; Id breaks ties between entries with the same Fecha. Lines are not
            // loaded here, so Lineas keeps whatever EntradaMercancia gives it by default.
            using var command = new SqliteCommand(@"
                SELECT * FROM EntradasMercancia ORDER BY Fecha DESC, Id DESC", connection);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                entradas.Add(MapearEntrada(reader));
            }

            return entradas;
        }

        /// <summary>
        /// Obtiene entradas por rango de fechas
        /// </summary>
        public List<EntradaMercancia> ObtenerPorFechas(DateTime desde, DateTime hasta)
        {
            var entradas = new List<EntradaMercancia>();

            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            // date() drops any time part on both sides, so both bounds are inclusive whole days: a
            // hasta of any time on a given day still includes every entry dated that day.
            using var command = new SqliteCommand(@"
                SELECT * FROM EntradasMercancia 
                    WHERE date(Fecha) >= date(@Desde) AND date(Fecha) <= date(@Hasta)
                    ORDER BY Fecha DESC, Id DESC", connection);

            // Only the date part of each argument is sent, matching the yyyy-MM-dd text that Fecha
            // is written as.
            command.Parameters.AddWithValue("@Desde", desde.ToString("yyyy-MM-dd"));
            command.Parameters.AddWithValue("@Hasta", hasta.ToString("yyyy-MM-dd"));

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                entradas.Add(MapearEntrada(reader));
            }

            return entradas;
        }

        /// <summary>
        /// Obtiene una entrada por ID con sus líneas
        /// </summary>
        public EntradaMercancia ObtenerPorId(int id)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            // Unlike the list queries, this one also loads the entry's lines.
            using var command = new SqliteCommand("SELECT * FROM EntradasMercancia WHERE Id = @Id", connection);
            command.Parameters.AddWithValue("@Id", id);

            using var reader = command.ExecuteReader();
            // No matching row returns null, which ConfirmarEntrada and AnularEntrada turn into an
            // exception.
            if (reader.Read())
            {
                var entrada = MapearEntrada(reader);
                // The header reader is closed before the lines query runs on the same connection.
                reader.Close();
                
                entrada.Lineas = ObtenerLineas(connection, id);
                return entrada;
            }

            return null;
        }

        /// <summary>
        /// Reuses the caller's open connection rather than opening a new one; the result is empty
        /// when the entry has no lines.
        /// </summary>
        private List<LineaEntradaMercancia> ObtenerLineas(SqliteConnection connection, int entradaId)
        {
            var lineas = new List<LineaEntradaMercancia>();

            using var command = new SqliteCommand(
                "SELECT * FROM LineasEntradaMercancia WHERE EntradaId = @EntradaId", connection);
            command.Parameters.AddWithValue("@EntradaId", entradaId);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Quantities, prices and discounts are stored as REAL and come back as double,
                // then are converted to decimal for the model.
                lineas.Add(new LineaEntradaMercancia
                {
                    Id = reader.GetInt32(reader.GetOrdinal("Id")),
                    EntradaId = reader.GetInt32(reader.GetOrdinal("EntradaId")),
                    ArticuloId = reader.GetInt32(reader.GetOrdinal("ArticuloId")),
                    CodigoArticulo = reader.GetString(reader.GetOrdinal("CodigoArticulo")),
                    Descripcion = reader.GetString(reader.GetOrdinal("Descripcion")),
                    Cantidad = (decimal)reader.GetDouble(reader.GetOrdinal("Cantidad")),
                    PrecioUnitario = (decimal)reader.GetDouble(reader.GetOrdinal("PrecioUnitario")),
                    PorcentajeDescuento = (decimal)reader.GetDouble(reader.GetOrdinal("PorcentajeDescuento")),
                    TipoIva = reader.GetInt32(reader.GetOrdinal("TipoIva"))
                });
            }

            return lineas;
        }

        /// <summary>
        /// Genera el siguiente número de entrada
        /// </summary>
        public string GenerarNumeroEntrada()
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            // The counter restarts each day because the prefix holds the local date, giving
            // numbers of the form EM-yyyyMMdd-nnnn.
            var hoy = DateTime.Now.ToString("yyyyMMdd");
            var prefijo = $"EM-{hoy}-";

            // Only the highest number with today's prefix is needed; ordering is by text, which
            // matches numeric order while every counter has the same four-digit width.
            using var command = new SqliteCommand(@"
                SELECT NumeroEntrada FROM EntradasMercancia 
                    WHERE NumeroEntrada LIKE @Prefijo 
                    ORDER BY NumeroEntrada DESC LIMIT 1", connection);
            
            command.Parameters.AddWithValue("@Prefijo", prefijo + "%");
            
            // ExecuteScalar yields null when no entry has today's prefix, and the counter then
            // stays at 1.
            var ultimoNumero = command.ExecuteScalar() as string;
            int siguiente = 1;
            
            if (!string.IsNullOrEmpty(ultimoNumero))
            {
                // Example: the last number EM-yyyyMMdd-0007 splits into EM, the date and 0007;
                // 0007 parses to 7 and the next number ends in 0008. A third part that does not
                // parse leaves the counter at 1.
                var partes = ultimoNumero.Split('-');
                if (partes.Length >= 3 && int.TryParse(partes[2], out int contador))
                {
                    siguiente = contador + 1;
                }
            }

            // D4 pads the counter with zeros to four digits, so 1 becomes 0001.
            return $"{prefijo}{siguiente:D4}";
        }

        /// <summary>
        /// Inserta una nueva entrada de mercancía
        /// </summary>
        public int Insertar(EntradaMercancia entrada)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();
            
            using var transaction = connection.BeginTransaction();

            try
            {
                // The trailing SELECT runs in the same command, so ExecuteScalar returns the rowid
                // of the row just inserted.
                using var command = new SqliteCommand(@"
                    INSERT INTO EntradasMercancia (
                        NumeroEntrada, Fecha, ProveedorId, ProveedorNombre, NumeroAlbaran,
                        BaseImponible, TotalIva, Total, Estado, Observaciones,
                        FechaCreacion, FechaModificacion
                    ) VALUES (
                        @NumeroEntrada, @Fecha, @ProveedorId, @ProveedorNombre, @NumeroAlbaran,
                        @BaseImponible, @TotalIva, @Total, @Estado, @Observaciones,
                        @FechaCreacion, @FechaModificacion
                    );
                    SELECT last_insert_rowid();", connection, transaction);

                AgregarParametrosCabecera(command, entrada);
                // Set only on insert; Actualizar never sends this parameter, so the creation stamp
                // is kept on later updates.
                command.Parameters.AddWithValue("@FechaCreacion", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                // The new Id is written back onto the caller's object and is needed before the
                // lines can reference their header.
                entrada.Id = Convert.ToInt32(command.ExecuteScalar());

                // Insertar líneas
                foreach (var linea in entrada.Lineas)
                {
                    linea.EntradaId = entrada.Id;
                    InsertarLinea(connection, transaction, linea);
                }

                transaction.Commit();
                return entrada.Id;
            }
            catch
            {
                // Any failure in the header or in any line undoes the whole entry, so no header is
                // left without its lines.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Actualiza una entrada pendiente: su cabecera y sus líneas, que se sustituyen por las
        /// dadas, en una sola transacción.
        /// </summary>
        public void Actualizar(EntradaMercancia entrada)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            using var transaction = connection.BeginTransaction();

            try
            {
                // The UPDATE and the DELETE run as one command: the header is rewritten and every
                // existing line of the entry is removed, then the lines passed in are inserted
                // fresh. Line Ids therefore change on each update, and an empty Lineas leaves the
                // entry with no lines.
                using var command = new SqliteCommand(@"
                    UPDATE EntradasMercancia SET
                        NumeroEntrada = @NumeroEntrada, Fecha = @Fecha, ProveedorId = @ProveedorId,
                        ProveedorNombre = @ProveedorNombre, NumeroAlbaran = @NumeroAlbaran,
                        BaseImponible = @BaseImponible, TotalIva = @TotalIva, Total = @Total, Estado = @Estado,
                        Observaciones = @Observaciones, FechaModificacion = @FechaModificacion
                    WHERE Id = @Id;
                    DELETE FROM LineasEntradaMercancia WHERE EntradaId = @Id;", connection, transaction);

                // @Id serves both statements in the command.
                command.Parameters.AddWithValue("@Id", entrada.Id);
                AgregarParametrosCabecera(command, entrada);
                // An Id that matches no header updates and deletes nothing and raises no error;
                // the lines are still inserted with that EntradaId.
                command.ExecuteNonQuery();

                foreach (var linea in entrada.Lineas)
                {
                    linea.EntradaId = entrada.Id;
                    InsertarLinea(connection, transaction, linea);
                }

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Valores de la cabecera, los mismos al insertar y al actualizar.
        /// </summary>
        private static void AgregarParametrosCabecera(SqliteCommand command, EntradaMercancia entrada)
        {
            command.Parameters.AddWithValue("@NumeroEntrada", entrada.NumeroEntrada);
            // Fecha is stored as a date only; the creation and modification stamps keep the time
            // of day.
            command.Parameters.AddWithValue("@Fecha", entrada.Fecha.ToString("yyyy-MM-dd"));
            command.Parameters.AddWithValue("@ProveedorId", entrada.ProveedorId);
            command.Parameters.AddWithValue("@ProveedorNombre", entrada.ProveedorNombre);
            command.Parameters.AddWithValue("@NumeroAlbaran", entrada.NumeroAlbaran);
            command.Parameters.AddWithValue("@BaseImponible", (double)entrada.BaseImponible);
            command.Parameters.AddWithValue("@TotalIva", (double)entrada.TotalIva);
            command.Parameters.AddWithValue("@Total", (double)entrada.Total);
            command.Parameters.AddWithValue("@Estado", (int)entrada.Estado);
            command.Parameters.AddWithValue("@Observaciones", entrada.Observaciones);
            // Written on every insert and update with the local time.
            command.Parameters.AddWithValue("@FechaModificacion", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        /// <summary>
        /// Runs on the caller's connection and transaction so the line commits or rolls back
        /// together with its header.
        /// </summary>
        private void InsertarLinea(SqliteConnection connection, SqliteTransaction transaction, LineaEntradaMercancia linea)
        {
            using var command = new SqliteCommand(@"
                INSERT INTO LineasEntradaMercancia (
                    EntradaId, ArticuloId, CodigoArticulo, Descripcion,
                    Cantidad, PrecioUnitario, PorcentajeDescuento, TipoIva
                ) VALUES (
                    @EntradaId, @ArticuloId, @CodigoArticulo, @Descripcion,
                    @Cantidad, @PrecioUnitario, @PorcentajeDescuento, @TipoIva
                )", connection, transaction);

            command.Parameters.AddWithValue("@EntradaId", linea.EntradaId);
            command.Parameters.AddWithValue("@ArticuloId", linea.ArticuloId);
            command.Parameters.AddWithValue("@CodigoArticulo", linea.CodigoArticulo);
            command.Parameters.AddWithValue("@Descripcion", linea.Descripcion);
            command.Parameters.AddWithValue("@Cantidad", (double)linea.Cantidad);
            command.Parameters.AddWithValue("@PrecioUnitario", (double)linea.PrecioUnitario);
            command.Parameters.AddWithValue("@PorcentajeDescuento", (double)linea.PorcentajeDescuento);
            command.Parameters.AddWithValue("@TipoIva", linea.TipoIva);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Confirma una entrada de mercancía y actualiza el stock
        /// </summary>
        public void ConfirmarEntrada(int entradaId)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();
            
            using var transaction = connection.BeginTransaction();

            try
            {
                // Obtener líneas
                var entrada = ObtenerPorId(entradaId);
                // Only a Pendiente entry can be confirmed; a missing, already confirmed or
                // cancelled entry throws and the catch rolls back, so stock is never added twice
                // for the same entry.
                if (entrada == null || entrada.Estado != EstadoEntrada.Pendiente)
                {
                    throw new InvalidOperationException("La entrada no está pendiente de confirmar.");
                }

                // Actualizar stock de cada artículo
                foreach (var linea in entrada.Lineas)
                {
                    using var updateStock = new SqliteCommand(@"
                        UPDATE Articulos SET 
                        Existencias = Existencias + @Cantidad,
                        FechaModificacion = @Fecha
                    WHERE Id = @ArticuloId", connection, transaction);
                    
                    updateStock.Parameters.AddWithValue("@Cantidad", (double)linea.Cantidad);
                    updateStock.Parameters.AddWithValue("@ArticuloId", linea.ArticuloId);
                    updateStock.Parameters.AddWithValue("@Fecha", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    updateStock.ExecuteNonQuery();
                }

                // Actualizar estado
                using var updateEntrada = new SqliteCommand(@"
                    UPDATE EntradasMercancia SET 
                    Estado = @Estado, 
                    FechaModificacion = @Fecha 
                WHERE Id = @Id", connection, transaction);
                
                updateEntrada.Parameters.AddWithValue("@Estado", (int)EstadoEntrada.Confirmada);
                updateEntrada.Parameters.AddWithValue("@Fecha", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                updateEntrada.Parameters.AddWithValue("@Id", entradaId);
                updateEntrada.ExecuteNonQuery();

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Anula una entrada de mercancía
        /// </summary>
        public void AnularEntrada(int entradaId)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();
            
            using var transaction = connection.BeginTransaction();

            try
            {
                // Any existing entry can be cancelled, whatever its state.
                var entrada = ObtenerPorId(entradaId);
                if (entrada == null)
                {
                    throw new InvalidOperationException("La entrada no existe.");
                }

                // Si estaba confirmada, revertir el stock
                if (entrada.Estado == EstadoEntrada.Confirmada)
                {
                    foreach (var linea in entrada.Lineas)
                    {
                        using var updateStock = new SqliteCommand(@"
                            UPDATE Articulos SET 
                            Existencias = Existencias - @Cantidad,
                            FechaModificacion = @Fecha
                        WHERE Id = @ArticuloId", connection, transaction);
                        
                        updateStock.Parameters.AddWithValue("@Cantidad", (double)linea.Cantidad);
                        updateStock.Parameters.AddWithValue("@ArticuloId", linea.ArticuloId);
                        updateStock.Parameters.AddWithValue("@Fecha", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        updateStock.ExecuteNonQuery();
                    }
                }

                // Actualizar estado
                using var updateEntrada = new SqliteCommand(@"
                    UPDATE EntradasMercancia SET 
                    Estado = @Estado, 
                    FechaModificacion = @Fecha 
                WHERE Id = @Id", connection, transaction);
                
                updateEntrada.Parameters.AddWithValue("@Estado", (int)EstadoEntrada.Anulada);
                updateEntrada.Parameters.AddWithValue("@Fecha", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                updateEntrada.Parameters.AddWithValue("@Id", entradaId);
                updateEntrada.ExecuteNonQuery();

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Maps the current row by column name, so column order in SELECT * does not matter.
        /// ProveedorNombre, NumeroAlbaran and Observaciones become an empty string when NULL; the
        /// other columns are read without a NULL check. The date columns are stored as text and
        /// parsed back with DateTime.Parse.
        /// </summary>
        private static EntradaMercancia MapearEntrada(SqliteDataReader reader)
        {
            return new EntradaMercancia
            {
                Id = reader.GetInt32(reader.GetOrdinal("Id")),
                NumeroEntrada = reader.GetString(reader.GetOrdinal("NumeroEntrada")),
                Fecha = DateTime.Parse(reader.GetString(reader.GetOrdinal("Fecha"))),
                ProveedorId = reader.GetInt32(reader.GetOrdinal("ProveedorId")),
                ProveedorNombre = reader.IsDBNull(reader.GetOrdinal("ProveedorNombre")) ? "" : reader.GetString(reader.GetOrdinal("ProveedorNombre")),
                NumeroAlbaran = reader.IsDBNull(reader.GetOrdinal("NumeroAlbaran")) ? "" : reader.GetString(reader.GetOrdinal("NumeroAlbaran")),
                BaseImponible = (decimal)reader.GetDouble(reader.GetOrdinal("BaseImponible")),
                TotalIva = (decimal)reader.GetDouble(reader.GetOrdinal("TotalIva")),
                Total = (decimal)reader.GetDouble(reader.GetOrdinal("Total")),
                Estado = (EstadoEntrada)reader.GetInt32(reader.GetOrdinal("Estado")),
                Observaciones = reader.IsDBNull(reader.GetOrdinal("Observaciones")) ? "" : reader.GetString(reader.GetOrdinal("Observaciones")),
                FechaCreacion = DateTime.Parse(reader.GetString(reader.GetOrdinal("FechaCreacion"))),
                FechaModificacion = DateTime.Parse(reader.GetString(reader.GetOrdinal("FechaModificacion")))
            };
        }
    }
}
