/*
 * A maximised window that lists every article's stock, with a text search, two filter checkboxes,
 * running totals, CSV export and printing. The constructor builds the controls and then loads all
 * articles once into _articulos. Each search or checkbox change reruns FiltrarExistencias over
 * that in-memory list, which rebinds the grid and refreshes the totals, so the database is read
 * only when the form opens. Export and printing read the grid's rows, which are already filtered
 * and formatted, not _articulos. Printing copies those rows into _imprimirFilas, and PrintPage
 * then walks them page by page using _indiceImpresion.
 */
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using POS_Sistema.Models;
using POS_Sistema.Data;
using POS_Sistema.Services;

namespace POS_Sistema.Forms
{
    public class FormReporteExistencias : Form
    {
        private DataGridView dgvExistencias;
        private TextBox txtBuscar;
        private CheckBox chkSoloBajoMinimo;
        private CheckBox chkSoloConStock;
        private Label lblTotalArticulos;
        private Label lblValorInventario;
        private Button btnExportar;
        private Button btnImprimir;
        private Button btnCerrar;

        private readonly ArticuloRepository _repository;
        private List<Articulo> _articulos = new();
        private Empresa? _empresa;
        // Columnas del informe impreso: nombre de la columna de la rejilla, título y posición.
        private static readonly (string Nombre, string Titulo, float X)[] ColumnasInforme =
        {
            ("Codigo", "Código", 0), ("Descripcion", "Descripción", 80), ("Existencias", "Existencias", 330),
            ("StockMinimo", "Stock Mín.", 410), ("Estado", "Estado", 480), ("Precio", "Precio", 560), ("ValorStock", "Valor Stock", 640)
        };
        private List<string[]> _imprimirFilas = new();
        private string _imprimirTotales = "";
        /// <summary>
        /// Index of the next snapshot row to print; it persists across PrintPage calls so each page
        /// resumes where the last one stopped, and is reset to 0 on every print.
        /// </summary>
        private int _indiceImpresion;

        public FormReporteExistencias()
        {
            _repository = new ArticuloRepository();
            InitializeComponent();
            // CargarExistencias already reports repository errors itself; this catches anything
            // else, and the form still opens with an empty grid.
            try
            {
                CargarExistencias();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al cargar existencias: {ex.Message}\n\nAsegúrese de que la base de datos esté accesible.",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the layout in code and wires the events. The grid is added to Controls before the
        /// two panels: WinForms docks later-added controls first, so the panels claim the top and
        /// bottom strips and the Fill grid takes what remains.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = POS_Sistema.Helpers.TituloHelper.ObtenerTitulo("Reporte de Existencias");
            this.StartPosition = FormStartPosition.CenterScreen;
            this.WindowState = FormWindowState.Maximized;
            this.BackColor = Color.White;

            // Panel de filtros
            var pnlFiltros = new Panel
            {
                Dock = DockStyle.Top,
                Height = 100,
                BackColor = Color.FromArgb(240, 240, 245),
                Padding = new Padding(15)
            };

            var lblTitulo = new Label
            {
                Text = "📊 Reporte de Existencias",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(15, 10),
                ForeColor = Color.FromArgb(45, 52, 70)
            };
            pnlFiltros.Controls.Add(lblTitulo);

            txtBuscar = new TextBox
            {
                Location = new Point(15, 55),
                Size = new Size(250, 30),
                Font = new Font("Segoe UI", 11)
            };
            txtBuscar.TextChanged += (s, e) => FiltrarExistencias();
            pnlFiltros.Controls.Add(txtBuscar);

            chkSoloBajoMinimo = new CheckBox
            {
                Text = "⚠️ Solo bajo mínimo",
                Location = new Point(290, 58),
                AutoSize = true,
                Font = new Font("Segoe UI", 10)
            };
            chkSoloBajoMinimo.CheckedChanged += (s, e) => FiltrarExistencias();
            pnlFiltros.Controls.Add(chkSoloBajoMinimo);

            chkSoloConStock = new CheckBox
            {
                Text = "📦 Solo con stock",
                Location = new Point(460, 58),
                AutoSize = true,
                Font = new Font("Segoe UI", 10)
            };
            chkSoloConStock.CheckedChanged += (s, e) => FiltrarExistencias();
            pnlFiltros.Controls.Add(chkSoloConStock);

            // Label de totales
            lblTotalArticulos = new Label
            {
                Text = "Total artículos: 0",
                Location = new Point(700, 15),
                AutoSize = true,
                Font = new Font("Segoe UI", 11)
            };
            pnlFiltros.Controls.Add(lblTotalArticulos);

            lblValorInventario = new Label
            {
                Text = "Valor inventario: 0,00 €",
                Location = new Point(700, 45),
                AutoSize = true,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                ForeColor = Color.FromArgb(39, 174, 96)
            };
            pnlFiltros.Controls.Add(lblValorInventario);

            // Panel de botones inferior
            var pnlBotones = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 60,
                BackColor = Color.FromArgb(240, 240, 245),
                Padding = new Padding(15)
            };

            btnExportar = new Button
            {
                Text = "📄 Exportar CSV",
                Location = new Point(15, 12),
                Size = new Size(130, 36),
                BackColor = Color.FromArgb(52, 152, 219),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10),
                Cursor = Cursors.Hand
            };
            btnExportar.FlatAppearance.BorderSize = 0;
            btnExportar.Click += BtnExportar_Click;
            pnlBotones.Controls.Add(btnExportar);

