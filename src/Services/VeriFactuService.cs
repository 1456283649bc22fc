using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using POS_Sistema.Data;
using POS_Sistema.Models;
using POS_Sistema.Services;
using QRCoder;

namespace POS_Sistema.Services
{
    /// <summary>
    /// Servicio principal para cumplimiento VeriFactu.
    /// Genera registros de facturación encadenados con hash SHA-256.
    /// </summary>
    public class VeriFactuService
    {
        private readonly RegistroFacturacionRepository _registroRepository;
        private readonly EmpresaRepository _empresaRepository;
        private readonly ConfiguracionVeriFactu _config;

        // URLs oficiales VeriFactu / No VeriFactu
        private const string URL_QR_VERIFACTU = "https://www2.agenciatributaria.gob.es/wlpl/TIKE-CONT/ValidarQR";
        private const string URL_QR_NO_VERIFACTU = "https://www2.agenciatributaria.gob.es/wlpl/TIKE-CONT/ComunicaQR";

        public VeriFactuService()
        {
            _registroRepository = new RegistroFacturacionRepository();
            _empresaRepository = new EmpresaRepository();
            // If no configuration is stored, a default instance is used, so EstaActivo is false
            // until something sets Activo.
            _config = _registroRepository.ObtenerConfiguracion() ?? new ConfiguracionVeriFactu();
        }

        /// <summary>
        /// Verifica si VeriFactu está activo en la configuración.
        /// </summary>
        public bool EstaActivo => _config.Activo;

