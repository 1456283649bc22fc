/*
 * Shows a sales report dialog that lists sales, corrective tickets or both for a date range, and
 * prints them as a paged report. BtnConsultar_Click fills _resultados, binds the grid to it and
 * refreshes the summary labels. DgvResultados_CellFormatting reads the same list by row index to
 * fill and colour the Tipo column. BtnImprimir_Click copies the results, dates, title and totals
 * into the _imprimir fields and prints on a worker thread. There, PrintDocument_PrintPage draws
 * one page per call from those copies, carrying _paginaActual and _indiceImpresion between calls.
 */
using POS_Sistema.Data;
using POS_Sistema.Helpers;
using POS_Sistema.Models;
using POS_Sistema.Services;
using System.Threading.Tasks;

namespace POS_Sistema
{
    public class FormReporteVentas : Form
    {
        private DateTimePicker dtpDesde;
        private DateTimePicker dtpHasta;
        private RadioButton rbVentas;
        private RadioButton rbRectificativos;
        private RadioButton rbTodos;
        private Button btnConsultar;
        private Button btnImprimir;
        private DataGridView dgvResultados;
        private Label lblResumen;
        private Panel panelResumen;
        private Label lblTotalVentas;
        private Label lblTotalRectificativos;
        private Label lblTotalNeto;
        
        private readonly VentaRepository _ventaRepository;
        private readonly EmpresaRepository _empresaRepository;
        /// <summary>
        /// Bound to the grid and indexed by row in CellFormatting, so its order must match the
        /// grid's rows; each query replaces or refills it.
        /// </summary>
        private List<Venta> _resultados = new List<Venta>();
        private Empresa? _empresa;
        /// <summary>
        /// Cursors kept between PrintPage calls: _paginaActual decides whether the header is drawn,
        /// and _indiceImpresion is the next row of _imprimirResultados to print.
        /// </summary>
        private int _paginaActual = 0;
        private int _indiceImpresion = 0;
        private string _imprimirTituloInforme = "";
        private DateTime _imprimirDesde;
        private DateTime _imprimirHasta;
        private List<Venta> _imprimirResultados = new List<Venta>();
        private (decimal TotalVentas, decimal TotalRectificativos, int CantidadVentas, int CantidadRectificativos) _imprimirResumen;
        /// <summary>
        /// Created once and reused by every CellFormatting call instead of creating a font per
        /// cell.
        /// </summary>
        private readonly Font _fuenteRectificativo = new Font("Segoe UI", 9, FontStyle.Bold);
        private readonly Font _fuenteRectificado = new Font("Segoe UI", 9, FontStyle.Strikeout);

