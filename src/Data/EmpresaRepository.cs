/*
 * Reads and writes the company settings row in the SQLite Empresa table: identity, printers,
 * terminal number, FTP settings and backup schedule. Obtener maps the first row to an Empresa.
 * Guardar calls Obtener first to choose between INSERT and UPDATE, and the UPDATE targets the Id
 * that Obtener returned. Each method opens its own connection from DatabaseConfig.ConnectionString
 * and disposes it on return. The last-backup time is stored as text in yyyy-MM-dd HH:mm:ss form
 * and parsed back on read.
 */
using Microsoft.Data.Sqlite;
using POS_Sistema.Models;

namespace POS_Sistema.Data
{
    public class EmpresaRepository
    {
        /// <summary>
        /// Returns null when the table has no rows; otherwise only the first row the query returns
        /// is read, and no ORDER BY decides which row that is.
        /// </summary>
        public Empresa? Obtener()
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            using var command = new SqliteCommand("SELECT * FROM Empresa LIMIT 1", connection);
            using var reader = command.ExecuteReader();

            if (!reader.Read()) return null;

            // Only CIF and Nombre are read without a DBNull check, so a NULL in either throws. The
            // other text columns map NULL to an empty string and NumeroTerminal maps it to 1.
            // These reads sit outside the try below, so a missing column here reaches the caller.
            var empresa = new Empresa
            {
                Id = reader.GetInt32(reader.GetOrdinal("Id")),
                CIF = reader.GetString(reader.GetOrdinal("CIF")),
                Nombre = reader.GetString(reader.GetOrdinal("Nombre")),
                Direccion = reader.IsDBNull(reader.GetOrdinal("Direccion")) ? "" : reader.GetString(reader.GetOrdinal("Direccion")),
                Localidad = reader.IsDBNull(reader.GetOrdinal("Localidad")) ? "" : reader.GetString(reader.GetOrdinal("Localidad")),
                Provincia = reader.IsDBNull(reader.GetOrdinal("Provincia")) ? "" : reader.GetString(reader.GetOrdinal("Provincia")),
                CodigoPostal = reader.IsDBNull(reader.GetOrdinal("CodigoPostal")) ? "" : reader.GetString(reader.GetOrdinal("CodigoPostal")),
                Telefono = reader.IsDBNull(reader.GetOrdinal("Telefono")) ? "" : reader.GetString(reader.GetOrdinal("Telefono")),
                CorreoElectronico = reader.IsDBNull(reader.GetOrdinal("CorreoElectronico")) ? "" : reader.GetString(reader.GetOrdinal("CorreoElectronico")),
                ImpresoraTickets = reader.IsDBNull(reader.GetOrdinal("ImpresoraTickets")) ? "" : reader.GetString(reader.GetOrdinal("ImpresoraTickets")),
                ImpresoraInformes = reader.IsDBNull(reader.GetOrdinal("ImpresoraInformes")) ? "" : reader.GetString(reader.GetOrdinal("ImpresoraInformes")),
                NumeroTerminal = reader.IsDBNull(reader.GetOrdinal("NumeroTerminal")) ? 1 : reader.GetInt32(reader.GetOrdinal("NumeroTerminal"))
            };

