/*
 * Lays out and prints a one-page A4 invoice for a sale, either straight to a printer or in a
 * maximized preview window. Both public methods first copy the sale and change into fields and
 * load the company and the sale's customer through repositories. The PrintPage handler reads only
 * these fields, so they must be set before the document prints. The handler walks a vertical
 * cursor down the page: each drawing helper takes the current y and returns the y below what it
 * drew, and the handler adds fixed gaps between sections. Fonts and colors are built once per
 * instance and shared by every page drawn.
 */
using POS_Sistema.Models;
using POS_Sistema.Data;
using System.Drawing;
using System.Drawing.Printing;

namespace POS_Sistema.Services
{
    public class ImpresionFacturaService
    {
        /// <summary>
        /// Sale being printed; each public method sets it and every drawing helper reads it.
        /// </summary>
        private Venta _venta;
        private Empresa _empresa;
        /// <summary>
        /// Customer record looked up by the sale's ClienteId; the drawing code tolerates null here
        /// and falls back to the name and NIF stored on the sale.
        /// </summary>
        private Cliente _cliente;
        private decimal _cambio;
        private readonly Font _fuenteTitulo;
        private readonly Font _fuenteSubtitulo;
        private readonly Font _fuenteNormal;
        private readonly Font _fuenteNegrita;
        private readonly Font _fuentePequena;
        private readonly Font _fuenteGrande;
        /// <summary>
        /// Dark tone used for the rule under the header, the invoice band, the table header bar and
        /// the total band.
        /// </summary>
        private readonly Color _colorPrimario = Color.FromArgb(44, 62, 80);
        /// <summary>
        /// Accent tone for section headings such as the customer and VAT breakdown titles and the
        /// closing thanks line.
        /// </summary>
        private readonly Color _colorSecundario = Color.FromArgb(52, 152, 219);
        /// <summary>
        /// Light tone that shades the customer box, alternate table rows and the totals box.
        /// </summary>
        private readonly Color _colorFondoClaro = Color.FromArgb(245, 247, 250);

        /// <summary>
        /// Builds the six Segoe UI fonts once, so every call and every page reuses them instead of
        /// creating fonts per string.
        /// </summary>
        public ImpresionFacturaService()
        {
            _fuenteTitulo = new Font("Segoe UI", 18, FontStyle.Bold);
            _fuenteSubtitulo = new Font("Segoe UI", 12, FontStyle.Bold);
            _fuenteNormal = new Font("Segoe UI", 10);
            _fuenteNegrita = new Font("Segoe UI", 10, FontStyle.Bold);
            _fuentePequena = new Font("Segoe UI", 8);
            _fuenteGrande = new Font("Segoe UI", 14, FontStyle.Bold);
        }

        /// <summary>
        /// Sends the invoice to the printer without blocking the caller. The method returns as soon
        /// as the print task is queued, and a print failure is reported later in a message box
        /// instead of being thrown to the caller.
        /// </summary>
        public void ImprimirFactura(Venta venta, decimal cambio)
        {
            _venta = venta;
            _cambio = cambio;
            
            // Company data supplies both the header text and the report printer name, so it has to
            // be loaded before the printer is chosen.
            var empresaRepo = new EmpresaRepository();
            _empresa = empresaRepo.Obtener();

            var clienteRepo = new ClienteRepository();
            _cliente = clienteRepo.ObtenerPorId(venta.ClienteId);

            // With no company row or no printer name the string stays empty, and the PrintDocument
            // keeps the system default printer.
            string nombreImpresora = _empresa?.ImpresoraInformes ?? "";
            
            var printDoc = new PrintDocument();
            
            if (!string.IsNullOrEmpty(nombreImpresora))
            {
                printDoc.PrinterSettings.PrinterName = nombreImpresora;
            }

            // PaperSize takes hundredths of an inch, so 827 by 1169 is 8.27 by 11.69 inches, the
            // A4 sheet. The margins of 50 are half an inch on each side and define the
            // MarginBounds the handler lays out within.
            printDoc.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169);
            printDoc.DefaultPageSettings.Margins = new Margins(50, 50, 50, 50);
            
