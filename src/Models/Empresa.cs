/*
 * Holds in one object the company's fiscal and contact details, its ticket and report printers,
 * the terminal number and the FTP backup settings, each with a default value.
 */
namespace POS_Sistema.Models
{
    /// <summary>
    /// Datos de la empresa, del terminal y de la copia de seguridad FTP (una sola fila)
    /// </summary>
    public class Empresa
    {
        public int Id { get; set; }
        public string CIF { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Direccion { get; set; } = string.Empty;
        public string Localidad { get; set; } = string.Empty;
        public string Provincia { get; set; } = string.Empty;
        public string CodigoPostal { get; set; } = string.Empty;
        public string Telefono { get; set; } = string.Empty;
        public string CorreoElectronico { get; set; } = string.Empty;
        public string ImpresoraTickets { get; set; } = string.Empty;
        public string ImpresoraInformes { get; set; } = string.Empty;
        public int NumeroTerminal { get; set; } = 1;

        // Copia de seguridad por FTP
        public string FtpServidor { get; set; } = string.Empty;
        public int FtpPuerto { get; set; } = 21;
        public string FtpUsuario { get; set; } = string.Empty;
        public string FtpPassword { get; set; } = string.Empty;
        public string FtpRutaRemota { get; set; } = "/";
        /// <summary>
        /// BackupService accepts only the exact hh:mm form, such as "03:00"; any other text means
        /// the scheduled backup never becomes due.
        /// </summary>
        public string BackupHora { get; set; } = "03:00";
        public bool BackupActivo { get; set; }
        /// <summary>
        /// Null means no backup has been recorded yet, so BackupService treats today's slot as due
        /// once its hour has passed.
        /// </summary>
        public DateTime? UltimoBackup { get; set; }
    }
}