            // These columns are read inside a try so that a database without them, or any read or
            // parse that fails here, still yields the company built above. Reading stops at the
            // first exception: fields assigned before it keep their read values, and later ones
            // keep whatever Empresa itself gives them.
            try
            {
                int ftpServidorIdx = reader.GetOrdinal("FtpServidor");
                empresa.FtpServidor = reader.IsDBNull(ftpServidorIdx) ? "" : reader.GetString(ftpServidorIdx);

                int ftpPuertoIdx = reader.GetOrdinal("FtpPuerto");
                empresa.FtpPuerto = reader.IsDBNull(ftpPuertoIdx) ? 22 : reader.GetInt32(ftpPuertoIdx);

                int ftpUsuarioIdx = reader.GetOrdinal("FtpUsuario");
                empresa.FtpUsuario = reader.IsDBNull(ftpUsuarioIdx) ? "" : reader.GetString(ftpUsuarioIdx);

                int ftpPasswordIdx = reader.GetOrdinal("FtpPassword");
                empresa.FtpPassword = reader.IsDBNull(ftpPasswordIdx) ? "" : reader.GetString(ftpPasswordIdx);

                int ftpRutaRemotaIdx = reader.GetOrdinal("FtpRutaRemota");
                empresa.FtpRutaRemota = reader.IsDBNull(ftpRutaRemotaIdx) ? "/" : reader.GetString(ftpRutaRemotaIdx);

                int backupHoraIdx = reader.GetOrdinal("BackupHora");
                empresa.BackupHora = reader.IsDBNull(backupHoraIdx) ? "03:00" : reader.GetString(backupHoraIdx);

                int backupActivoIdx = reader.GetOrdinal("BackupActivo");
                // Only a stored 1 means active; NULL, 0 or 2 all give false.
                empresa.BackupActivo = !reader.IsDBNull(backupActivoIdx) && reader.GetInt32(backupActivoIdx) == 1;

                int ultimoBackupIdx = reader.GetOrdinal("UltimoBackup");
                if (!reader.IsDBNull(ultimoBackupIdx))
                {
                    // Parses the text form that Guardar and ActualizarUltimoBackup write; a NULL
                    // leaves UltimoBackup unassigned.
                    empresa.UltimoBackup = DateTime.Parse(reader.GetString(ultimoBackupIdx));
                }
            }
            catch
            {
                // Si el campo no existe, dejamos el valor por defecto
            }

            return empresa;
        }

        /// <summary>
        /// Upserts the company row. With no existing row it inserts one; otherwise it overwrites
        /// every field of the row Obtener returned and sets FechaModificacion to the current
        /// timestamp.
        /// </summary>
        public void Guardar(Empresa empresa)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            // Obtener opens a second, separate connection. Its result picks the SQL below and
            // supplies the Id for the UPDATE.
            var empresaExistente = Obtener();

            string sql;
            if (empresaExistente == null)
            {
                // Id and FechaModificacion are not supplied on insert.
                sql = @"
                INSERT INTO Empresa (CIF, Nombre, Direccion, Localidad, Provincia,
                    CodigoPostal, Telefono, CorreoElectronico, ImpresoraTickets, 
                    ImpresoraInformes, NumeroTerminal, FtpServidor, FtpPuerto,
                    FtpUsuario, FtpPassword, FtpRutaRemota, BackupHora, BackupActivo, UltimoBackup)
                VALUES (@CIF, @Nombre, @Direccion, @Localidad, @Provincia,
                    @CodigoPostal, @Telefono, @CorreoElectronico, @ImpresoraTickets, 
                    @ImpresoraInformes, @NumeroTerminal, @FtpServidor, @FtpPuerto,
                    @FtpUsuario, @FtpPassword, @FtpRutaRemota, @BackupHora, @BackupActivo, @UltimoBackup)";
            }
            else
            {
                sql = @"
                UPDATE Empresa SET
                    CIF = @CIF,
                    Nombre = @Nombre,
                    Direccion = @Direccion,
                    Localidad = @Localidad,
                    Provincia = @Provincia,
                    CodigoPostal = @CodigoPostal,
                    Telefono = @Telefono,
                    CorreoElectronico = @CorreoElectronico,
                    ImpresoraTickets = @ImpresoraTickets,
                    ImpresoraInformes = @ImpresoraInformes,
                    NumeroTerminal = @NumeroTerminal,
                    FtpServidor = @FtpServidor,
                    FtpPuerto = @FtpPuerto,
                    FtpUsuario = @FtpUsuario,
                    FtpPassword = @FtpPassword,
                    FtpRutaRemota = @FtpRutaRemota,
                    BackupHora = @BackupHora,
                    BackupActivo = @BackupActivo,
                    UltimoBackup = @UltimoBackup,
                    FechaModificacion = CURRENT_TIMESTAMP
                WHERE Id = @Id";
            }