        /// <summary>
        /// Genera un nuevo registro VeriFactu de tipo Alta (factura/rectificativa) y lo encadena con el anterior.
        /// </summary>
        public RegistroFacturacion GenerarRegistroAlta(Venta venta)
        {
            // The issuer NIF and name come from the company record and feed the hash, so a sale
            // cannot be registered without it.
            var empresa = _empresaRepository.Obtener();
            if (empresa == null)
                throw new InvalidOperationException("No hay datos de empresa configurados.");

            // Obtener el último registro para encadenar
            var ultimoRegistro = _registroRepository.ObtenerUltimoRegistro();

            // Determinar tipo de factura
            var tipoFactura = DeterminarTipoFactura(venta);
            
            // Calcular desglose por tipo impositivo
            var desgloses = CalcularDesglosesPorTipoIva(venta);
            
            // Totales
            var baseImponibleTotal = desgloses.Sum(d => d.BaseImponible);
            // Totals are summed from the per-rate breakdown, whose cuota is recomputed from the
            // rounded base, so they can differ by cents from the sale's own stored IVA total.
            var cuotaRepercutidaTotal = desgloses.Sum(d => d.CuotaRepercutida);
            var importeTotal = baseImponibleTotal + cuotaRepercutidaTotal;

            // Crear registro
            // Las rectificativas generadas por decisión del comerciante usan siempre TipoFactura R5.
            var registro = new RegistroFacturacion
            {
                VentaId = venta.Id,
                
                // Emisor (desde empresa)
                NifEmisor = empresa.CIF,
                NombreEmisor = empresa.Nombre,
                
                // Serie y número
                SerieFactura = ExtraerSerie(venta.NumeroTicket),
                NumeroFactura = ExtraerNumero(venta.NumeroTicket),
                FechaExpedicion = venta.Fecha.Date,
                
                // Tipo de factura (R5 para rectificativas, F2 para ordinarias)
                TipoFactura = tipoFactura,
                
                // Clave de impuesto
                CodigoImpuesto = "01", // IVA
                ClaveRegimenIva = "01", // Régimen general
                
                // Tipo impositivo principal (mayor base)
                TipoImpositivo = desgloses.FirstOrDefault()?.TipoImpositivo ?? 21m,
                
                // Importes
                BaseImponible = baseImponibleTotal,
                CuotaRepercutida = cuotaRepercutidaTotal,
                CuotaTotal = cuotaRepercutidaTotal,
                ImporteTotal = importeTotal,
                
                // Desglose
                DesgloseIvaList = desgloses,
                DesgloseIvaJson = System.Text.Json.JsonSerializer.Serialize(desgloses),
                
                // Destinatario
                NifDestinatario = venta.ClienteNIF,
                NombreDestinatario = venta.ClienteNombre,
                
                // Metadatos
                FechaHoraGeneracion = DateTime.Now,
                HusoHorario = ObtenerHusoHorario(),
                
                // Productor SIF
                NifProductor = _config.NifProductor,
                NombreSistema = _config.NombreSistema,
                IdSistema = _config.IdSistema,
                VersionSistema = _config.VersionSistema,
                NumeroInstalacion = _config.NumeroInstalacion,
                ModoVeriFactu = _config.ModoVeriFactu,

                FechaCreacion = DateTime.Now
            };

            // Si es rectificativa, añadir datos de referencia
            if (venta.EsRectificativo && !string.IsNullOrEmpty(venta.NumeroTicketOriginal))
            {
                // The rectified invoice always belongs to the same issuer, so its NIF is taken
                // from the current company.
                registro.TipoRectificativa = "I"; // Por diferencias (la más común)
                registro.NifFacturaRectificada = empresa.CIF;
                
                // Buscar la factura original en la tabla de registros para obtener su número VeriFactu real
                if (venta.TicketOriginalId.HasValue)
                {
                    var registroOriginal = _registroRepository.ObtenerPorVenta(venta.TicketOriginalId.Value);
                    if (registroOriginal != null)
                    {
                        // Usar el número de serie y fecha VeriFactu real de la original
                        registro.NumSerieFacturaRectificada = $"{registroOriginal.SerieFactura}{registroOriginal.NumeroFactura}";
                        registro.FechaFacturaRectificada = registroOriginal.FechaExpedicion;
                    }
                    else
                    {
                        // Fallback: usar el del ticket original
                        var serieOriginal = ExtraerSerie(venta.NumeroTicketOriginal);
                        var numeroOriginal = ExtraerNumero(venta.NumeroTicketOriginal);
                        registro.NumSerieFacturaRectificada = $"{serieOriginal}{numeroOriginal}";
                        // When the original record is not found, the date is the rectifying sale's
                        // own date, not the original invoice's.
                        registro.FechaFacturaRectificada = venta.Fecha.Date; // Aproximación
                    }
                }
                else
                {
                    // Fallback: usar el del ticket original sin ID
                    var serieOriginal = ExtraerSerie(venta.NumeroTicketOriginal);
                    var numeroOriginal = ExtraerNumero(venta.NumeroTicketOriginal);
                    registro.NumSerieFacturaRectificada = $"{serieOriginal}{numeroOriginal}";
                    registro.FechaFacturaRectificada = venta.Fecha.Date; // Aproximación
                }
            }

            // Encadenamiento
            if (ultimoRegistro != null)
            {
                registro.EsPrimerRegistro = false;
                registro.NifEmisorAnterior = ultimoRegistro.NifEmisor;
                registro.NumeroFacturaAnterior = $"{ultimoRegistro.SerieFactura}-{ultimoRegistro.NumeroFactura}";
                registro.FechaExpedicionAnterior = ultimoRegistro.FechaExpedicion;
                // Only the first 64 characters of the previous fingerprint are carried over, which
                // is exactly one SHA-256 hex string; VerificarCadenaCompleta applies the same cut,
                // so the two must stay in step.
                registro.HuellaAnterior = ultimoRegistro.Huella.Length >= 64 
                    ? ultimoRegistro.Huella.Substring(0, 64) 
                    : ultimoRegistro.Huella;
            }
            else
            {
                registro.EsPrimerRegistro = true;
                // The first record in the chain hashes with an empty Huella value.
                registro.HuellaAnterior = string.Empty;
            }

            // Calcular hash
            registro.Huella = CalcularHashRegistroAlta(registro);

            // Generar URL y QR
            registro.UrlQR = GenerarUrlQR(registro);
            registro.ImagenQRBase64 = GenerarImagenQRBase64(registro.UrlQR);

            return registro;
        }

