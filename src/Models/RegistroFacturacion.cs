/*
 * Data models for VeriFactu billing records and for the VeriFactu settings. Neither class has any
 * logic; the values are filled in and read elsewhere.
 */
using POS_Sistema.Services;
using System.Text.Json;

namespace POS_Sistema.Models
{
    /// <summary>
    /// Registro de facturación generado para VeriFactu
    /// </summary>
    public class RegistroFacturacion
    {
        public int Id { get; set; }
        public int VentaId { get; set; }

        // === DATOS DEL EMISOR ===
        public string NifEmisor { get; set; } = string.Empty;
        public string NombreEmisor { get; set; } = string.Empty;

        // === DATOS DE LA FACTURA ===
        public string SerieFactura { get; set; } = string.Empty;
        public string NumeroFactura { get; set; } = string.Empty;
        public DateTime FechaExpedicion { get; set; }
        /// <summary>
        /// New records default to type F2 unless it is set explicitly.
        /// </summary>
        public TipoFacturaVeriFactu TipoFactura { get; set; } = TipoFacturaVeriFactu.F2;
        public string? TipoRectificativa { get; set; }
        public string? NifFacturaRectificada { get; set; }
        public string? NumSerieFacturaRectificada { get; set; }
        public DateTime? FechaFacturaRectificada { get; set; }

        // === IMPORTES ===
        public string CodigoImpuesto { get; set; } = "01"; // IVA
        public decimal TipoImpositivo { get; set; }
        public decimal BaseImponible { get; set; }
        public decimal CuotaRepercutida { get; set; }
        /// <summary>
        /// Each amount is stored as given; nothing in this class checks it against the other
        /// totals.
        /// </summary>
        public decimal CuotaTotal { get; set; }
        public decimal ImporteTotal { get; set; }
        
        // Clave de régimen IVA (01 = General)
        public string ClaveRegimenIva { get; set; } = "01";
        
        // Desglose de IVA por tipo (para facturas con múltiples tipos)
        public List<DesgloseIva> DesgloseIvaList { get; set; } = new List<DesgloseIva>();
        
        // Serializado como JSON para almacenar en BD
        public string? DesgloseIvaJson { get; set; }

        // === DATOS DEL DESTINATARIO ===
        public string? NifDestinatario { get; set; }
        public string? NombreDestinatario { get; set; }

        // === DATOS TÉCNICOS ===
        public DateTime FechaHoraGeneracion { get; set; }
        /// <summary>
        /// Fixed default offset, not taken from the system time zone.
        /// </summary>
        public string HusoHorario { get; set; } = "+01:00";

        // === CADENA DE HABILITACIÓN ===
        public bool EsPrimerRegistro { get; set; }
        /// <summary>
        /// These fields describe the previous record in the chain and are meant to be left null
        /// when EsPrimerRegistro is true.
        /// </summary>
        public string? NifEmisorAnterior { get; set; }
        public string? NumeroFacturaAnterior { get; set; }
        public DateTime? FechaExpedicionAnterior { get; set; }
        /// <summary>
        /// Starts empty; nothing in this class computes it.
        /// </summary>
        public string Huella { get; set; } = string.Empty;
        public string HuellaAnterior { get; set; } = string.Empty;

        // === IDENTIFICACIÓN DEL PRODUCTOR ===
        public string NifProductor { get; set; } = string.Empty;
        public string NombreSistema { get; set; } = "POS_Sistema";
        /// <summary>
        /// RegistroFacturacion and ConfiguracionVeriFactu have the same defaults, but neither class
        /// copies values into the other.
        /// </summary>
        public string IdSistema { get; set; } = "POSSISTEMA01";
        public string VersionSistema { get; set; } = "1.0";
        public string NumeroInstalacion { get; set; } = "001";
        public bool ModoVeriFactu { get; set; } = true;

        // === CÓDIGO QR ===
        public string UrlQR { get; set; } = string.Empty;
        public string? ImagenQRBase64 { get; set; }

        // === ENVÍO A AEAT ===
        public bool RemitidoAEAT { get; set; } = false;
        public DateTime? FechaRemision { get; set; }
        public string? CodigoRespuestaAEAT { get; set; }
        public string? CodigoCSV { get; set; }
        public string? MensajeError { get; set; }

        // === DOCUMENTOS GENERADOS ===
        public string? XmlRespuestaAEAT { get; set; }
        public string? XmlGenerado { get; set; }

        // === AUDITORÍA ===
        public DateTime FechaCreacion { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Configuración del sistema VeriFactu
    /// </summary>
    public class ConfiguracionVeriFactu
    {
        public int Id { get; set; }
        /// <summary>
        /// VeriFactu is off until it is explicitly enabled.
        /// </summary>
        public bool Activo { get; set; } = false;
        
        // Datos del productor
        public string NifProductor { get; set; } = string.Empty;
        public string NombreProductor { get; set; } = string.Empty;
        public string NombreSistema { get; set; } = "POS_Sistema";
        public string IdSistema { get; set; } = "POSSISTEMA01";
        public string VersionSistema { get; set; } = "1.0";
        public string NumeroInstalacion { get; set; } = "001";
        
        // Modo de operación
        public bool ModoVeriFactu { get; set; } = true;
        /// <summary>
        /// The URL and EntornoPruebas are separate settings; changing one does not update the
        /// other.
        /// </summary>
        public string UrlServicioAEAT { get; set; } = "https://prewww2.aeat.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroFactEmitidas.wsdl";
        public bool EntornoPruebas { get; set; } = true;
        
        // Certificado digital
        public string RutaCertificado { get; set; } = string.Empty;
        public string PasswordCertificado { get; set; } = string.Empty;
        /// <summary>
        /// Stays null until it is set.
        /// </summary>
        public string? HuellaCertificado { get; set; }
        
        // Fechas
        public DateTime? FechaActivacion { get; set; }
    }
}
