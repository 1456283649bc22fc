/*
 * Decides when the daily database backup is due and performs it. A consistent SQLite copy is
 * written to a temporary file and uploaded to the company's FTP server, and the backup time is
 * then stored so the same day's slot is not repeated. EsMomentoDeBackup is the check a caller
 * polls, and RealizarBackupAsync does the work, reading the FTP settings again by itself.
 */
using System.Globalization;
using System.Net;
using Microsoft.Data.Sqlite;
using POS_Sistema.Data;

namespace POS_Sistema.Services
{
    /// <summary>
    /// Copia de seguridad diaria de la base de datos, subida por FTP con los datos de la empresa.
    /// </summary>
    public class BackupService
    {
        private readonly EmpresaRepository _empresaRepository = new EmpresaRepository();

        /// <summary>
        /// True once today's BackupHora has been reached and no backup was made since then.
        /// </summary>
        public bool EsMomentoDeBackup()
        {
            var empresa = _empresaRepository.Obtener();
            if (empresa == null || !empresa.BackupActivo || string.IsNullOrWhiteSpace(empresa.FtpServidor))
                return false;
            if (!TimeSpan.TryParseExact(empresa.BackupHora, @"hh\:mm", CultureInfo.InvariantCulture, out var hora))
                return false;

            DateTime ahora = DateTime.Now;
            DateTime momento = ahora.Date + hora;
            // With BackupHora "03:00", a check at 09:00 whose last backup was at 03:05 yesterday
            // returns true. After a backup today, UltimoBackup is not below today's 03:00, so it
            // returns false until the next day's slot.
            return ahora >= momento && (empresa.UltimoBackup == null || empresa.UltimoBackup < momento);
        }

        /// <summary>
        /// Copies the database with SQLite's backup API (consistent even while it is in use),
        /// uploads the copy and only then records the backup time.
        /// </summary>
        public async Task<(bool exito, string mensaje)> RealizarBackupAsync()
        {
            var empresa = _empresaRepository.Obtener();
            if (empresa == null || string.IsNullOrWhiteSpace(empresa.FtpServidor))
                return (false, "No hay servidor FTP configurado.");

            DateTime ahora = DateTime.Now;
            string nombre = $"{Path.GetFileNameWithoutExtension(DatabaseConfig.RutaBaseDatos)}_{ahora:yyyyMMdd_HHmmss}.db";
            string copia = Path.Combine(Path.GetTempPath(), nombre);
            try
            {
                // Pooling is off so that closing the connection releases the temporary file before
                // it is uploaded and deleted.
                var destino = new SqliteConnectionStringBuilder { DataSource = copia, Pooling = false }.ToString();
                using (var conOrigen = new SqliteConnection(DatabaseConfig.ConnectionString))
                using (var conDestino = new SqliteConnection(destino))
                {
                    conOrigen.Open();
                    conDestino.Open();
                    conOrigen.BackupDatabase(conDestino);
                }

                // Surrounding slashes are removed, so "/copias/" places the file under "copias/"
                // and "/" places it at the root.
                string ruta = (empresa.FtpRutaRemota ?? "").Trim().Trim('/');
                var uri = new UriBuilder("ftp", empresa.FtpServidor.Trim(), empresa.FtpPuerto,
                    (ruta.Length > 0 ? ruta + "/" : "") + nombre).Uri;
                var request = (FtpWebRequest)WebRequest.Create(uri);
                request.Method = WebRequestMethods.Ftp.UploadFile;
                request.Credentials = new NetworkCredential(empresa.FtpUsuario, empresa.FtpPassword);
                request.UseBinary = true;

                using (var archivo = File.OpenRead(copia))
                using (var flujo = await request.GetRequestStreamAsync())
                {
                    await archivo.CopyToAsync(flujo);
                }
                using (var respuesta = (FtpWebResponse)await request.GetResponseAsync())
                {
                    // The time is recorded only after the server has answered the upload, and it
                    // is the start time of the backup, not the end.
                    _empresaRepository.ActualizarUltimoBackup(ahora);
                    return (true, $"Copia {nombre} subida a {empresa.FtpServidor}: {respuesta.StatusDescription?.Trim()}");
                }
            }
            catch (Exception ex)
            {
                return (false, $"Error en la copia de seguridad: {ex.Message}");
            }
            finally
            {
                // The temporary copy is removed on success and on failure, and errors while
                // deleting it are ignored.
                try { File.Delete(copia); } catch { }
            }
        }
    }
}