        /// <summary>
        /// Genera un registro VeriFactu de tipo Anulación (baja).
        /// </summary>
        public RegistroFacturacion GenerarRegistroAnulacion(RegistroFacturacion registroOriginal)
        {
            // A cancellation takes its own place in the chain, linked to the latest record rather
            // than to the invoice it cancels.
            var ultimoRegistro = _registroRepository.ObtenerUltimoRegistro();

            var registro = new RegistroFacturacion
            {
                VentaId = registroOriginal.VentaId,
                NifEmisor = registroOriginal.NifEmisor,
                NombreEmisor = registroOriginal.NombreEmisor,
                SerieFactura = registroOriginal.SerieFactura,
                NumeroFactura = registroOriginal.NumeroFactura,
                FechaExpedicion = registroOriginal.FechaExpedicion,
                TipoFactura = registroOriginal.TipoFactura,
                ImporteTotal = registroOriginal.ImporteTotal,
                
                FechaHoraGeneracion = DateTime.Now,
                HusoHorario = ObtenerHusoHorario(),
                
                NifProductor = _config.NifProductor,
                NombreSistema = _config.NombreSistema,
                IdSistema = _config.IdSistema,
                VersionSistema = _config.VersionSistema,
                NumeroInstalacion = _config.NumeroInstalacion,
                ModoVeriFactu = _config.ModoVeriFactu,

                FechaCreacion = DateTime.Now
            };

            // Encadenamiento
            if (ultimoRegistro != null)
            {
                registro.EsPrimerRegistro = false;
                registro.NifEmisorAnterior = ultimoRegistro.NifEmisor;
                registro.NumeroFacturaAnterior = $"{ultimoRegistro.SerieFactura}-{ultimoRegistro.NumeroFactura}";
                registro.FechaExpedicionAnterior = ultimoRegistro.FechaExpedicion;
                registro.HuellaAnterior = ultimoRegistro.Huella.Length >= 64 
                    ? ultimoRegistro.Huella.Substring(0, 64) 
                    : ultimoRegistro.Huella;
            }

            // Calcular hash
            registro.Huella = CalcularHashRegistroAnulacion(registro);

            return registro;
        }

        /// <summary>
        /// Calcula el hash SHA-256 de un registro de ALTA según especificaciones VeriFactu.
        /// Cadena: IDEmisorFactura=XXX&NumSerieFactura=XXX&FechaExpedicionFactura=XXX&
        ///         TipoFactura=XX&CuotaTotal=XX.XX&ImporteTotal=XX.XX&
        ///         Huella=XXX&FechaHoraHusoGenRegistro=XXX
        /// </summary>
        public string CalcularHashRegistroAlta(RegistroFacturacion registro)
        {
            var sb = new StringBuilder();

            sb.Append("IDEmisorFactura=");
            sb.Append(NormalizarCampo(registro.NifEmisor));
            sb.Append("&");

            sb.Append("NumSerieFactura=");
            sb.Append(NormalizarCampo(registro.SerieFactura));
            // Serie and number are concatenated with no separator, so "A"+"12" and "A1"+"2"
            // produce the same field.
            sb.Append(NormalizarCampo(registro.NumeroFactura));
            sb.Append("&");

            sb.Append("FechaExpedicionFactura=");
            // The issue date uses day-month-year, while the generation timestamp below uses ISO
            // order; changing either changes every fingerprint.
            sb.Append(registro.FechaExpedicion.ToString("dd-MM-yyyy"));
            sb.Append("&");

            sb.Append("TipoFactura=");
            // The enum's name, such as F2 or R5, goes into the string, so renaming enum members
            // changes the hash.
            sb.Append(registro.TipoFactura.ToString());
            sb.Append("&");

            sb.Append("CuotaTotal=");
            sb.Append(FormatearImporte(registro.CuotaTotal));
            sb.Append("&");

            sb.Append("ImporteTotal=");
            sb.Append(FormatearImporte(registro.ImporteTotal));
            sb.Append("&");

            sb.Append("Huella=");
            // The previous fingerprint is appended as stored, without normalisation, so its letter
            // case counts.
            sb.Append(registro.HuellaAnterior ?? "");
            sb.Append("&");

            sb.Append("FechaHoraHusoGenRegistro=");
            sb.Append(registro.FechaHoraGeneracion.ToString("yyyy-MM-ddTHH:mm:ss"));
            // The offset from ObtenerHusoHorario is appended directly to the seconds, for example
            // 2024-05-01T10:30:00+02:00 as the format result followed by "+02:00".
            sb.Append(registro.HusoHorario);

            return CalcularSHA256(sb.ToString());
        }