            using var command = new SqliteCommand(sql, connection);
            command.Parameters.AddWithValue("@CIF", empresa.CIF);
            command.Parameters.AddWithValue("@Nombre", empresa.Nombre);
            // Null text properties are stored as empty strings, while FtpRutaRemota and BackupHora
            // below fall back to "/" and "03:00". These are the same values Obtener substitutes
            // when it reads NULL.
            command.Parameters.AddWithValue("@Direccion", empresa.Direccion ?? "");
            command.Parameters.AddWithValue("@Localidad", empresa.Localidad ?? "");
            command.Parameters.AddWithValue("@Provincia", empresa.Provincia ?? "");
            command.Parameters.AddWithValue("@CodigoPostal", empresa.CodigoPostal ?? "");
            command.Parameters.AddWithValue("@Telefono", empresa.Telefono ?? "");
            command.Parameters.AddWithValue("@CorreoElectronico", empresa.CorreoElectronico ?? "");
            command.Parameters.AddWithValue("@ImpresoraTickets", empresa.ImpresoraTickets ?? "");
            command.Parameters.AddWithValue("@ImpresoraInformes", empresa.ImpresoraInformes ?? "");
            command.Parameters.AddWithValue("@NumeroTerminal", empresa.NumeroTerminal);
            command.Parameters.AddWithValue("@FtpServidor", empresa.FtpServidor ?? "");
            command.Parameters.AddWithValue("@FtpPuerto", empresa.FtpPuerto);
            command.Parameters.AddWithValue("@FtpUsuario", empresa.FtpUsuario ?? "");
            command.Parameters.AddWithValue("@FtpPassword", empresa.FtpPassword ?? "");
            command.Parameters.AddWithValue("@FtpRutaRemota", empresa.FtpRutaRemota ?? "/");
            command.Parameters.AddWithValue("@BackupHora", empresa.BackupHora ?? "03:00");
            // The boolean is stored as 1 or 0, and Obtener reads it back by comparing the stored
            // value with 1.
            command.Parameters.AddWithValue("@BackupActivo", empresa.BackupActivo ? 1 : 0);
            // A missing date is sent as DBNull so the column becomes NULL. The cast to object lets
            // the formatted string and DBNull share one ?? expression.
            command.Parameters.AddWithValue("@UltimoBackup", empresa.UltimoBackup?.ToString("yyyy-MM-dd HH:mm:ss") ?? (object)DBNull.Value);
            
            // @Id is bound only for the UPDATE, since the INSERT text has no such parameter.
            if (empresaExistente != null)
            {
                command.Parameters.AddWithValue("@Id", empresaExistente.Id);
            }

            command.ExecuteNonQuery();
        }

        public int ObtenerNumeroTerminal()
        {
            // Falls back to 1 when no company row exists; a NULL column already yields 1 inside
            // Obtener.
            return Obtener()?.NumeroTerminal ?? 1;
        }

        /// <summary>
        /// Changes only the backup timestamp, leaving the rest of the row and FechaModificacion
        /// untouched.
        /// </summary>
        public void ActualizarUltimoBackup(DateTime fecha)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            // The subquery picks the first row. On an empty table it returns NULL, and because Id
            // = NULL matches nothing, the statement updates zero rows without error.
            var sql = "UPDATE Empresa SET UltimoBackup = @UltimoBackup WHERE Id = (SELECT Id FROM Empresa LIMIT 1)";
            using var command = new SqliteCommand(sql, connection);
            // Uses the same text format as Guardar, so the DateTime.Parse in Obtener reads it
            // back.
            command.Parameters.AddWithValue("@UltimoBackup", fecha.ToString("yyyy-MM-dd HH:mm:ss"));
            command.ExecuteNonQuery();
        }
    }
}