            // Runs on the finished page settings, before the handler is attached and the job
            // starts.
            ImpresionMono.AjustarUnidades(printDoc);
            printDoc.PrintPage += PrintDocument_PrintPage;

            // Usar Task para no bloquear el hilo principal mientras el driver GDI+ de la impresora prepara el papel
            Task.Run(() =>
            {
                try
                {
                    printDoc.Print();
                }
                catch (Exception ex)
                {
                    // The exception is caught on the worker thread, so the message box is
                    // marshalled onto the first open form's UI thread through BeginInvoke instead
                    // of being shown from the task.
                    var mainForm = Application.OpenForms[0];
                    mainForm?.BeginInvoke(new Action(() =>
                        MessageBox.Show($"Error al imprimir factura: {ex.Message}", "Error de impresión", MessageBoxButtons.OK, MessageBoxIcon.Error)));
                }
            });
        }

        /// <summary>
        /// Shows the same layout in a modal preview, filling the fields the same way as
        /// ImprimirFactura. It blocks until the dialog closes, after which the using declarations
        /// dispose both the dialog and the document.
        /// </summary>
        public void MostrarVistaPrevia(Venta venta, decimal cambio)
        {
            _venta = venta;
            _cambio = cambio;

            var empresaRepo = new EmpresaRepository();
            _empresa = empresaRepo.Obtener();

            var clienteRepo = new ClienteRepository();
            _cliente = clienteRepo.ObtenerPorId(venta.ClienteId);

            // No printer name is set here, and the preview renders through the same PrintPage
            // handler that ImprimirFactura attaches.
            using var printDoc = new PrintDocument();
            printDoc.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169);
            printDoc.DefaultPageSettings.Margins = new Margins(50, 50, 50, 50);
            printDoc.PrintPage += PrintDocument_PrintPage;

            using var preview = new PrintPreviewDialog
            {
                Document = printDoc,
                WindowState = FormWindowState.Maximized
            };
            