        /// <summary>
        /// Calcula el hash SHA-256 de un registro de ANULACIÓN según especificaciones VeriFactu.
        /// Cadena: IDEmisorFactura=XXX&NumSerieFactura=XXX&FechaExpedicionFactura=XXX&
        ///         Huella=XXX&FechaHoraHusoGenRegistro=XXX
        /// </summary>
        public string CalcularHashRegistroAnulacion(RegistroFacturacion registro)
        {
            var sb = new StringBuilder();

            sb.Append("IDEmisorFactura=");
            sb.Append(NormalizarCampo(registro.NifEmisor));
            sb.Append("&");

            sb.Append("NumSerieFactura=");
            sb.Append(NormalizarCampo(registro.SerieFactura));
            sb.Append(NormalizarCampo(registro.NumeroFactura));
            sb.Append("&");

            sb.Append("FechaExpedicionFactura=");
            sb.Append(registro.FechaExpedicion.ToString("dd-MM-yyyy"));
            sb.Append("&");

            sb.Append("Huella=");
            sb.Append(registro.HuellaAnterior ?? "");
            sb.Append("&");

            sb.Append("FechaHoraHusoGenRegistro=");
            sb.Append(registro.FechaHoraGeneracion.ToString("yyyy-MM-ddTHH:mm:ss"));
            sb.Append(registro.HusoHorario);

            return CalcularSHA256(sb.ToString());
        }

        /// <summary>
        /// Calcula el hash SHA-256 de una cadena y devuelve el resultado en mayúsculas.
        /// </summary>
        private static string CalcularSHA256(string input)
        {
            var inputBytes = Encoding.UTF8.GetBytes(input);
            var hashBytes = SHA256.HashData(inputBytes);
            // Convert.ToHexString already produces uppercase, so the result is always 64 uppercase
            // hex characters.
            return Convert.ToHexString(hashBytes).ToUpperInvariant();
        }

        /// <summary>
        /// Genera la URL del QR según el modo (VeriFactu o No VeriFactu).
        /// Formato: https://www2.agenciatributaria.gob.es/wlpl/TIKE-CONT/ValidarQR?nif=...&numserie=...&fecha=...&importe=...
        /// </summary>
        public string GenerarUrlQR(RegistroFacturacion registro)
        {
            // The endpoint depends on the mode stored in the record, not on the current
            // configuration.
            var urlBase = registro.ModoVeriFactu ? URL_QR_VERIFACTU : URL_QR_NO_VERIFACTU;
            
            var nif = Uri.EscapeDataString(registro.NifEmisor);
            // The QR uses the same unseparated serie and number and the same date and amount
            // formats as the hash string, so the two stay consistent.
            var numSerie = Uri.EscapeDataString($"{registro.SerieFactura}{registro.NumeroFactura}");
            var fecha = Uri.EscapeDataString(registro.FechaExpedicion.ToString("dd-MM-yyyy"));
            var importe = Uri.EscapeDataString(FormatearImporte(registro.ImporteTotal));

            return $"{urlBase}?nif={nif}&numserie={numSerie}&fecha={fecha}&importe={importe}";
        }

        /// <summary>
        /// Genera la imagen del QR en formato Base64 PNG.
        /// </summary>
        public string GenerarImagenQRBase64(string url)
        {
            using var qrGenerator = new QRCodeGenerator();
            // ECC level Q lets the code be read with roughly a quarter of its modules damaged, at
            // the cost of a denser symbol.
            using var qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
            using var qrCode = new PngByteQRCode(qrCodeData);
            
            var qrBytes = qrCode.GetGraphic(pixelsPerModule: 5, drawQuietZones: true);
            return Convert.ToBase64String(qrBytes);
        }

