/*
 * Saves and queries sales in a SQLite database, and each public method opens and disposes its own
 * connection from DatabaseConfig.ConnectionString. Guardar drives saving: it assigns a
 * per-terminal ticket number, with a separate series for rectifying tickets, and a yearly invoice
 * number for invoices. It then inserts the header, the lines and the stock changes, and marks the
 * original ticket as rectified, all in one transaction. Reads pass each Ventas row through
 * MapearVenta, and the single-sale lookups add the lines through ObtenerLineasVenta. The other
 * methods filter or total sales by ticket text, date range or the current day, mostly keeping
 * ordinary sales apart from rectifying tickets.
 */
using Microsoft.Data.Sqlite;
using POS_Sistema.Models;

namespace POS_Sistema.Data;

/// <summary>
/// Has no fields, so it carries no state between calls; every public method works on a connection
/// it opens itself.
/// </summary>
public class VentaRepository
{
    /// <summary>
    /// Builds the next ordinary ticket number from the most recently inserted non-rectifying ticket
    /// of the terminal, taking the highest Id rather than the highest number. For terminal 3 with
    /// last ticket 03-000127 the result is 03-000128, and with no earlier ticket it is 03-000001.
    /// </summary>
    public string GenerarNumeroTicket(int numeroTerminal)
    {
        using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
        connection.Open();
        using var command = new SqliteCommand(@"
            SELECT NumeroTicket FROM Ventas
            WHERE NumeroTerminal = @terminal AND EsRectificativo = 0
            ORDER BY Id DESC
            LIMIT 1", connection);
        command.Parameters.AddWithValue("@terminal", numeroTerminal);
        var lastTicket = command.ExecuteScalar() as string;
        int nextNumber = 1;
        if (!string.IsNullOrEmpty(lastTicket))
        {
            var parts = lastTicket.Split('-');
            // If the stored number does not split into exactly two parts, or its second part is
            // not an integer, the count restarts at 1.
            if (parts.Length == 2 && int.TryParse(parts[1], out int lastNumber))
            {
                nextNumber = lastNumber + 1;
            }
        }
        // D2 and D6 pad with zeros but never truncate. Terminal 123 stays 123, and counter 1000000
        // prints seven digits, which still parses on the next call.
        return $"{numeroTerminal:D2}-{nextNumber:D6}";
    }

    /// <summary>
    /// Follows the same scheme as GenerarNumeroTicket but reads only rectifying tickets and adds an
    /// R prefix, so the two series count independently for each terminal.
    /// </summary>
    public string GenerarNumeroTicketRectificativo(int numeroTerminal)
    {
        using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
        connection.Open();
        using var command = new SqliteCommand(@"
            SELECT NumeroTicket FROM Ventas
            WHERE NumeroTerminal = @terminal AND EsRectificativo = 1
            ORDER BY Id DESC
            LIMIT 1", connection);
        command.Parameters.AddWithValue("@terminal", numeroTerminal);
        var lastTicket = command.ExecuteScalar() as string;
        int nextNumber = 1;
        if (!string.IsNullOrEmpty(lastTicket))
        {
            // The R prefix stays in the first part, so R03-000009 splits into R03 and 000009 and
            // gives R03-000010.
            var parts = lastTicket.Split('-');
            if (parts.Length == 2 && int.TryParse(parts[1], out int lastNumber))
            {
                nextNumber = lastNumber + 1;
            }
        }
        return $"R{numeroTerminal:D2}-{nextNumber:D6}";
    }

    /// <summary>
    /// Genera el siguiente numero de factura secuencial, independiente de los tickets.
    /// Formato: {AÑO}-{NNNNNN} (ej. 2026-000001). La numeración empieza de nuevo cada año.
    /// </summary>
    public string GenerarNumeroFactura()
    {
        using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
        connection.Open();
        // The year comes from the local clock. The first invoice saved after the year changes
        // finds no match and starts again at 000001.
        int anioActual = DateTime.Now.Year;
        // The LIKE pattern keeps only numbers that begin with the year and a hyphen. Sorting them
        // as text gives the numeric maximum because the counter is padded to six digits, which
        // holds up to 999999.
        using var command = new SqliteCommand(@"
            SELECT NumeroFactura FROM Ventas
            WHERE EsFactura = 1 AND NumeroFactura LIKE @anio || '-%'
            ORDER BY NumeroFactura DESC
            LIMIT 1", connection);
        command.Parameters.AddWithValue("@anio", anioActual.ToString());
        var lastFactura = command.ExecuteScalar() as string;
        int nextNumber = 1;
        if (!string.IsNullOrEmpty(lastFactura))
        {
            // The split gives the year and the counter, so a last invoice ending in -000041 leads
            // to 42 next.
            var parts = lastFactura.Split('-');
            if (parts.Length == 2 && int.TryParse(parts[1], out int lastNumber))
            {
                nextNumber = lastNumber + 1;
            }
        }
        return $"{anioActual}-{nextNumber:D6}";
    }

    /// <summary>
    /// Guarda una venta o ticket rectificativo en la base de datos.
    /// </summary>
    public int Guardar(Venta venta, int numeroTerminal)
    {
        using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
        connection.Open();

        // The header insert, the line inserts, the stock updates and the rectified mark all share
        // this transaction. A failure in any of them rolls back the whole sale.
        using var transaction = connection.BeginTransaction();
        try
        {
            // Generar numero de ticket segun si es rectificativo o no
            if (venta.EsRectificativo)
            {
                // The number is written onto the caller's Venta before anything is inserted, and a
                // rollback does not clear it. GenerarNumeroTicket and
                // GenerarNumeroTicketRectificativo open their own connections instead of using
                // this transaction.
                venta.NumeroTicket = GenerarNumeroTicketRectificativo(numeroTerminal);
            }
            else
            {
                venta.NumeroTicket = GenerarNumeroTicket(numeroTerminal);
            }
            // Una factura toma el siguiente número de la serie de facturas.
            if (venta.EsFactura && string.IsNullOrEmpty(venta.NumeroFactura))
            {
                // Only an invoice without a number gets one here. A NumeroFactura already set on
                // the Venta is stored as it is.
                venta.NumeroFactura = GenerarNumeroFactura();
            }

            // Insertar el encabezado de la venta
            var queryVenta = @"
                INSERT INTO Ventas (
                    NumeroTicket, NumeroTerminal, Fecha,
                    ClienteId, ClienteNombre, ClienteNIF,
                    TotalBase, TotalIva, Total,
                    FormaPago, ImporteRecibido, Cambio,
                    EsRectificativo, TicketOriginalId, NumeroTicketOriginal,
                    Rectificado, RectificadoPor,
                    EsFactura, NumeroFactura
                ) VALUES (
                    @numeroTicket, @terminal, @fecha,
                    @clienteId, @clienteNombre, @clienteNIF,
                    @totalBase, @totalIva, @total,
                    @formaPago, @importeRecibido, @cambio,
                    @esRectificativo, @ticketOriginalId, @numeroTicketOriginal,
                    0, NULL,
                    @esFactura, @numeroFactura
                );
                SELECT last_insert_rowid();";

            // The command text holds two statements, and ExecuteScalar returns the value of the
            // trailing last_insert_rowid(), which is the Id of the header just inserted on this
            // connection.
            using var commandVenta = new SqliteCommand(queryVenta, connection, transaction);
            commandVenta.Parameters.AddWithValue("@numeroTicket", venta.NumeroTicket);
            commandVenta.Parameters.AddWithValue("@terminal", numeroTerminal);
            // This text layout is what date(Fecha) in the date queries and DateTime.Parse in
            // MapearVenta read back.
            commandVenta.Parameters.AddWithValue("@fecha", venta.Fecha.ToString("yyyy-MM-dd HH:mm:ss"));
            // A ClienteId of 0 or less is stored as NULL, and MapearVenta reads NULL back as 0.
            commandVenta.Parameters.AddWithValue("@clienteId", venta.ClienteId > 0 ? venta.ClienteId : DBNull.Value);
            // A missing name is stored as an empty string, while a missing NIF is stored as NULL;
            // MapearVenta maps each back the same way.
            commandVenta.Parameters.AddWithValue("@clienteNombre", venta.ClienteNombre ?? "");
            commandVenta.Parameters.AddWithValue("@clienteNIF", venta.ClienteNIF ?? (object)DBNull.Value);
            commandVenta.Parameters.AddWithValue("@totalBase", venta.TotalBase);
            commandVenta.Parameters.AddWithValue("@totalIva", venta.TotalIva);
            commandVenta.Parameters.AddWithValue("@total", venta.Total);
            commandVenta.Parameters.AddWithValue("@formaPago", venta.FormaPago);
            commandVenta.Parameters.AddWithValue("@importeRecibido", venta.ImporteRecibido);
            commandVenta.Parameters.AddWithValue("@cambio", venta.Cambio);
            commandVenta.Parameters.AddWithValue("@esRectificativo", venta.EsRectificativo ? 1 : 0);
            commandVenta.Parameters.AddWithValue("@ticketOriginalId", venta.TicketOriginalId ?? (object)DBNull.Value);
            commandVenta.Parameters.AddWithValue("@numeroTicketOriginal", venta.NumeroTicketOriginal ?? (object)DBNull.Value);
            commandVenta.Parameters.AddWithValue("@esFactura", venta.EsFactura ? 1 : 0);
            commandVenta.Parameters.AddWithValue("@numeroFactura", venta.NumeroFactura ?? (object)DBNull.Value);

            // Id is set on the caller's Venta at this point and stays set if a later step fails
            // and the transaction rolls back.
            int ventaId = Convert.ToInt32(commandVenta.ExecuteScalar());
            venta.Id = ventaId;

            // Insertar linea de ventas
            foreach (var linea in venta.Lineas)
            {
                var queryLinea = @"
                    INSERT INTO LineasVenta (
                        VentaId, ArticuloId, CodigoArticulo, DescripcionArticulo,
                        Cantidad, PrecioUnitario, TipoIva, PorcentajeIva,
                        Descuento, ImporteBase, ImporteIva, ImporteTotal
                    ) VALUES (
                        @ventaId, @articuloId, @codigo, @descripcion,
                        @cantidad, @precioUnitario, @tipoIva, @porcentajeIva,
                        @descuento, @importeBase, @importeIva, @importeTotal
                    )";

                using var commandLinea = new SqliteCommand(queryLinea, connection, transaction);
                commandLinea.Parameters.AddWithValue("@ventaId", ventaId);
                // A line with ArticuloId 0 or less is stored with a NULL article and skips the
                // stock update below.
                commandLinea.Parameters.AddWithValue("@articuloId", linea.ArticuloId > 0 ? linea.ArticuloId : DBNull.Value);
                commandLinea.Parameters.AddWithValue("@codigo", linea.CodigoArticulo);
                commandLinea.Parameters.AddWithValue("@descripcion", linea.DescripcionArticulo);
                commandLinea.Parameters.AddWithValue("@cantidad", linea.Cantidad);
                commandLinea.Parameters.AddWithValue("@precioUnitario", linea.PrecioUnitario);
                commandLinea.Parameters.AddWithValue("@tipoIva", linea.TipoIva);
                commandLinea.Parameters.AddWithValue("@porcentajeIva", linea.PorcentajeIva);
                commandLinea.Parameters.AddWithValue("@descuento", linea.Descuento);
                commandLinea.Parameters.AddWithValue("@importeBase", linea.ImporteBase);
                commandLinea.Parameters.AddWithValue("@importeIva", linea.ImporteIva);
                commandLinea.Parameters.AddWithValue("@importeTotal", linea.ImporteTotal);
                commandLinea.ExecuteNonQuery();

                // Actualizar stock del articulo
                if (linea.ArticuloId > 0)
                {
                    // Si es rectificativo, se devuelve el stock
                    // Si es venta normal, se descuenta el stock
                    var operadorStock = venta.EsRectificativo ? "+" : "-";
                    // Only the operator is interpolated into the SQL, and it is always one of two
                    // fixed strings; quantity and Id remain parameters. With Existencias 10 and
                    // Cantidad 2, a sale leaves 8 and a rectifying ticket leaves 12.
                    var queryStock = $"UPDATE Articulos SET Existencias = Existencias {operadorStock} @cantidad WHERE Id = @articuloId";

                    using var commandStock = new SqliteCommand(queryStock, connection, transaction);
                    commandStock.Parameters.AddWithValue("@cantidad", linea.Cantidad);
                    commandStock.Parameters.AddWithValue("@articuloId", linea.ArticuloId);
                    commandStock.ExecuteNonQuery();
                }
            }

            // Si es un ticket rectificativo, marcar el ticket original como rectificado
            if (venta.EsRectificativo && venta.TicketOriginalId.HasValue)
            {
                // The original gets the new R-ticket number, which is why numbering has to happen
                // before this step.
                MarcarComoRectificado(connection, transaction, venta.TicketOriginalId.Value, venta.NumeroTicket);
            }

            transaction.Commit();
            return ventaId;
        }
        catch
        {
            // The exception is swallowed here. The caller sees only -1 and never learns what the
            // error was.
            transaction.Rollback();
            return -1;
        }
    }

    /// <summary>
    /// Runs on the caller's connection and transaction, so the mark commits or rolls back together
    /// with the rectifying ticket. A ticketId with no matching row updates nothing and raises no
    /// error.
    /// </summary>
    private void MarcarComoRectificado(SqliteConnection connection, SqliteTransaction transaction, int ticketId, string rectificadoPor)
    {
        var query = "UPDATE Ventas SET Rectificado = 1, RectificadoPor = @rectificadoPor WHERE Id = @id";
        using var command = new SqliteCommand(query, connection, transaction);
        command.Parameters.AddWithValue("@id", ticketId);
        command.Parameters.AddWithValue("@rectificadoPor", rectificadoPor);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Obtiene una venta por su ID incluyendo sus líneas.
    /// </summary>
    public Venta? ObtenerPorId(int id)
    {
        using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
        connection.Open();

        var query = "SELECT * FROM Ventas WHERE Id = @id";
        using var command = new SqliteCommand(query, connection);
        command.Parameters.AddWithValue("@id", id);

        using var reader = command.ExecuteReader();
        // When no row matches, null is returned and no lines are loaded.
        if (!reader.Read()) return null;

        var venta = MapearVenta(reader);
        // The lines are loaded on the same connection, keyed by the id passed in.
        venta.Lineas = ObtenerLineasVenta(connection, id);
        return venta;
    }

    /// <summary>
    /// Obtiene una venta por su número de ticket incluyendo sus líneas.
    /// </summary>
    public Venta? ObtenerPorNumeroTicket(string numeroTicket)
    {
        using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
        connection.Open();

        // If several rows share this ticket text, only the first row the query returns is used.
        var query = "SELECT * FROM Ventas WHERE NumeroTicket = @numero";
        using var command = new SqliteCommand(query, connection);
        command.Parameters.AddWithValue("@numero", numeroTicket);

        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;

        var venta = MapearVenta(reader);
        venta.Lineas = ObtenerLineasVenta(connection, venta.Id);
        return venta;
    }

    /// <summary>
    /// Busca ventas por número de ticket (búsqueda parcial).
    /// </summary>
    public List<Venta> BuscarPorNumeroTicket(string busqueda, bool soloNoRectificados = false)
    {
        // Returns headers only; unlike the single-sale lookups, Lineas is not filled.
        using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
        connection.Open();

        var query = @"
            SELECT * FROM Ventas
            WHERE NumeroTicket LIKE @busqueda";

        if (soloNoRectificados)
        {
            // Drops both the tickets already marked Rectificado and the rectifying tickets
            // themselves, which leaves only ordinary sales with no rectification recorded.
            query += " AND Rectificado = 0 AND EsRectificativo = 0";
        }

        // Results are newest first and capped at 50 rows, so a short search text returns at most
        // the 50 latest matches.
        query += " ORDER BY Fecha DESC LIMIT 50";

        using var command = new SqliteCommand(query, connection);
        // Wrapping the text in % lets it match anywhere, so 0001 finds both 03-000012 and
        // R03-000015. Any % or _ typed in the search also acts as a LIKE wildcard.
        command.Parameters.AddWithValue("@busqueda", $"%{busqueda}%");

        var ventas = new List<Venta>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            ventas.Add(MapearVenta(reader));
        }
        return ventas;
    }

    /// <summary>
    /// Obtiene ventas por rango de fechas.
    /// </summary>
    public List<Venta> ObtenerVentasPorFechas(DateTime desde, DateTime hasta, bool incluirRectificados = true)
    {
        using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
        connection.Open();

        // date(Fecha) keeps only the yyyy-MM-dd part and BETWEEN includes both ends, so passing
        // the same day as desde and hasta returns that whole day. The time parts of desde and
        // hasta are ignored.
        var query = @"
            SELECT * FROM Ventas
            WHERE date(Fecha) BETWEEN @desde AND @hasta
            AND EsRectificativo = 0";

        // Rectifying tickets are always left out. Passing false also drops sales already marked
        // Rectificado.
        if (!incluirRectificados)
        {
            query += " AND Rectificado = 0";
        }

        query += " ORDER BY Fecha DESC";

        using var command = new SqliteCommand(query, connection);
        command.Parameters.AddWithValue("@desde", desde.ToString("yyyy-MM-dd"));
        command.Parameters.AddWithValue("@hasta", hasta.ToString("yyyy-MM-dd"));

        var ventas = new List<Venta>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            ventas.Add(MapearVenta(reader));
        }
        return ventas;
    }

    /// <summary>
    /// Obtiene tickets rectificativos por rango de fechas.
    /// </summary>
    public List<Venta> ObtenerRectificativosPorFechas(DateTime desde, DateTime hasta)
    {
        using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
        connection.Open();

        // Uses the same inclusive day range as ObtenerVentasPorFechas but returns only rectifying
        // tickets, with no Rectificado filter.
        var query = @"
            SELECT * FROM Ventas
            WHERE date(Fecha) BETWEEN @desde AND @hasta
            AND EsRectificativo = 1
            ORDER BY Fecha DESC";

        using var command = new SqliteCommand(query, connection);
        command.Parameters.AddWithValue("@desde", desde.ToString("yyyy-MM-dd"));
        command.Parameters.AddWithValue("@hasta", hasta.ToString("yyyy-MM-dd"));

        var ventas = new List<Venta>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            ventas.Add(MapearVenta(reader));
        }
        return ventas;
    }

    /// <summary>
    /// Obtiene el total de ventas del día actual.
    /// </summary>
    public decimal ObtenerTotalVentasHoy()
    {
        using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
        connection.Open();

        // date('now', 'localtime') is today's local date. COALESCE turns the NULL that SUM gives
        // for a day with no matching rows into 0.
        var query = @"
            SELECT COALESCE(SUM(Total), 0) FROM Ventas
            WHERE date(Fecha) = date('now', 'localtime') 
            AND EsRectificativo = 0 AND Rectificado = 0 AND Anulada = 0";

        using var command = new SqliteCommand(query, connection);
        return Convert.ToDecimal(command.ExecuteScalar());
    }

    /// <summary>
    /// Obtiene el número de ventas del día.
    /// </summary>
    public int ObtenerNumeroVentasHoy()
    {
        using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
        connection.Open();

        // There is no Rectificado filter here, unlike ObtenerTotalVentasHoy, so a sale that has
        // been rectified is still counted even though it is left out of the day's total.
        var query = @"
            SELECT COUNT(*) FROM Ventas
            WHERE date(Fecha) = date('now', 'localtime') 
            AND EsRectificativo = 0 AND Anulada = 0";

        using var command = new SqliteCommand(query, connection);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Obtiene totales para el informe de ventas en un rango de fechas.
    /// </summary>
    public (decimal TotalVentas, decimal TotalRectificativos, int NumVentas, int NumRectificativos) 
        ObtenerResumenPorFechas(DateTime desde, DateTime hasta)
    {
        using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
        connection.Open();

        // Total de ventas (no rectificativos)
        var queryVentas = @"
            SELECT COALESCE(SUM(Total), 0), COUNT(*) FROM Ventas
            WHERE date(Fecha) BETWEEN @desde AND @hasta
            AND EsRectificativo = 0 AND Rectificado = 0";

        using var commandVentas = new SqliteCommand(queryVentas, connection);
        commandVentas.Parameters.AddWithValue("@desde", desde.ToString("yyyy-MM-dd"));
        commandVentas.Parameters.AddWithValue("@hasta", hasta.ToString("yyyy-MM-dd"));

        decimal totalVentas = 0;
        int numVentas = 0;
        // The reader is disposed when this block ends, before the second command runs on the same
        // connection.
        using (var readerVentas = commandVentas.ExecuteReader())
        {
            if (readerVentas.Read())
            {
                // The sum is read as a double and converted to decimal; a range with no rows gives
                // 0 from COALESCE and a count of 0.
                totalVentas = Convert.ToDecimal(readerVentas.GetDouble(0));
                numVentas = readerVentas.GetInt32(1);
            }
        }

        // Total de rectificativos
        var queryRect = @"
            SELECT COALESCE(SUM(Total), 0), COUNT(*) FROM Ventas
            WHERE date(Fecha) BETWEEN @desde AND @hasta
            AND EsRectificativo = 1";

        // Every rectifying ticket in the range is counted and summed, with no further filter.
        using var commandRect = new SqliteCommand(queryRect, connection);
        commandRect.Parameters.AddWithValue("@desde", desde.ToString("yyyy-MM-dd"));
        commandRect.Parameters.AddWithValue("@hasta", hasta.ToString("yyyy-MM-dd"));

        decimal totalRectificativos = 0;
        int numRectificativos = 0;
        using (var readerRect = commandRect.ExecuteReader())
        {
            if (readerRect.Read())
            {
                totalRectificativos = Convert.ToDecimal(readerRect.GetDouble(0));
                numRectificativos = readerRect.GetInt32(1);
            }
        }

        return (totalVentas, totalRectificativos, numVentas, numRectificativos);
    }

    /// <summary>
    /// Finds each column by name with GetOrdinal, so the column order of SELECT * does not matter.
    /// NumeroTicket, Fecha, FormaPago and the amounts are read without NULL checks, while the
    /// client columns map NULL to 0, an empty string or null.
    /// </summary>
    private Venta MapearVenta(SqliteDataReader reader)
    {
        var venta = new Venta
        {
            Id = reader.GetInt32(reader.GetOrdinal("Id")),
            NumeroTicket = reader.GetString(reader.GetOrdinal("NumeroTicket")),
            Fecha = DateTime.Parse(reader.GetString(reader.GetOrdinal("Fecha"))),
            ClienteId = reader.IsDBNull(reader.GetOrdinal("ClienteId")) ? 0 : reader.GetInt32(reader.GetOrdinal("ClienteId")),
            ClienteNombre = reader.IsDBNull(reader.GetOrdinal("ClienteNombre")) ? "" : reader.GetString(reader.GetOrdinal("ClienteNombre")),
            ClienteNIF = reader.IsDBNull(reader.GetOrdinal("ClienteNIF")) ? null : reader.GetString(reader.GetOrdinal("ClienteNIF")),
            FormaPago = reader.GetString(reader.GetOrdinal("FormaPago")),
            ImporteRecibido = Convert.ToDecimal(reader.GetDouble(reader.GetOrdinal("ImporteRecibido"))),
            TotalBase = Convert.ToDecimal(reader.GetDouble(reader.GetOrdinal("TotalBase"))),
            TotalIva = Convert.ToDecimal(reader.GetDouble(reader.GetOrdinal("TotalIva"))),
            Total = Convert.ToDecimal(reader.GetDouble(reader.GetOrdinal("Total")))
        };

        // Campos añadidos en migración (pueden ser null)
        var esRectOrdinal = reader.GetOrdinal("EsRectificativo");
        // A NULL in any of these columns leaves the Venta's own default value in place.
        if (!reader.IsDBNull(esRectOrdinal))
        {
            venta.EsRectificativo = reader.GetInt32(esRectOrdinal) == 1;
        }

        var ticketOrigIdOrdinal = reader.GetOrdinal("TicketOriginalId");
        if (!reader.IsDBNull(ticketOrigIdOrdinal))
        {
            venta.TicketOriginalId = reader.GetInt32(ticketOrigIdOrdinal);
        }

        var ticketOrigOrdinal = reader.GetOrdinal("NumeroTicketOriginal");
        if (!reader.IsDBNull(ticketOrigOrdinal))
        {
            venta.NumeroTicketOriginal = reader.GetString(ticketOrigOrdinal);
        }

        var rectificadoOrdinal = reader.GetOrdinal("Rectificado");
        if (!reader.IsDBNull(rectificadoOrdinal))
        {
            venta.Rectificado = reader.GetInt32(rectificadoOrdinal) == 1;
        }

        var rectificadoPorOrdinal = reader.GetOrdinal("RectificadoPor");
        if (!reader.IsDBNull(rectificadoPorOrdinal))
        {
            venta.RectificadoPor = reader.GetString(rectificadoPorOrdinal);
        }

        // Campos de factura (pueden no existir en BD antigua)
        try
        {
            // GetOrdinal throws when a column is absent, and the empty catch then leaves EsFactura
            // and NumeroFactura at their defaults. The columns read above have no such guard and
            // must exist.
            var esFacturaOrdinal = reader.GetOrdinal("EsFactura");
            if (!reader.IsDBNull(esFacturaOrdinal))
            {
                venta.EsFactura = reader.GetInt32(esFacturaOrdinal) == 1;
            }

            var numeroFacturaOrdinal = reader.GetOrdinal("NumeroFactura");
            if (!reader.IsDBNull(numeroFacturaOrdinal))
            {
                venta.NumeroFactura = reader.GetString(numeroFacturaOrdinal);
            }
        }
        catch { /* Columna EsFactura/NumeroFactura no existe todavía */ }

        return venta;
    }

    /// <summary>
    /// Works on the caller's open connection and returns the lines in insertion order, by Id. A
    /// sale with no lines gives an empty list.
    /// </summary>
    private List<LineaVenta> ObtenerLineasVenta(SqliteConnection connection, int ventaId)
    {
        var query = "SELECT * FROM LineasVenta WHERE VentaId = @ventaId ORDER BY Id";
        using var command = new SqliteCommand(query, connection);
        command.Parameters.AddWithValue("@ventaId", ventaId);

        var lineas = new List<LineaVenta>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A NULL ArticuloId maps back to 0, which matches how Guardar stores lines without an
            // article.
            lineas.Add(new LineaVenta
            {
                Id = reader.GetInt32(reader.GetOrdinal("Id")),
                VentaId = reader.GetInt32(reader.GetOrdinal("VentaId")),
                ArticuloId = reader.IsDBNull(reader.GetOrdinal("ArticuloId")) ? 0 : reader.GetInt32(reader.GetOrdinal("ArticuloId")),
                CodigoArticulo = reader.GetString(reader.GetOrdinal("CodigoArticulo")),
                DescripcionArticulo = reader.GetString(reader.GetOrdinal("DescripcionArticulo")),
                Cantidad = Convert.ToDecimal(reader.GetDouble(reader.GetOrdinal("Cantidad"))),
                PrecioUnitario = Convert.ToDecimal(reader.GetDouble(reader.GetOrdinal("PrecioUnitario"))),
                TipoIva = reader.GetInt32(reader.GetOrdinal("TipoIva")),
                PorcentajeIva = Convert.ToDecimal(reader.GetDouble(reader.GetOrdinal("PorcentajeIva"))),
                Descuento = Convert.ToDecimal(reader.GetDouble(reader.GetOrdinal("Descuento")))
            });
        }
        return lineas;
    }
}
