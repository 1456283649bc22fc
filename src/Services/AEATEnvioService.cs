/*
 * Sends one VERI*FACTU alta record to the AEAT SOAP service and stores the outcome.
 * EnviarRegistroAsync first runs ValidarConfiguracion, then builds the envelope with
 * GenerarXmlAlta and posts it with Publicar using the configured client certificate, retrying only
 * when no HTTP response arrives. It then reads the reply by local element names. An accepted reply
 * marks the record as remitted with its CSV, while exhausted retries, unreadable replies, faults
 * and rejections go through Fallo, which keeps the earlier remission state. Both paths write to
 * the repository and copy the same values onto the in-memory record.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using POS_Sistema.Data;
using POS_Sistema.Models;

namespace POS_Sistema.Services
{
    /// <summary>
    /// Resultado de la remisión de un registro a la AEAT.
    /// </summary>
    public class ResultadoEnvioAEAT
    {
        public bool Exito { get; set; }
        /// <summary>
        /// Set only on success, and it can still be null if the reply carries no CSV element.
        /// </summary>
        public string? CSV { get; set; }
        public string? MensajeError { get; set; }
    }

    /// <summary>
    /// Remite registros de alta VERI*FACTU al servicio SOAP de la AEAT (RegFactuSistemaFacturacion)
    /// con el certificado del obligado, y guarda el resultado en el registro.
    /// </summary>
    public class AEATEnvioService
    {
        private const string NS_SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string NS_LR = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroLR.xsd";
        private const string NS_SI = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/SuministroInformacion.xsd";
        /// <summary>
        /// Used as both Timeout and ReadWriteTimeout in Publicar, so each phase of a slow exchange
        /// is abandoned after 30 seconds.
        /// </summary>
        private const int TIMEOUT_MS = 30000;
        /// <summary>
        /// Counts only attempts that got no HTTP response; any reply, even an HTTP error, ends the
        /// loop.
        /// </summary>
        private const int INTENTOS = 3;

        private readonly RegistroFacturacionRepository _repository = new RegistroFacturacionRepository();
        private readonly ConfiguracionVeriFactu? _config;

        public AEATEnvioService()
        {
            // The configuration is read only once, here, so settings saved later are not seen by
            // an existing instance; a null result is reported by ValidarConfiguracion.
            _config = _repository.ObtenerConfiguracion();
        }

        /// <summary>
        /// Comprueba que hay configuración, URL del servicio y un certificado que abre con su contraseña.
        /// </summary>
        public (bool valido, string mensaje) ValidarConfiguracion()
        {
            if (_config == null)
                return (false, "No hay configuración VERI*FACTU guardada.");
            if (string.IsNullOrWhiteSpace(_config.UrlServicioAEAT))
                return (false, "No está configurada la URL del servicio de la AEAT.");
            if (string.IsNullOrWhiteSpace(_config.RutaCertificado))
                return (false, "No hay certificado digital configurado.");
            if (!File.Exists(_config.RutaCertificado))
                return (false, $"No se encuentra el fichero del certificado digital: {_config.RutaCertificado}");
            try
            {
                // The certificate is opened only to prove that the file and password work, and it
                // is disposed at once.
                using var certificado = CargarCertificado(_config);
            }
            catch (Exception ex)
            {
                return (false, $"No se puede abrir el certificado digital (compruebe la contraseña): {ex.Message}");
            }
            return (true, "Configuración correcta.");
        }

        /// <summary>
        /// Envía el registro a la AEAT y guarda el estado de remisión. Si la AEAT lo rechaza o no
        /// hay conexión, devuelve Exito false y el registro sigue pendiente.
        /// </summary>
        public async Task<ResultadoEnvioAEAT> EnviarRegistroAsync(RegistroFacturacion registro)
        {
            // An invalid configuration returns before anything is built or stored, so the record
            // is left as it was.
            var (valido, mensaje) = ValidarConfiguracion();
            if (!valido)
                return new ResultadoEnvioAEAT { Exito = false, MensajeError = mensaje };
            // ValidarConfiguracion returned true, so _config is not null at this point.
            var config = _config!;

            // DisableFormatting keeps the text exactly as sent, and this same string is stored
            // with the result.
            string xmlEnviado = GenerarXmlAlta(registro, config).ToString(SaveOptions.DisableFormatting);
            string? respuesta = null;
            string? errorConexion = null;

            // One certificate instance serves all attempts and is disposed after the loop.
            using (var certificado = CargarCertificado(config))
            {
                // The loop stops at the first non-null reply; a timeout followed by a reply means
                // two attempts.
                for (int intento = 1; intento <= INTENTOS && respuesta == null; intento++)
                {
                    try
                    {
                        respuesta = await Task.Run(() => Publicar(config.UrlServicioAEAT, xmlEnviado, certificado));
                    }
                    catch (WebException ex)
                    {
                        // Sin respuesta del servidor (caído, sin red o tiempo agotado): se reintenta.
                        errorConexion = ex.Message;
                        // Waits 1 s after the first failure and 2 s after the second, with no wait
                        // after the last attempt. Exceptions other than WebException are not
                        // caught here and leave the method.
                        if (intento < INTENTOS) await Task.Delay(1000 * intento);
                    }
                }
            }

            // No code is stored for a connection failure, and the message keeps the text of the
            // last WebException.
            if (respuesta == null)
                return Fallo(registro, null, $"No se pudo conectar con la AEAT tras {INTENTOS} intentos: {errorConexion}", null, xmlEnviado);

            XDocument doc;
            try
            {
                doc = XDocument.Parse(respuesta);
            }
            catch (XmlException)
            {
                return Fallo(registro, null, "La respuesta de la AEAT no es un XML válido.", respuesta, xmlEnviado);
            }

            // A SOAP Fault can arrive here because Publicar returns the body of HTTP error
            // responses instead of throwing.
            var fault = Valor(doc, "faultstring");
            if (fault != null)
                return Fallo(registro, "Fault", $"Error SOAP de la AEAT: {fault}", respuesta, xmlEnviado);

            var estadoEnvio = Valor(doc, "EstadoEnvio");
            var csv = Valor(doc, "CSV");
            // Only the first RespuestaLinea is read, which matches the single RegistroAlta that is
            // sent.
            var linea = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "RespuestaLinea");
            var estadoRegistro = linea != null ? Valor(linea, "EstadoRegistro") : null;
            var codigoError = linea != null ? Valor(linea, "CodigoErrorRegistro") : null;
            var descripcionError = linea != null ? Valor(linea, "DescripcionErrorRegistro") : null;

            // AceptadoConErrores counts as accepted, so the record is marked remitted and its
            // error code, if any, is stored as the code, with "code - description" as a warning.
            if (estadoRegistro == "Correcto" || estadoRegistro == "AceptadoConErrores")
            {
                var aviso = codigoError != null ? $"{codigoError} - {descripcionError}" : null;
                _repository.ActualizarEstadoRemision(registro.Id, true, codigoError ?? estadoRegistro, csv, aviso, respuesta, xmlEnviado);
                Copiar(registro, true, codigoError ?? estadoRegistro, csv, aviso, respuesta, xmlEnviado);
                return new ResultadoEnvioAEAT { Exito = true, CSV = csv };
            }

            var motivo = codigoError != null
                ? $"Registro rechazado por la AEAT ({codigoError}): {descripcionError}"
                : $"La AEAT no aceptó el envío (estado: {estadoEnvio ?? "desconocido"}).";
            // The stored code falls back from the line's error code to its EstadoRegistro and then
            // to EstadoEnvio, so a rejected envelope with no line stores EstadoEnvio.
            return Fallo(registro, codigoError ?? estadoRegistro ?? estadoEnvio, motivo, respuesta, xmlEnviado);
        }

        /// <summary>
        /// Guarda el error sin tocar la remisión anterior: un pendiente sigue pendiente y uno ya
        /// aceptado conserva su CSV.
        /// </summary>
        private ResultadoEnvioAEAT Fallo(RegistroFacturacion registro, string? codigo, string motivo, string? respuesta, string xmlEnviado)
        {
            // Passing the record's current RemitidoAEAT and CodigoCSV is what keeps an already
            // accepted record accepted after a failed resend.
            _repository.ActualizarEstadoRemision(registro.Id, registro.RemitidoAEAT, codigo, registro.CodigoCSV, motivo, respuesta, xmlEnviado);
            Copiar(registro, registro.RemitidoAEAT, codigo, registro.CodigoCSV, motivo, respuesta, xmlEnviado);
            return new ResultadoEnvioAEAT { Exito = false, MensajeError = motivo };
        }

        /// <summary>
        /// Mirrors ActualizarEstadoRemision onto the object so the caller sees the stored state;
        /// FechaRemision is set to the current time on failures too.
        /// </summary>
        private static void Copiar(RegistroFacturacion registro, bool remitido, string? codigo, string? csv, string? error, string? respuesta, string xmlEnviado)
        {
            registro.RemitidoAEAT = remitido;
            registro.FechaRemision = DateTime.Now;
            registro.CodigoRespuestaAEAT = codigo;
            registro.CodigoCSV = csv;
            registro.MensajeError = error;
            registro.XmlRespuestaAEAT = respuesta;
            registro.XmlGenerado = xmlEnviado;
        }

        private static X509Certificate2 CargarCertificado(ConfiguracionVeriFactu config)
        {
            // Opens the certificate file with its password; a wrong password throws, and
            // ValidarConfiguracion turns that into a message.
            return new X509Certificate2(config.RutaCertificado, config.PasswordCertificado);
        }

        /// <summary>
        /// POST síncrono (Timeout solo se aplica así); una respuesta HTTP de error con cuerpo
        /// (SOAP Fault) se devuelve como respuesta, sin reintento.
        /// </summary>
        private static string Publicar(string url, string xml, X509Certificate2 certificado)
        {
            var peticion = (HttpWebRequest)WebRequest.Create(url);
            peticion.Method = "POST";
            peticion.ContentType = "text/xml; charset=utf-8";
            // SOAPAction is sent as an empty quoted string.
            peticion.Headers.Add("SOAPAction", "\"\"");
            peticion.Timeout = TIMEOUT_MS;
            peticion.ReadWriteTimeout = TIMEOUT_MS;
            // The certificate is presented for TLS client authentication of the sender.
            peticion.ClientCertificates.Add(certificado);

            var datos = Encoding.UTF8.GetBytes(xml);
            // The length is the UTF-8 byte count, not the string length, and it must be set before
            // the body stream is opened.
            peticion.ContentLength = datos.Length;
            using (var flujo = peticion.GetRequestStream())
                flujo.Write(datos, 0, datos.Length);

            try
            {
                using var respuesta = peticion.GetResponse();
                return LeerCuerpo(respuesta);
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // An HTTP error that carries a body is returned as text, while WebExceptions
                // without a response propagate to the retry loop.
                using var respuesta = ex.Response;
                return LeerCuerpo(respuesta);
            }
        }

        private static string LeerCuerpo(WebResponse respuesta)
        {
            // The body is decoded as UTF-8 whatever charset the server declares.
            using var lector = new StreamReader(respuesta.GetResponseStream(), Encoding.UTF8);
            return lector.ReadToEnd();
        }

        private static string? Valor(XContainer contenedor, string nombre)
        {
            // Matches by local name in any namespace and returns the first match in document
            // order, or null; Value joins all text inside the element.
            return contenedor.Descendants().FirstOrDefault(e => e.Name.LocalName == nombre)?.Value;
        }

        /// <summary>
        /// Sobre SOAP RegFactuSistemaFacturacion con un RegistroAlta. Los campos de la huella llevan
        /// el mismo texto que VeriFactuService.CalcularHashRegistroAlta usa para calcularla.
        /// </summary>
        private static XDocument GenerarXmlAlta(RegistroFacturacion registro, ConfiguracionVeriFactu config)
        {
            // These namespaces are identifiers only; nothing is fetched from them.
            XNamespace soap = NS_SOAP, lr = NS_LR, si = NS_SI;

            // The invoice number is the normalized series and number joined with no separator, so
            // series "a " and number "15" give "A15". Dates use the dd-MM-yyyy format.
            var alta = new XElement(si + "RegistroAlta",
                new XElement(si + "IDVersion", "1.0"),
                new XElement(si + "IDFactura",
                    new XElement(si + "IDEmisorFactura", Normalizar(registro.NifEmisor)),
                    new XElement(si + "NumSerieFactura", Normalizar(registro.SerieFactura) + Normalizar(registro.NumeroFactura)),
                    new XElement(si + "FechaExpedicionFactura", registro.FechaExpedicion.ToString("dd-MM-yyyy"))),
                new XElement(si + "NombreRazonEmisor", registro.NombreEmisor),
                new XElement(si + "TipoFactura", registro.TipoFactura.ToString()));

            // The rectified-invoice block is added only when TipoRectificativa has text, and its
            // fields come from the stored rectified invoice.
            if (!string.IsNullOrEmpty(registro.TipoRectificativa))
            {
                alta.Add(new XElement(si + "TipoRectificativa", registro.TipoRectificativa),
                    new XElement(si + "FacturasRectificadas",
                        new XElement(si + "IDFacturaRectificada",
                            new XElement(si + "IDEmisorFactura", Normalizar(registro.NifFacturaRectificada)),
                            new XElement(si + "NumSerieFactura", registro.NumSerieFacturaRectificada),
                            new XElement(si + "FechaExpedicionFactura", registro.FechaFacturaRectificada?.ToString("dd-MM-yyyy")))));
            }

            // Encadenamiento holds PrimerRegistro "S" for the first record; otherwise it holds the
            // previous record's identification and hash, where a stored previous number "a-15"
            // becomes "A15". In FechaHoraHusoGenRegistro, HusoHorario is appended straight after
            // the seconds.
            alta.Add(
                new XElement(si + "DescripcionOperacion", registro.TipoRectificativa != null ? "Rectificación de venta" : "Venta"),
                new XElement(si + "Desglose", ObtenerDesglose(registro).Select(d =>
                    new XElement(si + "DetalleDesglose",
                        new XElement(si + "Impuesto", d.CodigoImpuesto),
                        new XElement(si + "ClaveRegimen", d.ClaveRegimen),
                        new XElement(si + "CalificacionOperacion", d.CalificacionOperacion),
                        new XElement(si + "TipoImpositivo", Importe(d.TipoImpositivo)),
                        new XElement(si + "BaseImponibleOimporteNoSujeto", Importe(d.BaseImponible)),
                        new XElement(si + "CuotaRepercutida", Importe(d.CuotaRepercutida))))),
                new XElement(si + "CuotaTotal", Importe(registro.CuotaTotal)),
                new XElement(si + "ImporteTotal", Importe(registro.ImporteTotal)),
                new XElement(si + "Encadenamiento", registro.EsPrimerRegistro
                    ? new XElement(si + "PrimerRegistro", "S")
                    : new XElement(si + "RegistroAnterior",
                        new XElement(si + "IDEmisorFactura", Normalizar(registro.NifEmisorAnterior)),
                        // NumeroFacturaAnterior se guarda como "serie-número"; la AEAT identifica la
                        // factura por serie y número juntos, como en NumSerieFactura.
                        new XElement(si + "NumSerieFactura", Normalizar(registro.NumeroFacturaAnterior).Replace("-", "")),
                        new XElement(si + "FechaExpedicionFactura", registro.FechaExpedicionAnterior?.ToString("dd-MM-yyyy")),
                        new XElement(si + "Huella", registro.HuellaAnterior))),
                new XElement(si + "SistemaInformatico",
                    new XElement(si + "NombreRazon", config.NombreProductor),
                    new XElement(si + "NIF", Normalizar(registro.NifProductor)),
                    new XElement(si + "NombreSistemaInformatico", registro.NombreSistema),
                    new XElement(si + "IdSistemaInformatico", registro.IdSistema),
                    new XElement(si + "Version", registro.VersionSistema),
                    new XElement(si + "NumeroInstalacion", registro.NumeroInstalacion),
                    new XElement(si + "TipoUsoPosibleSoloVerifactu", "N"),
                    new XElement(si + "TipoUsoPosibleMultiOT", "N"),
                    new XElement(si + "IndicadorMultiplesOT", "N")),
                new XElement(si + "FechaHoraHusoGenRegistro", registro.FechaHoraGeneracion.ToString("yyyy-MM-ddTHH:mm:ss") + registro.HusoHorario),
                new XElement(si + "TipoHuella", "01"),
                new XElement(si + "Huella", registro.Huella));

            // The root declares the prefixes soapenv, sum and sum1 for the three namespaces, so
            // the serialized elements use them. The header is empty, and Cabecera carries the
            // emitter's name and normalized NIF.
            return new XDocument(
                new XElement(soap + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "soapenv", NS_SOAP),
                    new XAttribute(XNamespace.Xmlns + "sum", NS_LR),
                    new XAttribute(XNamespace.Xmlns + "sum1", NS_SI),
                    new XElement(soap + "Header"),
                    new XElement(soap + "Body",
                        new XElement(lr + "RegFactuSistemaFacturacion",
                            new XElement(lr + "Cabecera",
                                new XElement(si + "ObligadoEmision",
                                    new XElement(si + "NombreRazon", registro.NombreEmisor),
                                    new XElement(si + "NIF", Normalizar(registro.NifEmisor)))),
                            new XElement(lr + "RegistroFactura", alta)))));
        }

        /// <summary>
        /// Desglose en memoria, o el guardado en JSON; los registros sin ninguno de los dos usan
        /// los importes del propio registro.
        /// </summary>
        private static List<DesgloseIva> ObtenerDesglose(RegistroFacturacion registro)
        {
            // Priority is the in-memory list, then the JSON copy, then a single line built from
            // the record's own totals.
            if (registro.DesgloseIvaList.Count > 0)
                return registro.DesgloseIvaList;
            if (!string.IsNullOrEmpty(registro.DesgloseIvaJson))
            {
                // Malformed JSON makes JsonSerializer throw, and that is not caught here; an empty
                // JSON list falls through to the single-line fallback.
                var lista = JsonSerializer.Deserialize<List<DesgloseIva>>(registro.DesgloseIvaJson!);
                if (lista != null && lista.Count > 0) return lista;
            }
            return new List<DesgloseIva>
            {
                new DesgloseIva
                {
                    CodigoImpuesto = registro.CodigoImpuesto,
                    ClaveRegimen = registro.ClaveRegimenIva,
                    TipoImpositivo = registro.TipoImpositivo,
                    BaseImponible = registro.BaseImponible,
                    CuotaRepercutida = registro.CuotaRepercutida
                }
            };
        }

        /// <summary>
        /// Null becomes an empty string, and " b12345678 " becomes "B12345678".
        /// </summary>
        private static string Normalizar(string? valor) => (valor ?? "").Trim().ToUpperInvariant();

        /// <summary>
        /// Invariant culture keeps a dot decimal and two places whatever the system culture, so
        /// 1234.5 gives "1234.50".
        /// </summary>
        private static string Importe(decimal importe) => importe.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