            preview.ShowDialog();
        }

        private void PrintDocument_PrintPage(object sender, PrintPageEventArgs e)
        {
            // Without a Graphics there is nothing to draw on, so the page is left blank.
            if (e.Graphics == null) return;

            var g = e.Graphics;
            // Layout starts at the top-left of the margin box. With these A4 settings the box is
            // 727 units wide: 827 minus two margins of 50.
            float y = e.MarginBounds.Top;
            float anchoDisponible = e.MarginBounds.Width;
            float x = e.MarginBounds.Left;

            // Each helper returns the y just below its own content, and the constant added after
            // it is the blank gap before the next section. Resizing a section therefore only means
            // changing its own helper.
            y = DibujarCabeceraEmpresa(g, x, y, anchoDisponible);
            y += 10;

            g.DrawLine(new Pen(_colorPrimario, 2), x, y, x + anchoDisponible, y);
            y += 15;

            y = DibujarDatosFacturaYCliente(g, x, y, anchoDisponible);
            y += 20;

            y = DibujarLineasDetalle(g, x, y, anchoDisponible);
            y += 20;

            y = DibujarTotales(g, x, y, anchoDisponible);
            y += 30;

            DibujarPieFactura(g, x, y, anchoDisponible);

            // The whole invoice is drawn on a single page; content that runs past the bottom is
            // not carried onto another page.
            e.HasMorePages = false;
        }

        /// <summary>
        /// Draws the company name, tax id, address and locality, then the phone and email only when
        /// present. With both optional lines the block takes 30+18+18+18+15+15 = 114 units. With no
        /// company loaded, nothing is drawn and y comes back unchanged.
        /// </summary>
        private float DibujarCabeceraEmpresa(Graphics g, float x, float y, float ancho)
        {
            if (_empresa == null) return y;

            g.DrawString(_empresa.Nombre, _fuenteTitulo, new SolidBrush(_colorPrimario), x, y);
            y += 30;

            g.DrawString($"CIF: {_empresa.CIF}", _fuenteNormal, Brushes.Black, x, y);
            y += 18;

            // A missing address still takes its 18-unit line, so the locality line stays at the
            // same height.
            string direccion = _empresa.Direccion ?? "";
            g.DrawString(direccion, _fuenteNormal, Brushes.Black, x, y);
            y += 18;

            string lineaLocalidad = $"{_empresa.CodigoPostal} {_empresa.Localidad} ({_empresa.Provincia})";
            g.DrawString(lineaLocalidad, _fuenteNormal, Brushes.Black, x, y);
            y += 18;

            if (!string.IsNullOrEmpty(_empresa.Telefono))
            {
                g.DrawString($"Teléfono: {_empresa.Telefono}", _fuentePequena, Brushes.Gray, x, y);
                y += 15;
            }
            if (!string.IsNullOrEmpty(_empresa.CorreoElectronico))
            {
                g.DrawString($"Email: {_empresa.CorreoElectronico}", _fuentePequena, Brushes.Gray, x, y);
                y += 15;
            }

            return y;
        }

        /// <summary>
        /// Draws two blocks side by side from the same y: the customer box in the left half, and
        /// the invoice number, date and payment method in the right half. The return value is a
        /// fixed y + 110 rather than the height of either block, so the section takes the same
        /// space whatever customer data exists.
        /// </summary>
        private float DibujarDatosFacturaYCliente(Graphics g, float x, float y, float ancho)
        {
            float anchoMitad = ancho / 2;
            
            // The shaded box is 100 tall and stops 20 short of the midline, leaving a gap before
            // the dark band. With a 727-wide area the box is 343.5 wide and the band starts at x +
            // 363.5.
            g.FillRectangle(new SolidBrush(_colorFondoClaro), x, y, anchoMitad - 20, 100);
            
            float ySubBloque = y + 10;
            float xDatos = x + 10;
            
            g.DrawString("DATOS DEL CLIENTE", _fuenteNegrita, new SolidBrush(_colorSecundario), xDatos, ySubBloque);
            ySubBloque += 22;

            // The name falls back from the customer record to the name stored on the sale, and
            // then to a fixed cash-customer label, so a sale with no linked customer still shows a
            // name.
            string nombre = _cliente?.Nombre ?? _venta.ClienteNombre ?? "Cliente de Contado";
            g.DrawString(nombre, _fuenteNegrita, Brushes.Black, xDatos, ySubBloque);
            ySubBloque += 18;

            // The NIF uses the same fallback order, and its line is skipped entirely when neither
            // source has one.
            string nif = _cliente?.NIF ?? _venta.ClienteNIF ?? "";
            if (!string.IsNullOrEmpty(nif))
            {
                g.DrawString($"NIF/CIF: {nif}", _fuenteNormal, Brushes.Black, xDatos, ySubBloque);
                ySubBloque += 16;
            }

            if (_cliente != null)
            {
                if (!string.IsNullOrEmpty(_cliente.Direccion))
                {
                    g.DrawString(_cliente.Direccion, _fuentePequena, Brushes.Black, xDatos, ySubBloque);
                    ySubBloque += 14;
                }
                
                // Builds 'postcode town (province)' from whichever parts exist. With no postcode,
                // for example, the text starts directly with the town and no leading space.
                string ubicacion = "";
                if (!string.IsNullOrEmpty(_cliente.CodigoPostal)) ubicacion += $"{_cliente.CodigoPostal} ";
                if (!string.IsNullOrEmpty(_cliente.Poblacion)) ubicacion += $"{_cliente.Poblacion}";
                if (!string.IsNullOrEmpty(_cliente.Provincia)) ubicacion += $" ({_cliente.Provincia})";
                
                if (!string.IsNullOrEmpty(ubicacion))
                {
                    g.DrawString(ubicacion, _fuentePequena, Brushes.Black, xDatos, ySubBloque);
                }
            }

            float xFactura = x + anchoMitad + 10;
            float yFactura = y;
            
            // The dark band is 45 tall and holds the title at +5 and the number at +22. The date
            // and payment lines below it sit at +55 and +75, both inside the 110 reserved for the
            // section.
            g.FillRectangle(new SolidBrush(_colorPrimario), x + anchoMitad, y, anchoMitad, 45);
            g.DrawString("FACTURA", _fuenteSubtitulo, Brushes.White, xFactura, yFactura + 5);
            
            string numeroFactura = _venta.NumeroTicket;
            g.DrawString($"Nº {numeroFactura}", _fuenteGrande, Brushes.White, xFactura, yFactura + 22);

            yFactura += 55;
            g.DrawString("Fecha:", _fuenteNormal, Brushes.Gray, xFactura, yFactura);
            // The values are offset 60 and 80 to the right so they clear their grey labels.
            g.DrawString(_venta.Fecha.ToString("dd/MM/yyyy"), _fuenteNegrita, Brushes.Black, xFactura + 60, yFactura);
            
            yFactura += 20;
            g.DrawString("Forma pago:", _fuenteNormal, Brushes.Gray, xFactura, yFactura);
            g.DrawString(_venta.FormaPago, _fuenteNegrita, Brushes.Black, xFactura + 80, yFactura);

            return y + 110;
        }

        private float DibujarLineasDetalle(Graphics g, float x, float y, float ancho)
        {
            // The column widths are fractions of the available width that sum to 1.0, so the table
            // always spans the full width; at 727 units the description column is about 327 wide.
            // The header loop and each row advance xPos through the same array, which keeps
            // headers above their values.
            float[] colWidths = { ancho * 0.1f, ancho * 0.45f, ancho * 0.1f, ancho * 0.08f, ancho * 0.12f, ancho * 0.15f };
            string[] headers = { "CÓDIGO", "DESCRIPCIÓN", "CANT.", "IVA", "PRECIO", "IMPORTE" };

            g.FillRectangle(new SolidBrush(_colorPrimario), x, y, ancho, 25);
            float xPos = x;
            for (int i = 0; i < headers.Length; i++)
            {
                g.DrawString(headers[i], _fuenteNegrita, Brushes.White, xPos + 5, y + 5);
                xPos += colWidths[i];
            }
            // Advancing by 28 leaves a 3-unit gap below the 25-tall header bar.
            y += 28;

            bool alternate = false;
            // alternate starts false, so shading falls on the second, fourth and later rows. Each
            // row is 22 tall, matching the shaded rectangle.
            foreach (var linea in _venta.Lineas)
            {
                if (alternate)
                    g.FillRectangle(new SolidBrush(_colorFondoClaro), x, y, ancho, 22);

                xPos = x;
                g.DrawString(linea.CodigoArticulo, _fuenteNormal, Brushes.Black, xPos + 5, y + 3);
                xPos += colWidths[0];

                string desc = linea.DescripcionArticulo;
                // Descriptions over 40 characters are cut to 37 plus three dots, so the printed
                // text is at most 40 characters. A 50-character description, for example, becomes
                // its first 37 characters followed by '...'.
                if (desc.Length > 40) desc = desc.Substring(0, 37) + "...";
                g.DrawString(desc, _fuenteNormal, Brushes.Black, xPos + 5, y + 3);
                xPos += colWidths[1];

                g.DrawString(linea.Cantidad.ToString("N2"), _fuenteNormal, Brushes.Black, xPos + 5, y + 3);
                xPos += colWidths[2];

                g.DrawString(linea.TipoIvaDescripcion, _fuenteNormal, Brushes.Black, xPos + 5, y + 3);
                xPos += colWidths[3];

                g.DrawString($"{linea.PrecioConIva:N2} €", _fuenteNormal, Brushes.Black, xPos + 5, y + 3);
                xPos += colWidths[4];

                g.DrawString($"{linea.ImporteTotal:N2} €", _fuenteNegrita, Brushes.Black, xPos + 5, y + 3);

                y += 22;
                alternate = !alternate;
            }

            // The closing rule sits 5 below the last row, and the returned y is 5 below that rule.
            g.DrawLine(new Pen(_colorPrimario, 1), x, y + 5, x + ancho, y + 5);

            return y + 10;
        }

        /// <summary>
        /// Draws the VAT breakdown on the left and the totals box on the right at the same height,
        /// then returns whichever of the two reaches lower.
        /// </summary>
        private float DibujarTotales(Graphics g, float x, float y, float ancho)
        {
            float anchoCaja = 250;
            float xDerecha = x + ancho - anchoCaja;

            // Lines are grouped by VAT percentage, and each group sums its bases and VAT amounts;
            // groups are ordered from the lowest rate. An empty Lineas gives an empty list, and
            // only the headings are drawn.
            var desglose = _venta.Lineas
                .GroupBy(l => l.PorcentajeIva)
                .Select(grupo => new { Porcentaje = grupo.Key, Base = grupo.Sum(l => l.ImporteBase), Cuota = grupo.Sum(l => l.ImporteIva) })
                .OrderBy(d => d.Porcentaje)
                .ToList();

            g.DrawString("DESGLOSE DE IVA", _fuenteNegrita, new SolidBrush(_colorSecundario), x, y);
            y += 20;

            g.DrawString("% IVA", _fuentePequena, Brushes.Gray, x, y);
            g.DrawString("BASE", _fuentePequena, Brushes.Gray, x + 60, y);
            g.DrawString("CUOTA", _fuentePequena, Brushes.Gray, x + 140, y);
            y += 16;

            foreach (var lineaIva in desglose)
            {
                g.DrawString($"{lineaIva.Porcentaje:N0}%", _fuenteNormal, Brushes.Black, x, y);
                g.DrawString($"{lineaIva.Base:N2} €", _fuenteNormal, Brushes.Black, x + 60, y);
                g.DrawString($"{lineaIva.Cuota:N2} €", _fuenteNormal, Brushes.Black, x + 140, y);
                y += 18;
            }

            // Rewinds to the y where the breakdown heading was drawn: 20 for the heading plus 16
            // for the column titles makes the 36, and each rate row is 18. Starting at 500 with
            // two rates, y ends at 572, and 572 - 36 - 36 = 500, so the box's top is level with
            // the heading.
            float yInicioTotales = y - (desglose.Count * 18) - 36;

            // The box is 100 tall: the base at +10, the VAT at +32, and the dark total band from
            // +54 to +89.
            g.FillRectangle(new SolidBrush(_colorFondoClaro), xDerecha, yInicioTotales, anchoCaja, 100);
            
            float yTotal = yInicioTotales + 10;
            g.DrawString("Base Imponible:", _fuenteNormal, Brushes.Black, xDerecha + 10, yTotal);
            // The box prints the totals stored on the sale, not the sums computed for the
            // breakdown.
            g.DrawString($"{_venta.TotalBase:N2} €", _fuenteNegrita, Brushes.Black, xDerecha + 140, yTotal);
            
            yTotal += 22;
            g.DrawString("Total IVA:", _fuenteNormal, Brushes.Black, xDerecha + 10, yTotal);
            g.DrawString($"{_venta.TotalIva:N2} €", _fuenteNegrita, Brushes.Black, xDerecha + 140, yTotal);
            
            yTotal += 22;
            g.FillRectangle(new SolidBrush(_colorPrimario), xDerecha, yTotal, anchoCaja, 35);
            g.DrawString("TOTAL FACTURA:", _fuenteNegrita, Brushes.White, xDerecha + 10, yTotal + 8);
            g.DrawString($"{_venta.Total:N2} €", _fuenteGrande, Brushes.White, xDerecha + 130, yTotal + 5);

            // Continues below whichever column is lower. With two rates the box wins (500 + 110 =
            // 610 against 572); with five rates the breakdown reaches 626 and wins.
            return Math.Max(y, yInicioTotales + 110);
        }

        /// <summary>
        /// Draws a light rule, a fixed legal footer and a thanks line roughly centered by
        /// subtracting 70 from the midpoint. Nothing is returned because this is the last section.
        /// </summary>
        private void DibujarPieFactura(Graphics g, float x, float y, float ancho)
        {
            g.DrawLine(new Pen(Color.LightGray, 1), x, y, x + ancho, y);
            y += 15;
            
            string mensajePie = "Factura emitida conforme al Real Decreto 1619/2012. Conserve este documento como justificante de compra.";
            g.DrawString(mensajePie, _fuentePequena, Brushes.Gray, x, y);
            
            y += 20;
            g.DrawString("Gracias por su confianza", _fuenteNormal, new SolidBrush(_colorSecundario), x + ancho / 2 - 70, y);
        }
    }
}
