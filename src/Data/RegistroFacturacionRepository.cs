/*
 * Stores and reads invoicing records and a single VeriFactu settings row in SQLite, and maps each
 * table row to and from the RegistroFacturacion and ConfiguracionVeriFactu models. Every public
 * method opens its own connection from DatabaseConfig.ConnectionString and disposes it on return,
 * so calls share no connection or transaction. Dates are written as text in fixed "yyyy-MM-dd" or
 * "yyyy-MM-dd HH:mm:ss" form, booleans as 1 or 0 and the invoice type by enum name, and
 * MapearRegistro reverses each of these when reading. Insertar creates a row and hands back its
 * Id, which the update methods later use to find the same row, while ObtenerUltimoRegistro returns
 * the row with the highest Id for chaining.
 */
using Microsoft.Data.Sqlite;
using POS_Sistema.Models;

namespace POS_Sistema.Data
{
    /// <summary>
    /// The class has no fields, so all state lives in the database, and any number of instances see
    /// the same rows.
    /// </summary>
    public class RegistroFacturacionRepository
    {
        /// <summary>
        /// Inserta un nuevo registro de facturación y devuelve su Id
        /// </summary>
        public int Insertar(RegistroFacturacion registro)
        {
            // The connection is declared with using var, so it is closed when the method returns,
            // including when ExecuteScalar throws.
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            // The command text holds two statements: the INSERT returns no rows, and the trailing
            // SELECT returns the rowid it just created. last_insert_rowid is per connection, and
            // this connection belongs only to this call, so the value refers to this insert. The
            // remission date, response code, CSV, error text and XML columns are not listed, so
            // they take whatever the table gives them until ActualizarEstadoRemision or Actualizar
            // writes them.
            using var command = new SqliteCommand(@"
            INSERT INTO RegistrosFacturacion (
                VentaId, NifEmisor, NombreEmisor, SerieFactura, NumeroFactura,
                FechaExpedicion, TipoFactura, TipoRectificativa, NifFacturaRectificada,
                NumSerieFacturaRectificada, FechaFacturaRectificada, CodigoImpuesto, ClaveRegimenIva,
                TipoImpositivo, BaseImponible, CuotaRepercutida, CuotaTotal, ImporteTotal,
                NifDestinatario, NombreDestinatario, FechaHoraGeneracion, HusoHorario,
                Huella, HuellaAnterior, EsPrimerRegistro, NifEmisorAnterior,
                NumeroFacturaAnterior, FechaExpedicionAnterior, NifProductor,
                NombreSistema, IdSistema, VersionSistema, NumeroInstalacion,
                ModoVeriFactu, RemitidoAEAT, UrlQR, ImagenQRBase64, FechaCreacion,
                DesgloseIvaJson
            ) VALUES (
                @VentaId, @NifEmisor, @NombreEmisor, @SerieFactura, @NumeroFactura,
                @FechaExpedicion, @TipoFactura, @TipoRectificativa, @NifFacturaRectificada,
                @NumSerieFacturaRectificada, @FechaFacturaRectificada, @CodigoImpuesto, @ClaveRegimenIva,
                @TipoImpositivo, @BaseImponible, @CuotaRepercutida, @CuotaTotal, @ImporteTotal,
                @NifDestinatario, @NombreDestinatario, @FechaHoraGeneracion, @HusoHorario,
                @Huella, @HuellaAnterior, @EsPrimerRegistro, @NifEmisorAnterior,
                @NumeroFacturaAnterior, @FechaExpedicionAnterior, @NifProductor,
                @NombreSistema, @IdSistema, @VersionSistema, @NumeroInstalacion,
                @ModoVeriFactu, @RemitidoAEAT, @UrlQR, @ImagenQRBase64, @FechaCreacion,
                @DesgloseIvaJson
            );
            SELECT last_insert_rowid();", connection);

            command.Parameters.AddWithValue("@VentaId", registro.VentaId);
            command.Parameters.AddWithValue("@NifEmisor", registro.NifEmisor);
            command.Parameters.AddWithValue("@NombreEmisor", registro.NombreEmisor);
            command.Parameters.AddWithValue("@SerieFactura", registro.SerieFactura);
            command.Parameters.AddWithValue("@NumeroFactura", registro.NumeroFactura);
            // Only the day is kept and the time part is dropped, which lets ObtenerPorFechas
            // compare these values as plain text.
            command.Parameters.AddWithValue("@FechaExpedicion", registro.FechaExpedicion.ToString("yyyy-MM-dd"));
            // The enum is stored by member name, and MapearRegistro turns it back with Enum.Parse,
            // so renaming a member makes rows already stored with the old name unreadable.
            command.Parameters.AddWithValue("@TipoFactura", registro.TipoFactura.ToString());
            // A null optional value is stored as SQL NULL. The cast to object is needed so that
            // both sides of ?? have a common type.
            command.Parameters.AddWithValue("@TipoRectificativa", registro.TipoRectificativa ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@NifFacturaRectificada", registro.NifFacturaRectificada ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@NumSerieFacturaRectificada", registro.NumSerieFacturaRectificada ?? (object)DBNull.Value);
            // The null-conditional call keeps a missing date as NULL instead of formatting a
            // default DateTime.
            command.Parameters.AddWithValue("@FechaFacturaRectificada", registro.FechaFacturaRectificada?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@CodigoImpuesto", registro.CodigoImpuesto);
            command.Parameters.AddWithValue("@ClaveRegimenIva", registro.ClaveRegimenIva);
            // Amounts are bound as decimal, but MapearRegistro reads them back with GetDouble and
            // a cast to decimal, so each value passes through double precision. For example,
            // 21.00m comes back as 21m, and the trailing scale is lost.
            command.Parameters.AddWithValue("@TipoImpositivo", registro.TipoImpositivo);
            command.Parameters.AddWithValue("@BaseImponible", registro.BaseImponible);
            command.Parameters.AddWithValue("@CuotaRepercutida", registro.CuotaRepercutida);
            command.Parameters.AddWithValue("@CuotaTotal", registro.CuotaTotal);
            command.Parameters.AddWithValue("@ImporteTotal", registro.ImporteTotal);
            command.Parameters.AddWithValue("@NifDestinatario", registro.NifDestinatario ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@NombreDestinatario", registro.NombreDestinatario ?? (object)DBNull.Value);
            // Second precision only: fractions of a second are not stored, so a value parsed back
            // can differ from the in-memory one by less than a second.
            command.Parameters.AddWithValue("@FechaHoraGeneracion", registro.FechaHoraGeneracion.ToString("yyyy-MM-dd HH:mm:ss"));
            command.Parameters.AddWithValue("@HusoHorario", registro.HusoHorario);
            command.Parameters.AddWithValue("@Huella", registro.Huella);
            command.Parameters.AddWithValue("@HuellaAnterior", registro.HuellaAnterior);
            // Booleans are stored as 1 or 0. MapearRegistro reads them by comparing with 1, so any
            // other stored integer reads as false.
            command.Parameters.AddWithValue("@EsPrimerRegistro", registro.EsPrimerRegistro ? 1 : 0);
            command.Parameters.AddWithValue("@NifEmisorAnterior", registro.NifEmisorAnterior ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@NumeroFacturaAnterior", registro.NumeroFacturaAnterior ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@FechaExpedicionAnterior", registro.FechaExpedicionAnterior?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@NifProductor", registro.NifProductor);
            command.Parameters.AddWithValue("@NombreSistema", registro.NombreSistema);
            command.Parameters.AddWithValue("@IdSistema", registro.IdSistema);
            command.Parameters.AddWithValue("@VersionSistema", registro.VersionSistema);
            command.Parameters.AddWithValue("@NumeroInstalacion", registro.NumeroInstalacion);
            command.Parameters.AddWithValue("@ModoVeriFactu", registro.ModoVeriFactu ? 1 : 0);
            command.Parameters.AddWithValue("@RemitidoAEAT", registro.RemitidoAEAT ? 1 : 0);
            command.Parameters.AddWithValue("@UrlQR", registro.UrlQR);
            command.Parameters.AddWithValue("@ImagenQRBase64", registro.ImagenQRBase64 ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@FechaCreacion", registro.FechaCreacion.ToString("yyyy-MM-dd HH:mm:ss"));
            command.Parameters.AddWithValue("@DesgloseIvaJson", registro.DesgloseIvaJson ?? (object)DBNull.Value);

            // ExecuteScalar returns the rowid as a boxed 64-bit integer, and Convert.ToInt32
            // narrows it, throwing if the value exceeds Int32.MaxValue. The Id is written into the
            // passed object as well as returned, so that same instance can be handed straight to
            // Actualizar or ActualizarEstadoRemision.
            registro.Id = Convert.ToInt32(command.ExecuteScalar());
            return registro.Id;
        }

        /// <summary>
        /// Obtiene el último registro de facturación (para encadenamiento)
        /// </summary>
        public RegistroFacturacion? ObtenerUltimoRegistro()
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            // Descending Id order with LIMIT 1 picks the row with the largest Id. On an empty
            // table, Read returns false and the method returns null, meaning there is no earlier
            // record to chain from.
            using var command = new SqliteCommand(
                "SELECT * FROM RegistrosFacturacion ORDER BY Id DESC LIMIT 1", connection);
            using var reader = command.ExecuteReader();

            // At most one row is read. MapearRegistro copies every value out before the reader and
            // connection are disposed, so the returned object does not depend on them.
            if (reader.Read())
            {
                return MapearRegistro(reader);
            }
            return null;
        }

        /// <summary>
        /// Obtiene un registro por su Id
        /// </summary>
        public RegistroFacturacion? ObtenerPorId(int id)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            using var command = new SqliteCommand(
                "SELECT * FROM RegistrosFacturacion WHERE Id = @Id", connection);
            // The Id is bound as a parameter. An Id with no matching row gives null rather than an
            // exception.
            command.Parameters.AddWithValue("@Id", id);
            using var reader = command.ExecuteReader();

            if (reader.Read())
            {
                return MapearRegistro(reader);
            }
            return null;
        }

        /// <summary>
        /// Obtiene el registro de facturación de una venta específica
        /// </summary>
        public RegistroFacturacion? ObtenerPorVenta(int ventaId)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            // There is no ORDER BY, so if several rows share one VentaId, only the first row
            // SQLite returns is mapped and the rest are ignored.
            using var command = new SqliteCommand(
                "SELECT * FROM RegistrosFacturacion WHERE VentaId = @VentaId", connection);
            command.Parameters.AddWithValue("@VentaId", ventaId);
            using var reader = command.ExecuteReader();

            if (reader.Read())
            {
                return MapearRegistro(reader);
            }
            return null;
        }

        /// <summary>
        /// Obtiene todos los registros de facturación
        /// </summary>
        public List<RegistroFacturacion> ObtenerTodos()
        {
            // A table with no rows yields an empty list, never null. The whole table is loaded
            // into memory at once, in ascending Id order.
            var lista = new List<RegistroFacturacion>();

            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            using var command = new SqliteCommand(
                "SELECT * FROM RegistrosFacturacion ORDER BY Id", connection);
            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                lista.Add(MapearRegistro(reader));
            }
            return lista;
        }

        /// <summary>
        /// Obtiene registros pendientes de remisión a AEAT
        /// </summary>
        public List<RegistroFacturacion> ObtenerPendientesRemision()
        {
            var lista = new List<RegistroFacturacion>();

            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            // RemitidoAEAT holds 1 or 0, so "= 0" selects every record not yet marked as sent.
            // Calling ActualizarEstadoRemision with remitido true removes a record from this
            // result.
            using var command = new SqliteCommand(
                "SELECT * FROM RegistrosFacturacion WHERE RemitidoAEAT = 0 ORDER BY Id", connection);
            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                lista.Add(MapearRegistro(reader));
            }
            return lista;
        }

