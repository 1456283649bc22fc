/*
 * Prints a narrow receipt for a sale on a ticket printer, optionally ending with a QR code taken
 * from a billing record, and then sends a fixed byte sequence to the same printer. ImprimirTicket
 * stores the sale, change and record in fields, loads the company, configures the printer and
 * paper, and prints on a worker thread. The PrintPage handler then draws everything from those
 * fields at fixed coordinates. ImprimirTicketConVeriFactu only forwards to ImprimirTicket with a
 * required record. After a successful print the byte sequence is sent, and the document is
 * disposed whether printing succeeded or failed.
 */
using POS_Sistema.Models;
using POS_Sistema.Data;
using System.Drawing;
using System.Drawing.Printing;

namespace POS_Sistema.Services
{
    public class ImpresionTicketService
    {
        /// <summary>
        /// _venta, _empresa and _cambio are written by ImprimirTicket before printing starts and
        /// are only read by the handler afterwards.
        /// </summary>
        private Venta _venta;
        private Empresa _empresa;
        /// <summary>
        /// The change is shown only for cash payments; the received amount comes from the sale
        /// itself.
        /// </summary>
        private decimal _cambio;
        /// <summary>
        /// Set by every ImprimirTicket call: a plain ticket leaves it null, so it never prints the
        /// QR of an earlier ticket from the same instance.
        /// </summary>
        private RegistroFacturacion? _registroVeriFactu;
        private readonly Font _fuenteNormal;
        private readonly Font _fuenteNegrita;
        private readonly Font _fuentePequena;
        private readonly Font _fuenteGrande;

        /// <summary>
        /// Every font is the monospaced Consolas, so each 40-character dash or equals separator
        /// always takes the same width.
        /// </summary>
        public ImpresionTicketService()
        {
            _fuenteNormal = new Font("Consolas", 9);
            _fuenteNegrita = new Font("Consolas", 9, FontStyle.Bold);
            _fuentePequena = new Font("Consolas", 8);
            _fuenteGrande = new Font("Consolas", 12, FontStyle.Bold);
        }

        /// <summary>
        /// Returns as soon as the print task is queued. The registro parameter defaults to null,
        /// which prints the ticket without the QR section.
        /// </summary>
        public void ImprimirTicket(Venta venta, decimal cambio, RegistroFacturacion? registro = null)
        {
            _venta = venta;
            _cambio = cambio;
            _registroVeriFactu = registro;
            
            var empresaRepo = new EmpresaRepository();
            _empresa = empresaRepo.Obtener();

            // An empty name leaves the system default printer for the print job, but AbrirCajon
            // then returns without sending anything.
            string nombreImpresora = _empresa?.ImpresoraTickets ?? "";
            
            var printDoc = new PrintDocument();
            
            if (!string.IsNullOrEmpty(nombreImpresora))
            {
                printDoc.PrinterSettings.PrinterName = nombreImpresora;
            }

            // Width 280 is 2.8 in. The zero height is passed straight to the driver, leaving page
            // length to it, as ticket printers feed continuous roll paper.
            // Under Mono printing goes through CUPS, which takes the size literally: a zero height
            // gives an empty page, so there the roll is cut at 11 in.
            printDoc.DefaultPageSettings.PaperSize = new PaperSize("Ticket", 280, ImpresionMono.Activo ? 1100 : 0);
            // Runs on the finished page settings, before the handler is attached and the job
            // starts.
            ImpresionMono.AjustarUnidades(printDoc);
            printDoc.PrintPage += PrintDocument_PrintPage;

            // Ejecutar la impresión en segundo plano (Task) para evitar que la interfaz se congele 
            // mientras el sistema operativo (especialmente Windows 10/11 con spooler) prepara el documento.
            Task.Run(() =>
            {
                try
                {
                    printDoc.Print();
                    
                    // Runs only after Print returns without throwing; a failed print jumps to the
                    // catch, and the byte sequence is not sent.
                    AbrirCajon(nombreImpresora);
                }
                catch (Exception ex)
                {
                    // Si fallamos, mostramos el error en el hilo de la interfaz
                    var mainForm = Application.OpenForms[0];
                    mainForm?.BeginInvoke(new Action(() =>
                        MessageBox.Show($"Error al imprimir: {ex.Message}\n\nVerifique que la impresora esté configurada correctamente.", "Error de impresión", MessageBoxButtons.OK, MessageBoxIcon.Error)));
                }
                finally
                {
                    // The document is created per call and is not used once the task ends, so it
                    // is disposed here after both success and failure.
                    printDoc.Dispose();
                }
            });
        }