            btnImprimir = new Button
            {
                Text = "🖨️ Imprimir",
                Location = new Point(155, 12),
                Size = new Size(110, 36),
                BackColor = Color.FromArgb(155, 89, 182),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10),
                Cursor = Cursors.Hand
            };
            btnImprimir.FlatAppearance.BorderSize = 0;
            btnImprimir.Click += BtnImprimir_Click;
            pnlBotones.Controls.Add(btnImprimir);

            btnCerrar = new Button
            {
                Text = "Cerrar",
                Location = new Point(1050, 12),
                Size = new Size(100, 36),
                BackColor = Color.FromArgb(149, 165, 166),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10),
                Cursor = Cursors.Hand
            };
            btnCerrar.FlatAppearance.BorderSize = 0;
            btnCerrar.Click += (s, e) => Close();
            pnlBotones.Controls.Add(btnCerrar);

            // DataGridView
            dgvExistencias = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 40,
                RowTemplate = { Height = 35 },
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(52, 73, 94),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 10, FontStyle.Bold),
                    Alignment = DataGridViewContentAlignment.MiddleLeft
                },
                // Mono no completa los colores que falten en un estilo nuevo (Windows sí): sin ellos el texto no se ve.
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Font = new Font("Segoe UI", 10),
                    ForeColor = SystemColors.ControlText,
                    BackColor = SystemColors.Window,
                    SelectionForeColor = SystemColors.HighlightText,
                    SelectionBackColor = SystemColors.Highlight
                },
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(248, 249, 250)
                }
            };

            // Evento para formatear celdas según estado
            dgvExistencias.CellFormatting += DgvExistencias_CellFormatting;

            this.Controls.Add(dgvExistencias);
            this.Controls.Add(pnlBotones);
            this.Controls.Add(pnlFiltros);
        }

        private void CargarExistencias()
        {
            try
            {
                // A null result from the repository is treated as an empty list.
                _articulos = _repository.ObtenerTodos() ?? new List<Articulo>();
                FiltrarExistencias();
            }
            catch (Exception ex)
            {
                // The grid and totals are left as they were; only the cached list is emptied.
                _articulos = new List<Articulo>();
                MessageBox.Show($"Error cargando existencias: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void FiltrarExistencias()
        {
            // Returns silently if it runs before every control it reads has been created.
            if (_articulos == null || txtBuscar == null || chkSoloBajoMinimo == null || chkSoloConStock == null)
                return;
            
            var filtrados = _articulos.AsEnumerable();

            // Matches a case-insensitive substring in either Codigo or Descripcion; a null field
            // never matches. Whitespace-only input is trimmed to empty and shows everything.
            var termino = txtBuscar.Text?.Trim() ?? "";
            if (!string.IsNullOrEmpty(termino))
            {
                filtrados = filtrados.Where(a =>
                    (a.Codigo?.Contains(termino, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (a.Descripcion?.Contains(termino, StringComparison.OrdinalIgnoreCase) ?? false));
            }

            if (chkSoloBajoMinimo.Checked)
            {
                // An article whose StockMinimo is 0 never counts as below minimum. With
                // Existencias 3 and StockMinimo 5 it passes; with StockMinimo 0 it does not.
                filtrados = filtrados.Where(a => a.StockMinimo > 0 && a.Existencias < a.StockMinimo);
            }

            if (chkSoloConStock.Checked)
            {
                // Applied after the previous filter, so both checked together keep only articles
                // that are below minimum and still have positive stock.
                filtrados = filtrados.Where(a => a.Existencias > 0);
            }

            // Materialised once so the grid and the totals are computed from the same rows.
            var lista = filtrados.ToList();
            MostrarExistencias(lista);
            ActualizarEstadisticas(lista);
        }

        private void MostrarExistencias(List<Articulo> articulos)
        {
            if (dgvExistencias == null || dgvExistencias.IsDisposed)
                return;
            
            // Unbinding and clearing makes the grid generate its columns again from the new
            // anonymous type, after which the switch below re-applies titles and widths.
            dgvExistencias.DataSource = null;
            dgvExistencias.Columns.Clear();

            dgvExistencias.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;

            // Estado checks below-minimum first, so 0 units with StockMinimo 5 shows "⚠️ Bajo"; "❌
            // Sin stock" appears only when StockMinimo is 0 or less and Existencias is 0. Precio
            // and ValorStock become N2 strings in the current culture: Existencias 4 and Precio
            // 2.5 give ValorStock "10.00" or "10,00", and export and printing copy that text as it
            // is.
            dgvExistencias.DataSource = articulos.Select(a => new
            {
                Id = a.Id,
                Codigo = a.Codigo ?? "",
                Descripcion = a.Descripcion ?? "",
                Existencias = a.Existencias,
                StockMinimo = a.StockMinimo,
                Estado = a.StockMinimo > 0 && a.Existencias < a.StockMinimo ? "⚠️ Bajo" :
                        a.Existencias == 0 ? "❌ Sin stock" : "✅ OK",
                Precio = a.Precio.ToString("N2"),
                ValorStock = (a.Existencias * a.Precio).ToString("N2")
            }).ToList();

            // Configurar columnas
            foreach (DataGridViewColumn col in dgvExistencias.Columns)
            {
                switch (col.Name)
                {
                    case "Id":
                        // Id stays in the bound data but is not shown.
                        col.Visible = false;
                        break;
                    case "Codigo":
                        col.HeaderText = "Código";
                        col.Width = 100;
                        break;
                    case "Descripcion":
                        col.HeaderText = "Descripción";
                        // Takes whatever width the fixed-width columns leave.
                        col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                        break;
                    case "Existencias":
                        col.HeaderText = "Existencias";
                        col.Width = 100;
                        col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                        break;
                    case "StockMinimo":
                        col.HeaderText = "Stock Mín.";
                        col.Width = 90;
                        col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                        break;
                    case "Estado":
                        col.HeaderText = "Estado";
                        col.Width = 100;
                        break;
                    case "Precio":
                        col.HeaderText = "Precio";
                        col.Width = 90;
                        col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                        break;
                    case "ValorStock":
                        col.HeaderText = "Valor Stock";
                        col.Width = 100;
                        col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                        break;
                }
            }
        }

        private void ActualizarEstadisticas(List<Articulo> articulos)
        {
            var totalArticulos = articulos.Count;
            // Sums the unrounded products, so the total can differ by cents from adding up the
            // rounded ValorStock texts shown in the grid.
            var valorInventario = articulos.Sum(a => a.Existencias * a.Precio);
            var bajoMinimo = articulos.Count(a => a.StockMinimo > 0 && a.Existencias < a.StockMinimo);

            lblTotalArticulos.Text = $"Total artículos: {totalArticulos} | Bajo mínimo: {bajoMinimo}";
            lblValorInventario.Text = $"Valor inventario: {valorInventario:N2} €";
        }

        /// <summary>
        /// Colours the whole row from the Estado text, matched by the substrings "Bajo" and "Sin
        /// stock"; changing those labels in MostrarExistencias requires changing them here too.
        /// RowIndex -1 is the header row.
        /// </summary>
        private void DgvExistencias_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0) return;
            
            // Verificar que las columnas existan
            if (dgvExistencias == null || dgvExistencias.Columns.Count == 0) return;
            // Skips formatting while the columns are cleared and being rebuilt.
            if (!dgvExistencias.Columns.Contains("Estado")) return;

            var estado = dgvExistencias.Rows[e.RowIndex].Cells["Estado"].Value?.ToString();
            
            if (estado?.Contains("Bajo") == true)
            {
                dgvExistencias.Rows[e.RowIndex].DefaultCellStyle.BackColor = Color.FromArgb(255, 245, 230);
            }
            else if (estado?.Contains("Sin stock") == true)
            {
                dgvExistencias.Rows[e.RowIndex].DefaultCellStyle.BackColor = Color.FromArgb(255, 230, 230);
            }
        }

        private void BtnExportar_Click(object? sender, EventArgs e)
        {
            using var saveDialog = new SaveFileDialog
            {
                Filter = "Archivo CSV|*.csv",
                FileName = $"Existencias_{DateTime.Now:yyyyMMdd}.csv"
            };

            if (saveDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // Fields are separated by semicolons. Descriptions have any ';' replaced by
                    // ',' so a row keeps seven fields; the other values are written as the grid
                    // shows them.
                    var lines = new List<string>
                    {
                        "Código;Descripción;Existencias;Stock Mínimo;Estado;Precio Costo;Valor Stock"
                    };

                    foreach (DataGridViewRow row in dgvExistencias.Rows)
                    {
                        var codigo = row.Cells["Codigo"].Value?.ToString() ?? "";
                        var descripcion = row.Cells["Descripcion"].Value?.ToString()?.Replace(";", ",") ?? "";
                        var existencias = row.Cells["Existencias"].Value?.ToString() ?? "0";
                        var stockMinimo = row.Cells["StockMinimo"].Value?.ToString() ?? "0";
                        // Strips each icon together with its trailing space, so "⚠️ Bajo" is
                        // written as "Bajo".
                        var estado = row.Cells["Estado"].Value?.ToString()?.Replace("⚠️ ", "").Replace("❌ ", "").Replace("✅ ", "") ?? "";
                        var precioCosto = row.Cells["Precio"].Value?.ToString() ?? "0";
                        var valorStock = row.Cells["ValorStock"].Value?.ToString() ?? "0";

                        lines.Add($"{codigo};{descripcion};{existencias};{stockMinimo};{estado};{precioCosto};{valorStock}");
                    }

                    File.WriteAllLines(saveDialog.FileName, lines, System.Text.Encoding.UTF8);
                    MessageBox.Show($"Archivo exportado correctamente:\n{saveDialog.FileName}",
                        "Exportación", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error al exportar: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Imprime las filas que muestra la rejilla, con su búsqueda y filtros, y los totales de
        /// arriba, en la impresora de informes de la empresa (o la predeterminada), como el informe
        /// de ventas.
        /// </summary>
        private void BtnImprimir_Click(object? sender, EventArgs e)
        {
            // Counts only the rows the current search and filters left in the grid.
            if (dgvExistencias.Rows.Count == 0)
            {
                MessageBox.Show("No hay datos para imprimir.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Read on every click; it supplies the printer name and the company name for the page
            // header.
            _empresa = new EmpresaRepository().Obtener();
            // Se copian ahora, para que un filtro cambiado durante la impresión no altere las páginas.
            _imprimirFilas = dgvExistencias.Rows.Cast<DataGridViewRow>()
                .Select(r => ColumnasInforme.Select(c => r.Cells[c.Nombre].Value?.ToString() ?? "").ToArray()).ToList();
            // Copied now for the same reason as the rows, so the printed totals match the printed
            // rows.
            _imprimirTotales = $"{lblTotalArticulos.Text}   ·   {lblValorInventario.Text}";
            _indiceImpresion = 0;

            var printDoc = new PrintDocument();
            // With no configured printer name, the PrintDocument keeps the default printer.
            if (!string.IsNullOrEmpty(_empresa?.ImpresoraInformes))
            {
                printDoc.PrinterSettings.PrinterName = _empresa.ImpresoraInformes;
            }
            ImpresionMono.AjustarUnidades(printDoc);
            printDoc.PrintPage += PrintDocument_PrintPage;

            // Printing runs on a worker thread so the window stays responsive; PrintPage therefore
            // reads only the copied fields and not the controls, and errors are sent back with
            // BeginInvoke so the message box opens on the UI thread.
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
            });
        }

        private void PrintDocument_PrintPage(object? sender, PrintPageEventArgs e)
        {
            if (e.Graphics == null) return;

            var g = e.Graphics;
            var fontTitulo = new Font("Segoe UI", 14, FontStyle.Bold);
            var fontInfo = new Font("Segoe UI", 8);
            var fontNegrita = new Font("Segoe UI", 8, FontStyle.Bold);
            // 50-unit margins at the left and top; subtracting 100 makes rule lines end 50 units
            // before the right edge.
            float x = 50, yPos = 50, pageWidth = e.PageBounds.Width - 100;

            // Solo la primera página lleva la empresa, el título y la fecha.
            if (_indiceImpresion == 0)
            {
                g.DrawString(_empresa?.Nombre ?? "MI EMPRESA", fontTitulo, Brushes.Black, x, yPos);
                yPos += 30;
                g.DrawString("INFORME DE EXISTENCIAS", fontNegrita, Brushes.Black, x, yPos);
                yPos += 20;
                g.DrawString($"Fecha: {DateTime.Now:dd/MM/yyyy HH:mm}", fontInfo, Brushes.Black, x, yPos);
                yPos += 30;
            }

            // Column titles and the rule under them are repeated on every page.
            foreach (var columna in ColumnasInforme)
                g.DrawString(columna.Titulo, fontNegrita, Brushes.Black, x + columna.X, yPos);
            g.DrawLine(Pens.Black, x, yPos + 17, x + pageWidth, yPos + 17);
            yPos += 25;

            while (_indiceImpresion < _imprimirFilas.Count)
            {
                // The post-increment advances the shared index even if this call then returns to
                // ask for another page.
                var fila = _imprimirFilas[_indiceImpresion++];
                for (int i = 0; i < fila.Length; i++)
                {
                    // Descripcion is cut to 40 characters. Estado keeps the text after its first
                    // space, so "✅ OK" prints "OK"; a value without a space gives IndexOf -1 + 1 =
                    // 0 and prints whole.
                    string texto = ColumnasInforme[i].Nombre switch
                    {
                        "Descripcion" when fila[i].Length > 40 => fila[i].Substring(0, 40),
                        // El estado se imprime sin su icono ("⚠️ Bajo" → "Bajo").
                        "Estado" => fila[i].Substring(fila[i].IndexOf(' ') + 1),
                        _ => fila[i]
                    };
                    g.DrawString(texto, fontInfo, Brushes.Black, x + ColumnasInforme[i].X, yPos);
                }
                yPos += 18;

                // Requests a new page once the next line would pass 100 units above the bottom
                // edge and rows remain. With a PageBounds.Height of 1100 the limit is 1000: the
                // first page starts rows at 155 and fits 47 (155 + 47·18 = 1001), and later pages
                // start at 75 and fit 52. If the last row crosses the limit, the totals still go
                // on the same page.
                if (yPos > e.PageBounds.Height - 100 && _indiceImpresion < _imprimirFilas.Count)
                {
                    e.HasMorePages = true;
                    return;
                }
            }

            // Drawn once, below the final row on the last page.
            yPos += 10;
            g.DrawLine(Pens.Black, x, yPos, x + pageWidth, yPos);
            yPos += 10;
            g.DrawString(_imprimirTotales, fontNegrita, Brushes.Black, x, yPos);
            e.HasMorePages = false;
        }
    }
}