        /// <summary>
        /// Obtiene registros en un rango de fechas
        /// </summary>
        public List<RegistroFacturacion> ObtenerPorFechas(DateTime fechaInicio, DateTime fechaFin)
        {
            var lista = new List<RegistroFacturacion>();

            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            // FechaExpedicion is stored as "yyyy-MM-dd" text, so these are string comparisons. The
            // format is year-first and zero-padded, so text order matches date order, and both
            // bounds are inclusive.
            using var command = new SqliteCommand(@"SELECT * FROM RegistrosFacturacion 
                    WHERE FechaExpedicion >= @FechaInicio 
                    AND FechaExpedicion <= @FechaFin 
                    ORDER BY Id", connection);
            // Only the date part of each bound is used. A fechaFin that carries a time still
            // includes every record issued on that day, because the stored text equals the
            // formatted bound. Passing the same day as both bounds returns exactly that day's
            // records.
            command.Parameters.AddWithValue("@FechaInicio", fechaInicio.ToString("yyyy-MM-dd"));
            command.Parameters.AddWithValue("@FechaFin", fechaFin.ToString("yyyy-MM-dd"));
            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                lista.Add(MapearRegistro(reader));
            }
            return lista;
        }

        /// <summary>
        /// Actualiza el estado de remisión de un registro (con XMLs para trazabilidad)
        /// </summary>
        public void ActualizarEstadoRemision(int id, bool remitido, string? codigoRespuesta,
            string? csv, string? mensajeError, string? xmlRespuesta = null, string? xmlGenerado = null)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            // Every listed column is overwritten on each call. Passing null for codigoRespuesta,
            // csv, mensajeError or either XML writes NULL and clears whatever an earlier attempt
            // stored.
            using var command = new SqliteCommand(@"UPDATE RegistrosFacturacion SET 
                    RemitidoAEAT = @RemitidoAEAT,
                    FechaRemision = @FechaRemision,
                    CodigoRespuestaAEAT = @CodigoRespuestaAEAT,
                    CodigoCSV = @CodigoCSV,
                    MensajeError = @MensajeError,
                    XmlRespuestaAEAT = @XmlRespuestaAEAT,
                    XmlGenerado = @XmlGenerado
                    WHERE Id = @Id", connection);
            command.Parameters.AddWithValue("@Id", id);
            command.Parameters.AddWithValue("@RemitidoAEAT", remitido ? 1 : 0);
            // The remission time is taken from the local clock at the moment of the call. It is
            // set whether remitido is true or false, so it changes on every call.
            command.Parameters.AddWithValue("@FechaRemision", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            command.Parameters.AddWithValue("@CodigoRespuestaAEAT", codigoRespuesta ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@CodigoCSV", csv ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@MensajeError", mensajeError ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@XmlRespuestaAEAT", xmlRespuesta ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@XmlGenerado", xmlGenerado ?? (object)DBNull.Value);

            // The affected-row count is not checked, so an Id that matches no row changes nothing
            // and raises no error.
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Actualiza el registro completo (incluyendo estado de remisión con XMLs)
        /// </summary>
        public void ActualizarEstadoRemision(RegistroFacturacion registro)
        {
            // Forwards the model's remission fields to the id-based overload.
            // registro.FechaRemision is not passed on, so the stored time is still the current
            // clock, not the model's value.
            ActualizarEstadoRemision(registro.Id, registro.RemitidoAEAT,
                registro.CodigoRespuestaAEAT, registro.CodigoCSV,
                registro.MensajeError, registro.XmlRespuestaAEAT, registro.XmlGenerado);
        }

        /// <summary>
        /// Actualiza un registro completo
        /// </summary>
        public void Actualizar(RegistroFacturacion registro)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            // The SET list rewrites the invoice amounts, hashes, QR data and remission columns. It
            // leaves VentaId, NifEmisorAnterior, NumeroFacturaAnterior, FechaExpedicionAnterior,
            // NifProductor, the system name, id, version and installation fields, ModoVeriFactu
            // and FechaCreacion exactly as Insertar wrote them.
            using var command = new SqliteCommand(@"UPDATE RegistrosFacturacion SET
            NifEmisor = @NifEmisor,
            NombreEmisor = @NombreEmisor,
            SerieFactura = @SerieFactura,
            NumeroFactura = @NumeroFactura,
            FechaExpedicion = @FechaExpedicion,
            TipoFactura = @TipoFactura,
            TipoRectificativa = @TipoRectificativa,
            NifFacturaRectificada = @NifFacturaRectificada,
            NumSerieFacturaRectificada = @NumSerieFacturaRectificada,
            FechaFacturaRectificada = @FechaFacturaRectificada,
            CodigoImpuesto = @CodigoImpuesto,
            ClaveRegimenIva = @ClaveRegimenIva,
            TipoImpositivo = @TipoImpositivo,
            BaseImponible = @BaseImponible,
            CuotaRepercutida = @CuotaRepercutida,
            CuotaTotal = @CuotaTotal,
            ImporteTotal = @ImporteTotal,
            NifDestinatario = @NifDestinatario,
            NombreDestinatario = @NombreDestinatario,
            FechaHoraGeneracion = @FechaHoraGeneracion,
            HusoHorario = @HusoHorario,
            Huella = @Huella,
            HuellaAnterior = @HuellaAnterior,
            EsPrimerRegistro = @EsPrimerRegistro,
            UrlQR = @UrlQR,
            ImagenQRBase64 = @ImagenQRBase64,
            RemitidoAEAT = @RemitidoAEAT,
            FechaRemision = @FechaRemision,
            CodigoCSV = @CodigoCSV,
            MensajeError = @MensajeError,
            CodigoRespuestaAEAT = @CodigoRespuestaAEAT,
            XmlRespuestaAEAT = @XmlRespuestaAEAT,
            XmlGenerado = @XmlGenerado,
            DesgloseIvaJson = @DesgloseIvaJson
            WHERE Id = @Id", connection);

            // Only the row whose Id equals registro.Id is touched, so the object must carry an Id
            // set by Insertar or read back through one of the query methods.
            command.Parameters.AddWithValue("@Id", registro.Id);
            command.Parameters.AddWithValue("@NifEmisor", registro.NifEmisor);
            command.Parameters.AddWithValue("@NombreEmisor", registro.NombreEmisor);
            command.Parameters.AddWithValue("@SerieFactura", registro.SerieFactura);
            command.Parameters.AddWithValue("@NumeroFactura", registro.NumeroFactura);
            command.Parameters.AddWithValue("@FechaExpedicion", registro.FechaExpedicion.ToString("yyyy-MM-dd"));
            command.Parameters.AddWithValue("@TipoFactura", registro.TipoFactura.ToString());
            command.Parameters.AddWithValue("@TipoRectificativa", registro.TipoRectificativa ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@NifFacturaRectificada", registro.NifFacturaRectificada ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@NumSerieFacturaRectificada", registro.NumSerieFacturaRectificada ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@FechaFacturaRectificada", registro.FechaFacturaRectificada?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@CodigoImpuesto", registro.CodigoImpuesto);
            command.Parameters.AddWithValue("@ClaveRegimenIva", registro.ClaveRegimenIva);
            command.Parameters.AddWithValue("@TipoImpositivo", registro.TipoImpositivo);
            command.Parameters.AddWithValue("@BaseImponible", registro.BaseImponible);
            command.Parameters.AddWithValue("@CuotaRepercutida", registro.CuotaRepercutida);
            command.Parameters.AddWithValue("@CuotaTotal", registro.CuotaTotal);
            command.Parameters.AddWithValue("@ImporteTotal", registro.ImporteTotal);
            command.Parameters.AddWithValue("@NifDestinatario", registro.NifDestinatario ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@NombreDestinatario", registro.NombreDestinatario ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@FechaHoraGeneracion", registro.FechaHoraGeneracion.ToString("yyyy-MM-dd HH:mm:ss"));
            command.Parameters.AddWithValue("@HusoHorario", registro.HusoHorario);
            command.Parameters.AddWithValue("@Huella", registro.Huella);
            // A null previous hash is written as an empty string rather than NULL. MapearRegistro
            // reads HuellaAnterior with a plain GetString, so this keeps the row readable.
            command.Parameters.AddWithValue("@HuellaAnterior", registro.HuellaAnterior ?? "");
            command.Parameters.AddWithValue("@EsPrimerRegistro", registro.EsPrimerRegistro ? 1 : 0);
            command.Parameters.AddWithValue("@UrlQR", registro.UrlQR ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@ImagenQRBase64", registro.ImagenQRBase64 ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@RemitidoAEAT", registro.RemitidoAEAT ? 1 : 0);
            // Unlike ActualizarEstadoRemision, this writes the model's own FechaRemision, or NULL
            // when it has none.
            command.Parameters.AddWithValue("@FechaRemision", registro.FechaRemision?.ToString("yyyy-MM-dd HH:mm:ss") ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@CodigoCSV", registro.CodigoCSV ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@MensajeError", registro.MensajeError ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@CodigoRespuestaAEAT", registro.CodigoRespuestaAEAT ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@XmlRespuestaAEAT", registro.XmlRespuestaAEAT ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@XmlGenerado", registro.XmlGenerado ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("@DesgloseIvaJson", registro.DesgloseIvaJson ?? (object)DBNull.Value);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Obtiene registros pendientes (alias para RemisionService)
        /// </summary>
        public List<RegistroFacturacion> ObtenerRegistrosPendientesEnvio()
        {
            // Gives the same list as ObtenerPendientesRemision: the unsent records in ascending Id
            // order.
            return ObtenerPendientesRemision();
        }

        /// <summary>
        /// Obtiene la configuración de VeriFactu
        /// </summary>
        public ConfiguracionVeriFactu? ObtenerConfiguracion()
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            // Only one row is read. GuardarConfiguracion inserts only when this method finds no
            // row and otherwise updates, so repeated saves do not add rows.
            using var command = new SqliteCommand("SELECT * FROM ConfiguracionVeriFactu LIMIT 1", connection);

            // The try covers executing the query and reading the row. A SqliteException there,
            // such as a missing table, yields null, the same result as an empty table, so callers
            // cannot tell the two apart.
            try
            {
                using var reader = command.ExecuteReader();
                if (reader.Read())
                {
                    // Integer flags become true only when they equal 1. A NULL RutaCertificado or
                    // PasswordCertificado becomes string.Empty, matching GuardarConfiguracion,
                    // which writes empty strings as NULL. HuellaCertificado keeps null as null.
                    return new ConfiguracionVeriFactu
                    {
                        Id = reader.GetInt32(reader.GetOrdinal("Id")),
                        Activo = reader.GetInt32(reader.GetOrdinal("Activo")) == 1,
                        ModoVeriFactu = reader.GetInt32(reader.GetOrdinal("ModoVeriFactu")) == 1,
                        NifProductor = reader.GetString(reader.GetOrdinal("NifProductor")),
                        NombreProductor = reader.GetString(reader.GetOrdinal("NombreProductor")),
                        NombreSistema = reader.GetString(reader.GetOrdinal("NombreSistema")),
                        IdSistema = reader.GetString(reader.GetOrdinal("IdSistema")),
                        VersionSistema = reader.GetString(reader.GetOrdinal("VersionSistema")),
                        NumeroInstalacion = reader.GetString(reader.GetOrdinal("NumeroInstalacion")),
                        UrlServicioAEAT = reader.GetString(reader.GetOrdinal("UrlServicioAEAT")),
                        EntornoPruebas = reader.GetInt32(reader.GetOrdinal("EntornoPruebas")) == 1,
                        RutaCertificado = reader.IsDBNull(reader.GetOrdinal("RutaCertificado"))
                            ? string.Empty : reader.GetString(reader.GetOrdinal("RutaCertificado")),
                        PasswordCertificado = reader.IsDBNull(reader.GetOrdinal("PasswordCertificado"))
                            ? string.Empty : reader.GetString(reader.GetOrdinal("PasswordCertificado")),
                        HuellaCertificado = reader.IsDBNull(reader.GetOrdinal("HuellaCertificado"))
                            ? null : reader.GetString(reader.GetOrdinal("HuellaCertificado")),
                        FechaActivacion = !reader.IsDBNull(reader.GetOrdinal("FechaActivacion"))
                            ? DateTime.Parse(reader.GetString(reader.GetOrdinal("FechaActivacion")))
                            : null
                    };
                }
            }
            catch (SqliteException)
            {
                return null; // Tabla no existe aún
            }

            // Reached when the table exists but holds no rows.
            return null;
        }

        /// <summary>
        /// Guarda la configuración de VeriFactu (inserta o actualiza)
        /// </summary>
        public void GuardarConfiguracion(ConfiguracionVeriFactu config)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            // Verificar si existe una configuración
            var existente = ObtenerConfiguracion();

            // Whether an UPDATE or an INSERT runs depends on whether ObtenerConfiguracion found a
            // row. That lookup opens its own connection, separate from the one opened above.
            string sql;
            if (existente != null)
            {
                // The WHERE clause uses config.Id, not existente.Id, so the object passed in must
                // carry the Id of the stored row, for example one read through
                // ObtenerConfiguracion. Otherwise no row matches and nothing changes.
                sql = @"UPDATE ConfiguracionVeriFactu SET
                    Activo = @Activo,
                    ModoVeriFactu = @ModoVeriFactu,
                    NifProductor = @NifProductor,
                    NombreProductor = @NombreProductor,
                    NombreSistema = @NombreSistema,
                    IdSistema = @IdSistema,
                    VersionSistema = @VersionSistema,
                    NumeroInstalacion = @NumeroInstalacion,
                    UrlServicioAEAT = @UrlServicioAEAT,
                    EntornoPruebas = @EntornoPruebas,
                    RutaCertificado = @RutaCertificado,
                    PasswordCertificado = @PasswordCertificado,
                    HuellaCertificado = @HuellaCertificado,
                    FechaActivacion = @FechaActivacion
                    WHERE Id = @Id";
            }
            else
            {
                // The INSERT lists no Id, so SQLite assigns one, and config.Id is not updated by
                // this method.
                sql = @"INSERT INTO ConfiguracionVeriFactu (
                    Activo, ModoVeriFactu, NifProductor, NombreProductor,
                    NombreSistema, IdSistema, VersionSistema, NumeroInstalacion,
                    UrlServicioAEAT, EntornoPruebas, RutaCertificado, 
                    PasswordCertificado, HuellaCertificado, FechaActivacion
                    ) VALUES (
                    @Activo, @ModoVeriFactu, @NifProductor, @NombreProductor,
                    @NombreSistema, @IdSistema, @VersionSistema, @NumeroInstalacion,
                    @UrlServicioAEAT, @EntornoPruebas, @RutaCertificado,
                    @PasswordCertificado, @HuellaCertificado, @FechaActivacion)";
            }

            using var command = new SqliteCommand(sql, connection);
            // @Id is bound only for the UPDATE, the only statement that refers to it.
            if (existente != null)
            {
                command.Parameters.AddWithValue("@Id", config.Id);
            }
            command.Parameters.AddWithValue("@Activo", config.Activo ? 1 : 0);
            command.Parameters.AddWithValue("@ModoVeriFactu", config.ModoVeriFactu ? 1 : 0);
            command.Parameters.AddWithValue("@NifProductor", config.NifProductor);
            command.Parameters.AddWithValue("@NombreProductor", config.NombreProductor);
            command.Parameters.AddWithValue("@NombreSistema", config.NombreSistema);
            command.Parameters.AddWithValue("@IdSistema", config.IdSistema);
            command.Parameters.AddWithValue("@VersionSistema", config.VersionSistema);
            command.Parameters.AddWithValue("@NumeroInstalacion", config.NumeroInstalacion);
            command.Parameters.AddWithValue("@UrlServicioAEAT", config.UrlServicioAEAT);
            command.Parameters.AddWithValue("@EntornoPruebas", config.EntornoPruebas ? 1 : 0);
            // Null and empty paths are both stored as NULL, and ObtenerConfiguracion reads NULL
            // back as string.Empty, so an empty value survives a save and reload. The conditional
            // mixes string and DBNull and resolves to the object parameter type of AddWithValue.
            command.Parameters.AddWithValue("@RutaCertificado", 
                !string.IsNullOrEmpty(config.RutaCertificado) 
                    ? config.RutaCertificado 
                    : DBNull.Value);
            // Uses the same rule as the path: an empty or null password is stored as NULL and read
            // back as string.Empty.
            command.Parameters.AddWithValue("@PasswordCertificado", 
                !string.IsNullOrEmpty(config.PasswordCertificado) 
                    ? config.PasswordCertificado 
                    : DBNull.Value);
            command.Parameters.AddWithValue("@HuellaCertificado", config.HuellaCertificado ?? (object)DBNull.Value);
            // Stored with second precision as "yyyy-MM-dd HH:mm:ss", which DateTime.Parse in
            // ObtenerConfiguracion reads back. A missing date stays NULL.
            command.Parameters.AddWithValue("@FechaActivacion",
                config.FechaActivacion.HasValue 
                    ? config.FechaActivacion.Value.ToString("yyyy-MM-dd HH:mm:ss")
                    : DBNull.Value);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Mapea un reader de SQLite a un objeto RegistroFacturacion
        /// </summary>
        private static RegistroFacturacion MapearRegistro(SqliteDataReader reader)
        {
            // The reader must already be positioned on a row. Each column is found by name with
            // GetOrdinal, so the column order of SELECT * does not matter. Columns read with a
            // plain GetString, GetInt32 or GetDouble must not be NULL, or the read throws. Only
            // fields checked with IsDBNull or read through the two helpers accept NULL, and the
            // helpers also accept a column that is absent from the result.
            return new RegistroFacturacion
            {
                Id = reader.GetInt32(reader.GetOrdinal("Id")),
                VentaId = reader.GetInt32(reader.GetOrdinal("VentaId")),
                NifEmisor = reader.GetString(reader.GetOrdinal("NifEmisor")),
                NombreEmisor = reader.GetString(reader.GetOrdinal("NombreEmisor")),
                SerieFactura = reader.GetString(reader.GetOrdinal("SerieFactura")),
                NumeroFactura = reader.GetString(reader.GetOrdinal("NumeroFactura")),
                FechaExpedicion = DateTime.Parse(reader.GetString(reader.GetOrdinal("FechaExpedicion"))),
                TipoFactura = Enum.Parse<TipoFacturaVeriFactu>(reader.GetString(reader.GetOrdinal("TipoFactura"))),
                // Campos de rectificativa (usar método seguro para campos opcionales)
                TipoRectificativa = LeerCampoOpcional(reader, "TipoRectificativa"),
                NifFacturaRectificada = LeerCampoOpcional(reader, "NifFacturaRectificada"),
                NumSerieFacturaRectificada = LeerCampoOpcional(reader, "NumSerieFacturaRectificada"),
                FechaFacturaRectificada = LeerFechaOpcional(reader, "FechaFacturaRectificada"),
                CodigoImpuesto = reader.GetString(reader.GetOrdinal("CodigoImpuesto")),
                ClaveRegimenIva = reader.GetString(reader.GetOrdinal("ClaveRegimenIva")),
                TipoImpositivo = (decimal)reader.GetDouble(reader.GetOrdinal("TipoImpositivo")),
                BaseImponible = (decimal)reader.GetDouble(reader.GetOrdinal("BaseImponible")),
                CuotaRepercutida = (decimal)reader.GetDouble(reader.GetOrdinal("CuotaRepercutida")),
                CuotaTotal = (decimal)reader.GetDouble(reader.GetOrdinal("CuotaTotal")),
                ImporteTotal = (decimal)reader.GetDouble(reader.GetOrdinal("ImporteTotal")),
                NifDestinatario = reader.IsDBNull(reader.GetOrdinal("NifDestinatario")) 
                    ? null : reader.GetString(reader.GetOrdinal("NifDestinatario")),
                NombreDestinatario = reader.IsDBNull(reader.GetOrdinal("NombreDestinatario")) 
                    ? null : reader.GetString(reader.GetOrdinal("NombreDestinatario")),
                FechaHoraGeneracion = DateTime.Parse(reader.GetString(reader.GetOrdinal("FechaHoraGeneracion"))),
                HusoHorario = reader.GetString(reader.GetOrdinal("HusoHorario")),
                Huella = reader.GetString(reader.GetOrdinal("Huella")),
                HuellaAnterior = reader.GetString(reader.GetOrdinal("HuellaAnterior")),
                EsPrimerRegistro = reader.GetInt32(reader.GetOrdinal("EsPrimerRegistro")) == 1,
                NifEmisorAnterior = reader.IsDBNull(reader.GetOrdinal("NifEmisorAnterior")) 
                    ? null : reader.GetString(reader.GetOrdinal("NifEmisorAnterior")),
                NumeroFacturaAnterior = reader.IsDBNull(reader.GetOrdinal("NumeroFacturaAnterior")) 
                    ? null : reader.GetString(reader.GetOrdinal("NumeroFacturaAnterior")),
                FechaExpedicionAnterior = !reader.IsDBNull(reader.GetOrdinal("FechaExpedicionAnterior"))
                    ? DateTime.Parse(reader.GetString(reader.GetOrdinal("FechaExpedicionAnterior")))
                    : null,
                NifProductor = reader.GetString(reader.GetOrdinal("NifProductor")),
                NombreSistema = reader.GetString(reader.GetOrdinal("NombreSistema")),
                IdSistema = reader.GetString(reader.GetOrdinal("IdSistema")),
                VersionSistema = reader.GetString(reader.GetOrdinal("VersionSistema")),
                NumeroInstalacion = reader.GetString(reader.GetOrdinal("NumeroInstalacion")),
                ModoVeriFactu = reader.GetInt32(reader.GetOrdinal("ModoVeriFactu")) == 1,
                RemitidoAEAT = reader.GetInt32(reader.GetOrdinal("RemitidoAEAT")) == 1,
                FechaRemision = !reader.IsDBNull(reader.GetOrdinal("FechaRemision"))
                    ? DateTime.Parse(reader.GetString(reader.GetOrdinal("FechaRemision")))
                    : null,
                CodigoRespuestaAEAT = reader.IsDBNull(reader.GetOrdinal("CodigoRespuestaAEAT")) 
                    ? null : reader.GetString(reader.GetOrdinal("CodigoRespuestaAEAT")),
                CodigoCSV = reader.IsDBNull(reader.GetOrdinal("CodigoCSV")) 
                    ? null : reader.GetString(reader.GetOrdinal("CodigoCSV")),
                MensajeError = reader.IsDBNull(reader.GetOrdinal("MensajeError")) 
                    ? null : reader.GetString(reader.GetOrdinal("MensajeError")),
                XmlRespuestaAEAT = LeerCampoOpcional(reader, "XmlRespuestaAEAT"),
                XmlGenerado = LeerCampoOpcional(reader, "XmlGenerado"),
                DesgloseIvaJson = LeerCampoOpcional(reader, "DesgloseIvaJson"),
                UrlQR = reader.GetString(reader.GetOrdinal("UrlQR")),
                ImagenQRBase64 = reader.IsDBNull(reader.GetOrdinal("ImagenQRBase64")) 
                    ? null : reader.GetString(reader.GetOrdinal("ImagenQRBase64")),
                FechaCreacion = DateTime.Parse(reader.GetString(reader.GetOrdinal("FechaCreacion")))
            };
        }

        /// <summary>
        /// Lee un campo de texto opcional que podría no existir en la tabla
        /// </summary>
        private static string? LeerCampoOpcional(SqliteDataReader reader, string nombreCampo)
        {
            // GetOrdinal throws when the result has no column with this name. The catch takes any
            // exception, so a value that GetString cannot read also comes back as null.
            try
            {
                var ordinal = reader.GetOrdinal(nombreCampo);
                return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
            }
            catch
            {
                return null; // Campo no existe en versión anterior de BD
            }
        }

        /// <summary>
        /// Lee un campo DateTime opcional que podría no existir en la tabla
        /// </summary>
        private static DateTime? LeerFechaOpcional(SqliteDataReader reader, string nombreCampo)
        {
            try
            {
                var ordinal = reader.GetOrdinal(nombreCampo);
                // SQL NULL gives null, and an empty string below does too, so both mean "no date".
                if (reader.IsDBNull(ordinal)) return null;

                var valor = reader.GetString(ordinal);
                // A non-empty text that DateTime.Parse cannot read throws FormatException, which
                // the catch turns into null, so a malformed date is read as a missing one.
                return !string.IsNullOrEmpty(valor) ? DateTime.Parse(valor) : null;
            }
            catch
            {
                return null; // Campo no existe en versión anterior de BD
            }
        }
    }
}