        public void ImprimirTicketConVeriFactu(Venta venta, decimal cambio, RegistroFacturacion registro)
        {
            // The registro goes in with the ticket, because the print handler reads it on the
            // worker thread.
            ImprimirTicket(venta, cambio, registro);
        }

        /// <summary>
        /// Layout uses fixed coordinates rather than MarginBounds: a 270-wide drawing area with its
        /// left edge at 5. Centered lines subtract the measured text width from 270 and halve the
        /// result, so a 120-wide name is drawn at x = 75. Centered lines advance y by their
        /// measured height, so they stack without overlap whatever the font metrics.
        /// </summary>
        private void PrintDocument_PrintPage(object sender, PrintPageEventArgs e)
        {
            if (e.Graphics == null) return;

            var g = e.Graphics;
            float y = 10;
            float anchoTicket = 270;
            float x = 5;

            // --- Cabecera Empresa ---
            if (_empresa != null)
            {
                // A null name is replaced by a placeholder, so the header always has a title line.
                string nombreEmpresa = _empresa.Nombre ?? "MI EMPRESA";
                SizeF sizeNombre = g.MeasureString(nombreEmpresa, _fuenteGrande);
                g.DrawString(nombreEmpresa, _fuenteGrande, Brushes.Black, (anchoTicket - sizeNombre.Width) / 2, y);
                y += sizeNombre.Height + 2;

                if (!string.IsNullOrEmpty(_empresa.Direccion))
                {
                    string dir = _empresa.Direccion;
                    SizeF sizeDir = g.MeasureString(dir, _fuentePequena);
                    g.DrawString(dir, _fuentePequena, Brushes.Black, (anchoTicket - sizeDir.Width) / 2, y);
                    y += sizeDir.Height;
                }

                // Trim removes the joining space, so when both parts are empty the line becomes
                // empty and is skipped, and with only one part present it carries no stray space.
                string lineaLocalidad = $"{_empresa.CodigoPostal} {_empresa.Localidad}".Trim();
                if (!string.IsNullOrEmpty(lineaLocalidad))
                {
                    SizeF sizeLoc = g.MeasureString(lineaLocalidad, _fuentePequena);
                    g.DrawString(lineaLocalidad, _fuentePequena, Brushes.Black, (anchoTicket - sizeLoc.Width) / 2, y);
                    y += sizeLoc.Height;
                }

                if (!string.IsNullOrEmpty(_empresa.CIF))
                {
                    string cif = $"CIF: {_empresa.CIF}";
                    SizeF sizeCif = g.MeasureString(cif, _fuentePequena);
                    g.DrawString(cif, _fuentePequena, Brushes.Black, (anchoTicket - sizeCif.Width) / 2, y);
                    y += sizeCif.Height;
                }

                if (!string.IsNullOrEmpty(_empresa.Telefono))
                {
                    string tel = $"Tel: {_empresa.Telefono}";
                    SizeF sizeTel = g.MeasureString(tel, _fuentePequena);
                    g.DrawString(tel, _fuentePequena, Brushes.Black, (anchoTicket - sizeTel.Width) / 2, y);
                    y += sizeTel.Height;
                }
            }

            y += 5;
            g.DrawString(new string('-', 40), _fuenteNormal, Brushes.Black, x, y);
            y += 15;

            // With no ticket number the whole title block is left out, and the two separators are
            // printed one after the other.
            if (!string.IsNullOrEmpty(_venta.NumeroTicket))
            {
                // A corrective invoice shows its own heading, its number and, when known, the
                // number it corrects. Any other ticket gets the simplified-invoice heading and its
                // number.
                if (_venta.EsRectificativo)
                {
                    string txtRect = "FACTURA RECTIFICATIVA";
                    SizeF sizeRect = g.MeasureString(txtRect, _fuenteNegrita);
                    g.DrawString(txtRect, _fuenteNegrita, Brushes.Black, (anchoTicket - sizeRect.Width) / 2, y);
                    y += sizeRect.Height + 2;

                    string txtNum = $"Nº: {_venta.NumeroTicket}";
                    SizeF sizeNum = g.MeasureString(txtNum, _fuenteGrande);
                    g.DrawString(txtNum, _fuenteGrande, Brushes.Black, (anchoTicket - sizeNum.Width) / 2, y);
                    y += sizeNum.Height + 2;

                    if (!string.IsNullOrEmpty(_venta.NumeroTicketOriginal))
                    {
                        string txtOrig = $"Rectifica al Nº: {_venta.NumeroTicketOriginal}";
                        SizeF sizeOrig = g.MeasureString(txtOrig, _fuenteNegrita);
                        g.DrawString(txtOrig, _fuenteNegrita, Brushes.Black, (anchoTicket - sizeOrig.Width) / 2, y);
                        y += sizeOrig.Height + 5;
                    }
                }
                else
                {
                    string txtTipo = "FACTURA SIMPLIFICADA";
                    SizeF sizeTipo = g.MeasureString(txtTipo, _fuenteNegrita);
                    g.DrawString(txtTipo, _fuenteNegrita, Brushes.Black, (anchoTicket - sizeTipo.Width) / 2, y);
                    y += sizeTipo.Height + 2;

                    string txtNum = $"Nº: {_venta.NumeroTicket}";
                    SizeF sizeNum = g.MeasureString(txtNum, _fuenteGrande);
                    g.DrawString(txtNum, _fuenteGrande, Brushes.Black, (anchoTicket - sizeNum.Width) / 2, y);
                    y += sizeNum.Height + 5;
                }
            }

            g.DrawString(new string('-', 40), _fuenteNormal, Brushes.Black, x, y);
            y += 15;

            string fechaStr = _venta.Fecha.ToString("dd/MM/yyyy HH:mm:ss");
            g.DrawString(fechaStr, _fuenteNormal, Brushes.Black, x, y);
            y += 15;

            // The customer name comes from the sale alone; a null name prints as just the label,
            // since interpolation turns null into an empty string.
            g.DrawString($"Cliente: {_venta.ClienteNombre}", _fuenteNormal, Brushes.Black, x, y);
            y += 15;

            if (!string.IsNullOrEmpty(_venta.ClienteNIF))
            {
                g.DrawString($"NIF: {_venta.ClienteNIF}", _fuenteNormal, Brushes.Black, x, y);
                y += 15;
            }

            // The column headers sit at 155 and 195 from the left edge, a few units left of the
            // values drawn at 160 and 200 in the loop.
            g.DrawString("Artículo", _fuenteNegrita, Brushes.Black, x, y);
            g.DrawString("Cant", _fuenteNegrita, Brushes.Black, x + 155, y);
            g.DrawString("Importe", _fuenteNegrita, Brushes.Black, x + 195, y);
            y += 15;

            foreach (var linea in _venta.Lineas)
            {
                // Descriptions are cut at 22 characters, with no ellipsis, so they end before the
                // quantity column.
                string desc = linea.DescripcionArticulo.Length > 22 
                    ? linea.DescripcionArticulo.Substring(0, 22) 
                    : linea.DescripcionArticulo;
                
                g.DrawString(desc, _fuenteNormal, Brushes.Black, x, y);
                // Whole quantities print without decimals and weighed ones with theirs, such as 2,5.
                g.DrawString(linea.Cantidad.ToString("#,0.###"), _fuenteNormal, Brushes.Black, x + 160, y);
                g.DrawString(linea.ImporteTotal.ToString("N2"), _fuenteNormal, Brushes.Black, x + 200, y);
                y += 15;
            }

            g.DrawString(new string('-', 40), _fuenteNormal, Brushes.Black, x, y);
            y += 15;

            g.DrawString("Base Imponible:", _fuenteNormal, Brushes.Black, x, y);
            g.DrawString($"{_venta.TotalBase:N2} €", _fuenteNormal, Brushes.Black, x + 185, y);
            y += 15;

            g.DrawString("IVA:", _fuenteNormal, Brushes.Black, x, y);
            g.DrawString($"{_venta.TotalIva:N2} €", _fuenteNormal, Brushes.Black, x + 185, y);
            y += 15;

            g.DrawString(new string('=', 40), _fuenteNormal, Brushes.Black, x, y);
            y += 15;

            g.DrawString("TOTAL:", _fuenteGrande, Brushes.Black, x, y);
            g.DrawString($"{_venta.Total:N2} €", _fuenteGrande, Brushes.Black, x + 170, y);
            y += 20;

            g.DrawString(new string('=', 40), _fuenteNormal, Brushes.Black, x, y);
            y += 15;

            g.DrawString($"Forma de pago: {_venta.FormaPago}", _fuenteNormal, Brushes.Black, x, y);
            y += 15;

            // The comparison is exact and case-sensitive; any other payment method text skips the
            // received and change lines.
            if (_venta.FormaPago == "Efectivo")
            {
                g.DrawString("Recibido:", _fuenteNormal, Brushes.Black, x, y);
                g.DrawString($"{_venta.ImporteRecibido:N2} €", _fuenteNormal, Brushes.Black, x + 185, y);
                y += 15;

                g.DrawString("Cambio:", _fuenteNegrita, Brushes.Black, x, y);
                g.DrawString($"{_cambio:N2} €", _fuenteNegrita, Brushes.Black, x + 185, y);
                y += 15;
            }

            y += 10;
            
            string agradecimiento = "¡Gracias por su compra!";
            SizeF sizeAgradecimiento = g.MeasureString(agradecimiento, _fuenteNegrita);
            g.DrawString(agradecimiento, _fuenteNegrita, Brushes.Black, (anchoTicket - sizeAgradecimiento.Width) / 2, y);
            y += sizeAgradecimiento.Height + 5;

            string disclaimer = "IVA Incluido";
            SizeF sizeDisclaimer = g.MeasureString(disclaimer, _fuentePequena);
            g.DrawString(disclaimer, _fuentePequena, Brushes.Black, (anchoTicket - sizeDisclaimer.Width) / 2, y);
            y += sizeDisclaimer.Height + 10;

            // The QR section is drawn only when a record was passed and it carries a non-empty
            // URL; otherwise the ticket ends after the VAT notice.
            if (_registroVeriFactu != null && !string.IsNullOrEmpty(_registroVeriFactu.UrlQR))
            {
                try
                {
                    var veriFactuService = new VeriFactuService();
                    // The bitmap is disposed as soon as it has been drawn. It is centered using
                    // its own width, and y moves below it by its height plus 5.
                    using (Bitmap imagenQR = veriFactuService.GenerarImagenQR(_registroVeriFactu.UrlQR, 3))
                    {
                        float xQR = (anchoTicket - imagenQR.Width) / 2;
                        g.DrawImage(imagenQR, xQR, y);
                        y += imagenQR.Height + 5;

                        // The three text lines under the code appear only when the record is
                        // flagged ModoVeriFactu; otherwise only the QR image is printed.
                        if (_registroVeriFactu.ModoVeriFactu)
                        {
                            string txtVeriFactu = "VERI*FACTU";
                            SizeF sizeVeriFactu = g.MeasureString(txtVeriFactu, _fuenteNegrita);
                            g.DrawString(txtVeriFactu, _fuenteNegrita, Brushes.Black, (anchoTicket - sizeVeriFactu.Width) / 2, y);
                            y += sizeVeriFactu.Height + 2;

                            string txtVerificable = "Factura verificable en la sede";
                            SizeF sizeVerificable = g.MeasureString(txtVerificable, _fuentePequena);
                            g.DrawString(txtVerificable, _fuentePequena, Brushes.Black, (anchoTicket - sizeVerificable.Width) / 2, y);
                            y += sizeVerificable.Height;

                            string txtSede = "electrónica de la AEAT";
                            SizeF sizeSede = g.MeasureString(txtSede, _fuentePequena);
                            g.DrawString(txtSede, _fuentePequena, Brushes.Black, (anchoTicket - sizeSede.Width) / 2, y);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while generating or drawing the QR is printed in red in its
                    // place, so the rest of the ticket still comes out.
                    string txtError = $"[Error QR: {ex.Message}]";
                    SizeF sizeError = g.MeasureString(txtError, _fuentePequena);
                    g.DrawString(txtError, _fuentePequena, Brushes.Red, (anchoTicket - sizeError.Width) / 2, y);
                    y += sizeError.Height;
                }
            }
            
            // The whole ticket is drawn as a single page.
            e.HasMorePages = false;
        }

        /// <summary>
        /// Sends a fixed byte sequence straight to the named printer, bypassing the PrintDocument.
        /// Nothing is sent when no printer name is configured, and any exception from the send is
        /// caught and discarded, so this step never surfaces as a print error.
        /// </summary>
        private void AbrirCajon(string nombreImpresora)
        {
            if (string.IsNullOrEmpty(nombreImpresora)) return;

            try
            {
                byte[] comandoCajon = { 0x1B, 0x70, 0x00, 0x19, 0xFA };
                RawPrinterHelper.SendBytesToPrinter(nombreImpresora, comandoCajon);
            }
            catch { }
        }
    }
}