        public FormReporteVentas()
        {
            _ventaRepository = new VentaRepository();
            _empresaRepository = new EmpresaRepository();
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = TituloHelper.ObtenerTitulo("Reporte de Ventas y Rectificativos");
            this.Size = new Size(950, 650);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;
            this.Font = new Font("Segoe UI", 10);

            int y = 15;

            var lblTitulo = new Label { Text = "REPORTE DE VENTAS Y RECTIFICATIVOS", Location = new Point(15, y), AutoSize = true, Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = Color.FromArgb(44, 62, 80) };
            this.Controls.Add(lblTitulo);
            y += 45;

            var lblDesde = new Label { Text = "Desde:", Location = new Point(15, y + 3), AutoSize = true };
            this.Controls.Add(lblDesde);
            dtpDesde = new DateTimePicker { Location = new Point(70, y), Size = new Size(150, 30), Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddDays(-7) };
            this.Controls.Add(dtpDesde);

            var lblHasta = new Label { Text = "Hasta:", Location = new Point(240, y + 3), AutoSize = true };
            this.Controls.Add(lblHasta);
            dtpHasta = new DateTimePicker { Location = new Point(295, y), Size = new Size(150, 30), Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            this.Controls.Add(dtpHasta);

            // Botones de radio para filtrar
            var panelRadios = new Panel { Location = new Point(470, y - 5), Size = new Size(350, 35), BorderStyle = BorderStyle.FixedSingle };
            this.Controls.Add(panelRadios);

            rbVentas = new RadioButton { Text = "Ventas", Location = new Point(10, 7), AutoSize = true };
            panelRadios.Controls.Add(rbVentas);

            rbRectificativos = new RadioButton { Text = "Rectificativos", Location = new Point(100, 7), AutoSize = true };
            panelRadios.Controls.Add(rbRectificativos);

            rbTodos = new RadioButton { Text = "Todos", Location = new Point(230, 7), AutoSize = true, Checked = true };
            panelRadios.Controls.Add(rbTodos);

            btnConsultar = new Button { Text = "Consultar", Location = new Point(830, y - 2), Size = new Size(100, 32), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(46, 204, 113), ForeColor = Color.White, Cursor = Cursors.Hand };
            btnConsultar.Click += BtnConsultar_Click;
            this.Controls.Add(btnConsultar);
            y += 50;

            panelResumen = new Panel { Location = new Point(15, y), Size = new Size(915, 60), BackColor = Color.FromArgb(236, 240, 241), BorderStyle = BorderStyle.FixedSingle };
            this.Controls.Add(panelResumen);

            lblTotalVentas = new Label { Text = "Ventas: 0 tickets | 0,00 €", Location = new Point(20, 10), AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Color.FromArgb(46, 204, 113) };
            panelResumen.Controls.Add(lblTotalVentas);

            lblTotalRectificativos = new Label { Text = "Rectificativos: 0 tickets | 0,00 €", Location = new Point(300, 10), AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Color.FromArgb(192, 57, 43) };
            panelResumen.Controls.Add(lblTotalRectificativos);

            lblTotalNeto = new Label { Text = "TOTAL NETO: 0,00 €", Location = new Point(600, 10), AutoSize = true, Font = new Font("Segoe UI", 12, FontStyle.Bold), ForeColor = Color.FromArgb(44, 62, 80) };
            panelResumen.Controls.Add(lblTotalNeto);

            lblResumen = new Label { Text = "", Location = new Point(20, 35), Size = new Size(880, 20), Font = new Font("Segoe UI", 9), ForeColor = Color.Gray };
            panelResumen.Controls.Add(lblResumen);
            y += 70;

            dgvResultados = new DataGridView
            {
                Location = new Point(15, y),
                Size = new Size(915, 350),
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoGenerateColumns = false,
                Font = new Font("Segoe UI", 9)
            };

            dgvResultados.Columns.Add(new DataGridViewTextBoxColumn { Name = "NumeroTicket", HeaderText = "Nº Ticket", DataPropertyName = "NumeroTicket", Width = 110 });
            dgvResultados.Columns.Add(new DataGridViewTextBoxColumn { Name = "Fecha", HeaderText = "Fecha/Hora", DataPropertyName = "Fecha", Width = 140 });
            dgvResultados.Columns.Add(new DataGridViewTextBoxColumn { Name = "Cliente", HeaderText = "Cliente", DataPropertyName = "ClienteNombre", Width = 180 });
            dgvResultados.Columns.Add(new DataGridViewTextBoxColumn { Name = "TotalBase", HeaderText = "Base", DataPropertyName = "TotalBase", Width = 80, DefaultCellStyle = new DataGridViewCellStyle { Format = "N2", Alignment = DataGridViewContentAlignment.MiddleRight } });
            dgvResultados.Columns.Add(new DataGridViewTextBoxColumn { Name = "TotalIva", HeaderText = "IVA", DataPropertyName = "TotalIva", Width = 70, DefaultCellStyle = new DataGridViewCellStyle { Format = "N2", Alignment = DataGridViewContentAlignment.MiddleRight } });
            dgvResultados.Columns.Add(new DataGridViewTextBoxColumn { Name = "Total", HeaderText = "Total", DataPropertyName = "Total", Width = 90, DefaultCellStyle = new DataGridViewCellStyle { Format = "N2", Alignment = DataGridViewContentAlignment.MiddleRight } });
            dgvResultados.Columns.Add(new DataGridViewTextBoxColumn { Name = "FormaPago", HeaderText = "Forma Pago", DataPropertyName = "FormaPago", Width = 90 });
            dgvResultados.Columns.Add(new DataGridViewTextBoxColumn { Name = "Tipo", HeaderText = "Tipo", Width = 100 });
            dgvResultados.Columns.Add(new DataGridViewTextBoxColumn { Name = "TicketOriginal", HeaderText = "Rectifica a", DataPropertyName = "NumeroTicketOriginal", Width = 100 });

            dgvResultados.CellFormatting += DgvResultados_CellFormatting;
            this.Controls.Add(dgvResultados);
            y += 360;

            btnImprimir = new Button { Text = "Imprimir Informe", Location = new Point(15, y), Size = new Size(150, 40), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(52, 152, 219), ForeColor = Color.White, Font = new Font("Segoe UI", 10, FontStyle.Bold), Cursor = Cursors.Hand };
            btnImprimir.Click += BtnImprimir_Click;
            this.Controls.Add(btnImprimir);

            var btnCerrar = new Button { Text = "Cerrar", Location = new Point(830, y), Size = new Size(100, 40), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(149, 165, 166), ForeColor = Color.White, Font = new Font("Segoe UI", 10), Cursor = Cursors.Hand, DialogResult = DialogResult.Cancel };
            this.Controls.Add(btnCerrar);
            this.CancelButton = btnCerrar;

            this.Load += (s, e) => BtnConsultar_Click(s, e);
        }

        private void BtnConsultar_Click(object? sender, EventArgs e)
        {
            var desde = dtpDesde.Value.Date;
            var hasta = dtpHasta.Value.Date;

            // Both pickers are cut to their date, so Desde equal to Hasta is allowed and selects a
            // single day.
            if (desde > hasta)
            {
                MessageBox.Show("La fecha 'Desde' no puede ser mayor que 'Hasta'.", "Error de fechas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _resultados.Clear();

            if (rbVentas.Checked)
            {
                _resultados = _ventaRepository.ObtenerVentasPorFechas(desde, hasta, true);
            }
            else if (rbRectificativos.Checked)
            {
                _resultados = _ventaRepository.ObtenerRectificativosPorFechas(desde, hasta);
            }
            else
            {
                var ventas = _ventaRepository.ObtenerVentasPorFechas(desde, hasta, true);
                var rectificativos = _ventaRepository.ObtenerRectificativosPorFechas(desde, hasta);
                _resultados.AddRange(ventas);
                _resultados.AddRange(rectificativos);
                // Only the merged list is re-sorted, newest first; the single-type branches keep
                // the order the repository returns.
                _resultados = _resultados.OrderByDescending(v => v.Fecha).ToList();
            }

            // Fetches each ticket again by Id and copies its Lineas onto the listed row, which
            // costs one extra repository call per result; a null lookup leaves that row unchanged.
            foreach (var venta in _resultados)
            {
                var ventaCompleta = _ventaRepository.ObtenerPorId(venta.Id);
                if (ventaCompleta != null)
                    venta.Lineas = ventaCompleta.Lineas;
            }

            // Clearing the source first makes the grid rebuild its rows even when the same list
            // object is assigned again.
            dgvResultados.DataSource = null;
            dgvResultados.DataSource = _resultados;

            ActualizarResumen(desde, hasta);
        }

        private void ActualizarResumen(DateTime desde, DateTime hasta)
        {
            // The totals come from a separate range query that ignores the radio filter, so they
            // can differ from the rows shown; only the record count follows the grid.
            var resumen = _ventaRepository.ObtenerResumenPorFechas(desde, hasta);

            lblTotalVentas.Text = $"Ventas: {resumen.NumVentas} tickets | {resumen.TotalVentas:N2} €";
            lblTotalRectificativos.Text = $"Rectificativos: {resumen.NumRectificativos} tickets | {resumen.TotalRectificativos:N2} €";
            
            lblTotalNeto.Text = $"TOTAL VENTAS VÁLIDAS: {resumen.TotalVentas:N2} €";
            
            lblResumen.Text = $"Período: {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy} | " +
                             $"Total registros: {_resultados.Count}";
        }

        private void DgvResultados_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header rows arrive with index -1, and the upper bound keeps a stale row index from
            // reading past a replaced list.
            if (e.RowIndex < 0 || e.RowIndex >= _resultados.Count) return;

            var venta = _resultados[e.RowIndex];

            // Tipo has no DataPropertyName, so its text exists only here. EsRectificativo is
            // tested first, so a ticket with both flags shows RECTIFICATIVO.
            if (dgvResultados.Columns[e.ColumnIndex].Name == "Tipo")
            {
                if (venta.EsRectificativo)
                {
                    e.Value = "RECTIFICATIVO";
                    e.CellStyle.ForeColor = Color.FromArgb(192, 57, 43);
                    e.CellStyle.Font = _fuenteRectificativo;
                }
                else if (venta.Rectificado)
                {
                    e.Value = "RECTIFICADO";
                    e.CellStyle.ForeColor = Color.Gray;
                    e.CellStyle.Font = _fuenteRectificado;
                }
                else
                {
                    e.Value = "VENTA";
                    e.CellStyle.ForeColor = Color.FromArgb(46, 204, 113);
                }
            }

            // Greys every other cell of a rectified ticket.
            if (venta.Rectificado && dgvResultados.Columns[e.ColumnIndex].Name != "Tipo")
            {
                e.CellStyle.ForeColor = Color.Gray;
            }

            // The pale red background covers all cells of a corrective ticket, Tipo included.
            if (venta.EsRectificativo)
            {
                e.CellStyle.BackColor = Color.FromArgb(255, 245, 245);
            }
        }

        private void BtnImprimir_Click(object? sender, EventArgs e)
        {
            if (_resultados.Count == 0)
            {
                MessageBox.Show("No hay datos para imprimir.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Read on each click, so a changed company name or report printer is picked up by the
            // next job.
            _empresa = _empresaRepository.Obtener();

            _imprimirTituloInforme = rbVentas.Checked ? "INFORME DE VENTAS" : 
                            rbRectificativos.Checked ? "INFORME DE RECTIFICATIVOS" : 
                            "INFORME DE VENTAS Y RECTIFICATIVOS";

            _imprimirDesde = dtpDesde.Value.Date;
            _imprimirHasta = dtpHasta.Value.Date;
            // The copy and the stored dates let PrintPage run on the worker thread without
            // touching controls. They also keep a new query made during printing from changing the
            // rows being printed.
            _imprimirResultados = _resultados.ToList();
            _imprimirResumen = _ventaRepository.ObtenerResumenPorFechas(_imprimirDesde, _imprimirHasta);
            
            // Counters start at zero so a job after a failed one begins at the first row with the
            // header.
            _paginaActual = 0;
            _indiceImpresion = 0;

            var printDoc = new System.Drawing.Printing.PrintDocument();
            
            // With no report printer configured, the document keeps its default printer.
            if (!string.IsNullOrEmpty(_empresa?.ImpresoraInformes))
            {
                printDoc.PrinterSettings.PrinterName = _empresa.ImpresoraInformes;
            }

            ImpresionMono.AjustarUnidades(printDoc);
            printDoc.PrintPage += PrintDocument_PrintPage;

            // Print runs on a worker thread so the dialog stays responsive. Errors are sent back
            // with BeginInvoke because a MessageBox must be shown from the UI thread. The button
            // stays off until the job ends, as both jobs would share the page and row counters.
            btnImprimir.Enabled = false;
            Task.Run(() =>
            {
                try
                {
                    printDoc.Print();
                }
                catch (Exception ex)
                {
                    this.BeginInvoke(() =>
                    {
                        MessageBox.Show($"Error al imprimir: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    });
                }
                finally
                {
                    // Runs whether Print returns or throws, so the button is always re-enabled on
                    // the UI thread.
                    printDoc.Dispose();
                    this.BeginInvoke(() => btnImprimir.Enabled = true);
                }
            });
        }

        /// <summary>
        /// Called once per page by Print on the worker thread. Page 0 starts its rows at y 155
        /// after the header (50 + 30 + 20 + 30 + 5 + 20), and later pages start at 50. Each row
        /// adds 18, and the page breaks once y passes the page height minus 100. With a height of
        /// 1100 that gives 47 rows on the first page (155 + 18 × 47 = 1001) and 53 on each
        /// following page (50 + 18 × 53 = 1004).
        /// </summary>
        private void PrintDocument_PrintPage(object? sender, System.Drawing.Printing.PrintPageEventArgs e)
        {
            if (e.Graphics == null) return;

            var g = e.Graphics;
            using var fontTitulo = new Font("Segoe UI", 14, FontStyle.Bold);
            using var fontInfo = new Font("Segoe UI", 9);
            using var fontNegrita = new Font("Segoe UI", 9, FontStyle.Bold);
            using var fontPequeña = new Font("Segoe UI", 8);

            float yPos = 50;
            float x = 50;
            // Leaves a 50-unit margin on each side for the rule lines.
            float pageWidth = e.PageBounds.Width - 100;

            if (_paginaActual == 0)
            {
                g.DrawString(_empresa?.Nombre ?? "MI EMPRESA", fontTitulo, Brushes.Black, x, yPos);
                yPos += 30;
                g.DrawString(_imprimirTituloInforme, fontNegrita, Brushes.Black, x, yPos);
                yPos += 20;
                g.DrawString($"Período: {_imprimirDesde:dd/MM/yyyy} al {_imprimirHasta:dd/MM/yyyy}", fontInfo, Brushes.Black, x, yPos);
                yPos += 30;

                g.DrawString("Nº Ticket", fontNegrita, Brushes.Black, x, yPos);
                g.DrawString("Fecha", fontNegrita, Brushes.Black, x + 100, yPos);
                g.DrawString("Cliente", fontNegrita, Brushes.Black, x + 220, yPos);
                g.DrawString("Total", fontNegrita, Brushes.Black, x + 400, yPos);
                g.DrawString("Tipo", fontNegrita, Brushes.Black, x + 470, yPos);
                yPos += 5;
                g.DrawLine(Pens.Black, x, yPos + 12, x + pageWidth, yPos + 12);
                yPos += 20;
            }

            while (_indiceImpresion < _imprimirResultados.Count)
            {
                var venta = _imprimirResultados[_indiceImpresion];

                // The printed labels are shorter than the grid's: RECT and ANULADO take the place
                // of RECTIFICATIVO and RECTIFICADO.
                string tipo = venta.EsRectificativo ? "RECT" : venta.Rectificado ? "ANULADO" : "VENTA";

                g.DrawString(venta.NumeroTicket, fontInfo, Brushes.Black, x, yPos);
                g.DrawString(venta.Fecha.ToString("dd/MM/yy HH:mm"), fontInfo, Brushes.Black, x + 100, yPos);
                // Names longer than 25 characters are cut so they stay clear of the Total column
                // at x + 400.
                g.DrawString(venta.ClienteNombre.Length > 25 ? venta.ClienteNombre.Substring(0, 25) : venta.ClienteNombre, fontInfo, Brushes.Black, x + 220, yPos);
                g.DrawString(venta.Total.ToString("N2") + " €", fontInfo, Brushes.Black, x + 400, yPos);
                g.DrawString(tipo, fontPequeña, Brushes.Black, x + 470, yPos);

                yPos += 18;

                _indiceImpresion++;

                // The check comes after the row is drawn and counted, so every page gets at least
                // one row. If the last row triggers the break, the next page holds only the
                // totals.
                if (yPos > e.PageBounds.Height - 100)
                {
                    e.HasMorePages = true;
                    _paginaActual++;
                    return;
                }
            }

            yPos += 20;
            g.DrawLine(Pens.Black, x, yPos, x + pageWidth, yPos);
            yPos += 10;
            // These are the range totals captured at click time, not sums of the printed rows.
            g.DrawString($"Total Ventas: {_imprimirResumen.CantidadVentas} tickets = {_imprimirResumen.TotalVentas:N2} €", fontNegrita, Brushes.Black, x, yPos);
            yPos += 18;
            g.DrawString($"Total Rectificativos: {_imprimirResumen.CantidadRectificativos} tickets = {_imprimirResumen.TotalRectificativos:N2} €", fontNegrita, Brushes.Black, x, yPos);

            // Resetting here leaves the cursors ready if the same document is printed again.
            _paginaActual = 0;
            _indiceImpresion = 0;
            e.HasMorePages = false;
        }
    }
}