        /// <summary>
        /// Genera la imagen del QR como Bitmap para impresión.
        /// </summary>
        public Bitmap GenerarImagenQR(string url, int tamano = 5)
        {
            using var qrGenerator = new QRCodeGenerator();
            using var qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
            using var qrCode = new PngByteQRCode(qrCodeData);
            
            var qrBytes = qrCode.GetGraphic(pixelsPerModule: tamano, drawQuietZones: true);
            // GDI+ expects the stream behind an image to stay open while the image is used, so it
            // is left to the Bitmap rather than disposed on return.
            var ms = new MemoryStream(qrBytes);
            return new Bitmap(ms);
        }

        /// <summary>
        /// Verifica la integridad de un registro comparando su hash con el calculado.
        /// </summary>
        public bool VerificarIntegridadRegistro(RegistroFacturacion registro)
        {
            // A cancellation record's hash omits the type and amounts, so a record matching the
            // Anulación formula is as sound as one matching the Alta formula.
            return string.Equals(registro.Huella, CalcularHashRegistroAlta(registro), StringComparison.OrdinalIgnoreCase)
                || string.Equals(registro.Huella, CalcularHashRegistroAnulacion(registro), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Verifica toda la cadena de registros para detectar manipulaciones.
        /// </summary>
        public List<(RegistroFacturacion Registro, string Problema)> VerificarCadenaCompleta()
        {
            var problemas = new List<(RegistroFacturacion, string)>();
            var registros = _registroRepository.ObtenerTodos();
            
            RegistroFacturacion? anterior = null;
            
            // The order of the chain is taken to be ascending Id, which assumes records are stored
            // in the order they were generated.
            foreach (var registro in registros.OrderBy(r => r.Id))
            {
                // Verificar hash del registro
                if (!VerificarIntegridadRegistro(registro))
                {
                    problemas.Add((registro, "Hash incorrecto"));
                }
                
                // Verificar encadenamiento
                if (anterior != null)
                {
                    var hashAnteriorEsperado = anterior.Huella.Length >= 64 
                        ? anterior.Huella.Substring(0, 64) 
                        : anterior.Huella;
                    
                    // The link is compared without regard to case, while the hash input itself
                    // uses the stored text as it is.
                    if (!string.Equals(registro.HuellaAnterior, hashAnteriorEsperado, StringComparison.OrdinalIgnoreCase))
                    {
                        problemas.Add((registro, "Encadenamiento roto con registro anterior"));
                    }
                }
                else if (!registro.EsPrimerRegistro)
                {
                    problemas.Add((registro, "Marcado como no-primero pero no hay registro anterior"));
                }
                
                anterior = registro;
            }
            
            return problemas;
        }

        /// <summary>
        /// Calcula los desgloses de IVA por tipo impositivo.
        /// </summary>
        private static List<DesgloseIva> CalcularDesglosesPorTipoIva(Venta venta)
        {
            var desgloses = new List<DesgloseIva>();
            
            // Without lines, a single 21% breakdown is built from the sale's stored totals,
            // whatever rates were actually applied.
            if (venta.Lineas == null || venta.Lineas.Count == 0)
            {
                // Desglose basado en los totales de la venta
                return new List<DesgloseIva>
                {
                    new DesgloseIva
                    {
                        TipoImpositivo = 21m, // Tipo general por defecto
                        BaseImponible = venta.TotalBase,
                        CuotaRepercutida = venta.TotalIva
                    }
                };
            }

            // Agrupar por tipo impositivo
            var agrupado = venta.Lineas.GroupBy(l => l.PorcentajeIva);
            
            // Rates are in descending order, so the record's main TipoImpositivo is the highest
            // rate, not necessarily the one with the largest base.
            foreach (var grupo in agrupado.OrderByDescending(g => g.Key))
            {
                var tipoImpositivo = grupo.Key;
                var baseImponible = Math.Round(grupo.Sum(l => l.ImporteBase), 2, MidpointRounding.ToEven);
                // Banker's rounding on the rounded base, for example base 10.25 at 10% gives 1.025
                // and rounds to 1.02.
                var cuota = Math.Round(baseImponible * tipoImpositivo / 100m, 2, MidpointRounding.ToEven);
                
                desgloses.Add(new DesgloseIva
                {
                    CodigoImpuesto = "01",
                    ClaveRegimen = "01",
                    CalificacionOperacion = "S1",
                    TipoImpositivo = tipoImpositivo,
                    BaseImponible = baseImponible,
                    CuotaRepercutida = cuota
                });
            }
            
            return desgloses;
        }

        /// <summary>
        /// Determina el tipo de factura VeriFactu según la venta.
        /// </summary>
        private static TipoFacturaVeriFactu DeterminarTipoFactura(Venta venta)
        {
            if (venta.EsRectificativo)
            {
                // Todas las rectificativas comerciales (electivas o por devolución) son tipo R5.
                return TipoFacturaVeriFactu.R5;
            }
            
            // Factura ordinaria normal
            return TipoFacturaVeriFactu.F2;
        }

        /// <summary>
        /// Extrae la parte de serie de un número de ticket (antes del guion).
        /// </summary>
        private static string ExtraerSerie(string? numeroTicket)
        {
            if (string.IsNullOrEmpty(numeroTicket)) return "";
            
            var partes = numeroTicket.Split('-');
            // Only the first hyphen split matters; "A-12-3" gives serie "A" and number "12", and a
            // ticket without a hyphen has an empty serie.
            return partes.Length > 1 ? partes[0] : "";
        }

        /// <summary>
        /// Extrae la parte numérica de un número de ticket (después del guion).
        /// </summary>
        private static string ExtraerNumero(string? numeroTicket)
        {
            if (string.IsNullOrEmpty(numeroTicket)) return "";
            
            var partes = numeroTicket.Split('-');
            return partes.Length > 1 ? partes[1] : numeroTicket;
        }

        /// <summary>
        /// Obtiene el huso horario actual en formato VeriFactu (+HH:mm).
        /// </summary>
        private static string ObtenerHusoHorario()
        {
            var offset = DateTimeOffset.Now.Offset;
            var signo = offset >= TimeSpan.Zero ? "+" : "-";
            // Hours and minutes are taken as absolute values with the sign added once, so -03:30
            // is written as "-03:30" and not "-03:-30".
            return $"{signo}{Math.Abs(offset.Hours):00}:{Math.Abs(offset.Minutes):00}";
        }

        /// <summary>
        /// Normaliza un campo para la cadena de hash (trim y mayúsculas).
        /// </summary>
        private static string NormalizarCampo(string? valor)
        {
            // Null becomes an empty string, so a missing NIF still hashes rather than throwing.
            return (valor ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Formatea un importe con 2 decimales según especificaciones VeriFactu.
        /// </summary>
        private static string FormatearImporte(decimal importe)
        {
            // The invariant culture forces a dot as the decimal separator regardless of the
            // Spanish locale; -5 gives "-5.00".
            return importe.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Obtiene la configuración actual de VeriFactu.
        /// </summary>
        public ConfiguracionVeriFactu ObtenerConfiguracion() => _config;

        /// <summary>
        /// Guarda la configuración de VeriFactu.
        /// </summary>
        public void GuardarConfiguracion(ConfiguracionVeriFactu config)
        {
            _registroRepository.GuardarConfiguracion(config);
        }

        /// <summary>
        /// Activa VeriFactu y registra la fecha de activación.
        /// </summary>
        public void ActivarVeriFactu()
        {
            _config.Activo = true;
            _config.FechaActivacion = DateTime.Now;
            // Only the cached configuration is changed and saved; an instance passed to
            // GuardarConfiguracion does not replace _config.
            _registroRepository.GuardarConfiguracion(_config);
        }
    }
}
