/*
 * Edits or shows one goods receipt, with header fields, a grid of article lines and live totals,
 * and saves it through EntradaMercanciaRepository. The constructor picks the mode: no receipt
 * means new, a Pendiente receipt is editable, and any other state is read-only. It then builds the
 * controls, loads suppliers and articles, and fills the grid or adds one blank row. Grid events
 * copy article data into rows, either by code lookup in the cached list or from the search dialog,
 * and recompute each row's amount and the total labels. Saving validates the rows, inserts or
 * updates a Pendiente receipt and can confirm it right away. The _inicializando flag keeps the
 * grid handlers quiet while loading, and the hidden ArticuloId column links each row to its
 * article.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using POS_Sistema.Data;
using POS_Sistema.Models;

namespace POS_Sistema.Forms
{
    /// <summary>
    /// Formulario para ver/editar/crear una entrada de mercancía.
    /// </summary>
    public class FormEntradaMercanciaDetalle : Form
    {
        // Controles
        private TextBox txtNumeroEntrada;
        private DateTimePicker dtpFecha;
        private ComboBox cboProveedor;
        private TextBox txtNumeroAlbaran;
        private TextBox txtObservaciones;
        private DataGridView dgvLineas;
        private Label lblBaseImponible;
        private Label lblTotalIva;
        private Label lblTotal;
        private Button btnGuardar;
        private Button btnCancelar;
        private CheckBox chkConfirmarAuto;
        
        // Datos
        private readonly EntradaMercanciaRepository _entradaRepository;
        private readonly ProveedorRepository _proveedorRepository;
        private readonly ArticuloRepository _articuloRepository;
        private readonly EntradaMercancia _entrada;
        private readonly bool _esNueva;
        private readonly bool _soloLectura;
        private List<Proveedor> _proveedores = new();
        private List<Articulo> _articulos = new();
        private List<LineaEntradaMercancia> _lineas = new();

        // Flag para saber si estamos inicializando
        private bool _inicializando = true;

        /// <summary>
        /// Both mode flags are set before InitializeComponent because it reads them to choose the
        /// title, disable inputs, and decide whether the save button and the confirm checkbox are
        /// created at all.
        /// </summary>
        public FormEntradaMercanciaDetalle(EntradaMercancia? entrada = null)
        {
            _entradaRepository = new EntradaMercanciaRepository();
            _proveedorRepository = new ProveedorRepository();
            _articuloRepository = new ArticuloRepository();
            _entrada = entrada;
            _esNueva = entrada == null;
            _soloLectura = entrada != null && entrada.Estado != EstadoEntrada.Pendiente;

            InitializeComponent();

            // Loading runs after the controls exist because it writes into the combo box and grid;
            // any failure is shown in a message box and the form still opens.
            try
            {
                CargarProveedores();
                CargarArticulos();

                // An existing receipt shows its stored values, while a new one gets a number from
                // the repository and a single blank line.
                if (!_esNueva && _entrada != null)
                {
                    CargarDatos();
                }
                else
                {
                    txtNumeroEntrada.Text = _entradaRepository.GenerarNumeroEntrada();
                    // Añadir una fila vacía para nueva entrada
                    AgregarFilaVacia();
                }

                // Cleared only after loading, so cell writes made while filling the grid do not
                // reach the edit and value-change handlers.
                _inicializando = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al inicializar: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the top header panel, the bottom totals and buttons panel, and the line grid. In
        /// read-only mode btnGuardar and chkConfirmarAuto are never created and stay null. The grid
        /// is added to Controls before the docked panels so that, under WinForms docking order, it
        /// fills the space left between them.
        /// </summary>
        private void InitializeComponent()
        {
            Text = _esNueva ? "Nueva Entrada de Mercancía" : (_soloLectura ? "Ver Entrada de Mercancía" : "Editar Entrada de Mercancía");
            Size = new Size(900, 700);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;

            // === Panel superior ===
            var panelSuperior = new Panel { Dock = DockStyle.Top, Height = 150, BackColor = Color.FromArgb(240, 240, 245), Padding = new Padding(15) };

            int y = 15;
            panelSuperior.Controls.Add(new Label { Text = "Nº Entrada:", Location = new Point(15, y + 3), AutoSize = true });
            txtNumeroEntrada = new TextBox { Location = new Point(100, y), Size = new Size(180, 25), ReadOnly = true, BackColor = Color.FromArgb(230, 230, 230) };
            panelSuperior.Controls.Add(txtNumeroEntrada);

            panelSuperior.Controls.Add(new Label { Text = "Fecha:", Location = new Point(300, y + 3), AutoSize = true });
            dtpFecha = new DateTimePicker { Location = new Point(350, y), Size = new Size(130, 25), Format = DateTimePickerFormat.Short, Enabled = !_soloLectura };
            panelSuperior.Controls.Add(dtpFecha);

            panelSuperior.Controls.Add(new Label { Text = "Nº Albarán:", Location = new Point(500, y + 3), AutoSize = true });
            txtNumeroAlbaran = new TextBox { Location = new Point(580, y), Size = new Size(180, 25), Enabled = !_soloLectura };
            panelSuperior.Controls.Add(txtNumeroAlbaran);

            y += 40;
            panelSuperior.Controls.Add(new Label { Text = "Proveedor:", Location = new Point(15, y + 3), AutoSize = true });
            cboProveedor = new ComboBox { Location = new Point(100, y), Size = new Size(400, 25), DropDownStyle = ComboBoxStyle.DropDownList, Enabled = !_soloLectura };
            panelSuperior.Controls.Add(cboProveedor);

            y += 40;
            panelSuperior.Controls.Add(new Label { Text = "Observaciones:", Location = new Point(15, y + 3), AutoSize = true });
            txtObservaciones = new TextBox { Location = new Point(120, y), Size = new Size(640, 25), Enabled = !_soloLectura };
            panelSuperior.Controls.Add(txtObservaciones);

            // === Panel inferior ===
            var panelInferior = new Panel { Dock = DockStyle.Bottom, Height = 120, BackColor = Color.FromArgb(240, 240, 245), Padding = new Padding(15) };

            var lblFont = new Font("Segoe UI", 11, FontStyle.Regular);
            var lblBoldFont = new Font("Segoe UI", 14, FontStyle.Bold);

            panelInferior.Controls.Add(new Label { Text = "Base Imponible:", Location = new Point(550, 10), AutoSize = true, Font = lblFont });
            lblBaseImponible = new Label { Text = "0,00 €", Location = new Point(700, 10), AutoSize = true, Font = lblFont, TextAlign = ContentAlignment.MiddleRight };
            panelInferior.Controls.Add(lblBaseImponible);

            panelInferior.Controls.Add(new Label { Text = "Total IVA:", Location = new Point(550, 35), AutoSize = true, Font = lblFont });
            lblTotalIva = new Label { Text = "0,00 €", Location = new Point(700, 35), AutoSize = true, Font = lblFont, TextAlign = ContentAlignment.MiddleRight };
            panelInferior.Controls.Add(lblTotalIva);

            panelInferior.Controls.Add(new Label { Text = "TOTAL:", Location = new Point(550, 65), AutoSize = true, Font = lblBoldFont, ForeColor = Color.FromArgb(39, 174, 96) });
            lblTotal = new Label { Text = "0,00 €", Location = new Point(700, 65), AutoSize = true, Font = lblBoldFont, ForeColor = Color.FromArgb(39, 174, 96), TextAlign = ContentAlignment.MiddleRight };
            panelInferior.Controls.Add(lblTotal);

            // Checkbox para confirmar automáticamente
            if (!_soloLectura)
            {
                chkConfirmarAuto = new CheckBox { Text = "Confirmar y actualizar stock", Location = new Point(15, 50), AutoSize = true, Checked = true, Font = new Font("Segoe UI", 9) };
                panelInferior.Controls.Add(chkConfirmarAuto);

                btnGuardar = new Button { Text = "💾 Guardar", Location = new Point(15, 75), Size = new Size(120, 35), BackColor = Color.FromArgb(46, 204, 113), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
                btnGuardar.FlatAppearance.BorderSize = 0;
                btnGuardar.Click += BtnGuardar_Click;
                panelInferior.Controls.Add(btnGuardar);
            }

            btnCancelar = new Button { Text = _soloLectura ? "Cerrar" : "Cancelar", Location = new Point(145, 75), Size = new Size(100, 35), BackColor = Color.FromArgb(149, 165, 166), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10) };
            btnCancelar.FlatAppearance.BorderSize = 0;
            btnCancelar.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            panelInferior.Controls.Add(btnCancelar);

            // === DataGridView ===
            dgvLineas = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = !_soloLectura,
                ReadOnly = _soloLectura,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = true,
                RowHeadersWidth = 30,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 35,
                RowTemplate = { Height = 30 },
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(52, 73, 94),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 9, FontStyle.Bold)
                },
                // Mono no completa los colores que falten en un estilo nuevo (Windows sí): sin ellos el texto no se ve.
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Font = new Font("Segoe UI", 9),
                    ForeColor = SystemColors.ControlText,
                    BackColor = SystemColors.Window,
                    SelectionForeColor = SystemColors.HighlightText,
                    SelectionBackColor = SystemColors.Highlight
                }
            };

            ConfigurarColumnasGrid();
            
            dgvLineas.CellEndEdit += DgvLineas_CellEndEdit;
            dgvLineas.CellValueChanged += DgvLineas_CellValueChanged;
            dgvLineas.CellContentClick += DgvLineas_CellContentClick;
            dgvLineas.UserDeletedRow += (s, e) => RecalcularTotales();

            Controls.Add(dgvLineas);
            Controls.Add(panelInferior);
            Controls.Add(panelSuperior);
        }

        /// <summary>
        /// Column Name values are the keys every other method uses to read and write cells, so
        /// renaming one means changing each lookup. The hidden ArticuloId column holds the Id of
        /// the matched article, which saving requires.
        /// </summary>
        private void ConfigurarColumnasGrid()
        {
            dgvLineas.Columns.Clear();

            var colCodigo = new DataGridViewTextBoxColumn
            {
                Name = "Codigo",
                HeaderText = "Código",
                Width = 100
            };
            dgvLineas.Columns.Add(colCodigo);

            // Columna para botón de buscar
            var colBtnBuscar = new DataGridViewButtonColumn
            {
                Name = "BtnBuscar",
                HeaderText = "",
                Text = "🔍",
                UseColumnTextForButtonValue = true,
                Width = 35,
                FlatStyle = FlatStyle.Flat
            };
            dgvLineas.Columns.Add(colBtnBuscar);

            var colDescripcion = new DataGridViewTextBoxColumn
            {
                Name = "Descripcion",
                HeaderText = "Descripción",
                Width = 250
            };
            dgvLineas.Columns.Add(colDescripcion);

            var colCantidad = new DataGridViewTextBoxColumn
            {
                Name = "Cantidad",
                HeaderText = "Cantidad",
                Width = 80,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
            };
            dgvLineas.Columns.Add(colCantidad);

            var colPrecioUnitario = new DataGridViewTextBoxColumn
            {
                Name = "PrecioUnitario",
                HeaderText = "Precio Unit.",
                Width = 90,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "N2" }
            };
            dgvLineas.Columns.Add(colPrecioUnitario);

            var colDescuento = new DataGridViewTextBoxColumn
            {
                Name = "Descuento",
                HeaderText = "Dto. %",
                Width = 60,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
            };
            dgvLineas.Columns.Add(colDescuento);

            var colTipoIva = new DataGridViewComboBoxColumn
            {
                Name = "TipoIva",
                HeaderText = "IVA",
                Width = 80,
                FlatStyle = FlatStyle.Flat
            };
            // Item texts follow the "code - percent" form that ObtenerCodigoIva parses from the
            // leading number. They must match what ObtenerTextoIva returns, or a row filled from
            // an article would hold a value the list does not contain.
            colTipoIva.Items.Add("3 - 21%");
            colTipoIva.Items.Add("2 - 10%");
            colTipoIva.Items.Add("1 - 4%");
            colTipoIva.Items.Add("0 - 0%");
            dgvLineas.Columns.Add(colTipoIva);

            // Read-only for the user; CalcularImporteFila writes it, and CargarDatos writes it
            // when loading.
            var colImporte = new DataGridViewTextBoxColumn
            {
                Name = "Importe",
                HeaderText = "Importe",
                Width = 90,
                ReadOnly = true,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "N2", BackColor = Color.FromArgb(245, 245, 245) }
            };
            dgvLineas.Columns.Add(colImporte);

            var colArticuloId = new DataGridViewTextBoxColumn
            {
                Name = "ArticuloId",
                Visible = false
            };
            dgvLineas.Columns.Add(colArticuloId);
        }

        /// <summary>
        /// Index -1 leaves no supplier selected, which is the condition the save button checks
        /// first.
        /// </summary>
        private void CargarProveedores()
        {
            _proveedores = _proveedorRepository.ObtenerActivos();
            cboProveedor.DataSource = _proveedores;
            cboProveedor.DisplayMember = "Nombre";
            cboProveedor.ValueMember = "Id";
            cboProveedor.SelectedIndex = -1;
        }

        /// <summary>
        /// The whole article list is loaded once; typed codes are matched only against this cached
        /// list.
        /// </summary>
        private void CargarArticulos()
        {
            _articulos = _articuloRepository.ObtenerTodos();
        }

        /// <summary>
        /// Importe shows each line's stored ImporteTotal rather than a recomputed value, because
        /// _inicializando is still true and the value-change handler returns early. The total
        /// labels are then computed once from the filled cells.
        /// </summary>
        private void CargarDatos()
        {
            if (_entrada == null) return;

            txtNumeroEntrada.Text = _entrada.NumeroEntrada;
            dtpFecha.Value = _entrada.Fecha;
            cboProveedor.SelectedValue = _entrada.ProveedorId;
            txtNumeroAlbaran.Text = _entrada.NumeroAlbaran;
            txtObservaciones.Text = _entrada.Observaciones;

            foreach (var linea in _entrada.Lineas)
            {
                int rowIndex = dgvLineas.Rows.Add();
                dgvLineas.Rows[rowIndex].Cells["ArticuloId"].Value = linea.ArticuloId;
                dgvLineas.Rows[rowIndex].Cells["Codigo"].Value = linea.CodigoArticulo;
                dgvLineas.Rows[rowIndex].Cells["Descripcion"].Value = linea.Descripcion;
                dgvLineas.Rows[rowIndex].Cells["Cantidad"].Value = linea.Cantidad;
                dgvLineas.Rows[rowIndex].Cells["PrecioUnitario"].Value = linea.PrecioUnitario;
                dgvLineas.Rows[rowIndex].Cells["Descuento"].Value = linea.PorcentajeDescuento;
                dgvLineas.Rows[rowIndex].Cells["TipoIva"].Value = ObtenerTextoIva(linea.TipoIva);
                dgvLineas.Rows[rowIndex].Cells["Importe"].Value = linea.ImporteTotal;
            }

            RecalcularTotales();
        }

        /// <summary>
        /// Defaults are quantity 1, discount 0 and 21% IVA. The code stays empty, so totals and
        /// saving ignore the row until an article is entered.
        /// </summary>
        private void AgregarFilaVacia()
        {
            int rowIndex = dgvLineas.Rows.Add();
            dgvLineas.Rows[rowIndex].Cells["Cantidad"].Value = 1m;
            dgvLineas.Rows[rowIndex].Cells["Descuento"].Value = 0m;
            dgvLineas.Rows[rowIndex].Cells["TipoIva"].Value = "3 - 21%";
        }

        /// <summary>
        /// Only clicks on the search button column do anything; header clicks have a negative index
        /// and are ignored.
        /// </summary>
        private void DgvLineas_CellContentClick(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;

            // Si es la columna del botón de buscar
            if (dgvLineas.Columns[e.ColumnIndex].Name == "BtnBuscar")
            {
                // The row changes only when the dialog closes with OK and an article selected.
                using var frmBuscar = new FormBuscarArticulo();
                if (frmBuscar.ShowDialog(this) == DialogResult.OK && frmBuscar.ArticuloSeleccionado != null)
                {
                    var articulo = frmBuscar.ArticuloSeleccionado;
                    
                    // Rellenar la fila con los datos del artículo seleccionado
                    var row = dgvLineas.Rows[e.RowIndex];
                    // Writing the hidden ArticuloId is what lets this row pass the existence check
                    // when saving.
                    row.Cells["ArticuloId"].Value = articulo.Id;
                    row.Cells["Codigo"].Value = articulo.Codigo;
                    row.Cells["Descripcion"].Value = articulo.Descripcion;
                    row.Cells["PrecioUnitario"].Value = articulo.Precio;
                    row.Cells["TipoIva"].Value = ObtenerTextoIva(articulo.TipoIva);
                    
                    // Si no hay cantidad, poner 1 por defecto
                    if (row.Cells["Cantidad"].Value == null || 
                        !decimal.TryParse(row.Cells["Cantidad"].Value.ToString(), out decimal cantidad) || 
                        cantidad == 0)
                    {
                        // A quantity that is missing, unparsable or zero becomes 1. Any other
                        // typed value, including a negative one, is kept.
                        row.Cells["Cantidad"].Value = 1m;
                    }
                    
                    CalcularImporteFila(e.RowIndex);
                    RecalcularTotales();
                    
                    // Añadir fila vacía si es la última
                    if (e.RowIndex == dgvLineas.Rows.Count - 1)
                    {
                        // Choosing an article in the last row appends a blank row, so one is
                        // always ready for the next article.
                        AgregarFilaVacia();
                    }
                }
            }
        }

        /// <summary>
        /// After a code is typed, the article's data fills the row, and a new blank row is added
        /// when the last row now has a code.
        /// </summary>
        private void DgvLineas_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
        {
            // Ignorar si estamos inicializando o no hay datos válidos
            if (_inicializando || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (dgvLineas == null || dgvLineas.Columns.Count == 0) return;

            var row = dgvLineas.Rows[e.RowIndex];
            
            // Si se escribió código manualmente, buscar artículo
            if (dgvLineas.Columns[e.ColumnIndex].Name == "Codigo")
            {
                string? codigo = row.Cells["Codigo"]?.Value?.ToString();
                // An empty code changes nothing, so the row keeps whatever ArticuloId it already
                // had.
                if (!string.IsNullOrEmpty(codigo) && _articulos != null)
                {
                    // Buscar por código exacto
                    var articulo = _articulos.FirstOrDefault(a => 
                        a.Codigo?.Equals(codigo, StringComparison.OrdinalIgnoreCase) == true);
                    
                    // The match ignores only letter case; for example, a typed "abc1" finds an
                    // article coded "ABC1".
                    if (articulo != null)
                    {
                        row.Cells["ArticuloId"].Value = articulo.Id;
                        row.Cells["Descripcion"].Value = articulo.Descripcion;
                        row.Cells["PrecioUnitario"].Value = articulo.Precio;
                        row.Cells["TipoIva"].Value = ObtenerTextoIva(articulo.TipoIva);
                    }
                    else
                    {
                        // Un código sin artículo no conserva el artículo anterior de la fila.
                        row.Cells["ArticuloId"].Value = null;
                    }
                }
            }
            
            // Si es la última fila, añadir nueva vacía
            if (e.RowIndex == dgvLineas.Rows.Count - 1)
            {
                // Verificar si tiene código para añadir nueva fila
                if (!string.IsNullOrEmpty(row.Cells["Codigo"]?.Value?.ToString()))
                {
                    // Edits in other cells of a blank last row add nothing; the row must carry a
                    // code, found or not.
                    AgregarFilaVacia();
                }
            }
        }

        /// <summary>
        /// Only the four inputs of the amount trigger work, and each such change recomputes that
        /// row and then the totals over every row.
        /// </summary>
        private void DgvLineas_CellValueChanged(object? sender, DataGridViewCellEventArgs e)
        {
            if (_inicializando || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (dgvLineas == null || dgvLineas.Columns.Count == 0) return;

            var columnName = dgvLineas.Columns[e.ColumnIndex].Name;
            
            if (columnName == "Cantidad" || columnName == "PrecioUnitario" || 
                columnName == "Descuento" || columnName == "TipoIva")
            {
                CalcularImporteFila(e.RowIndex);
                RecalcularTotales();
            }
        }

        /// <summary>
        /// Line amount is quantity times price, minus the discount percent, plus IVA. For example,
        /// 10 × 5.00 with 10% discount gives 50 − 5 = 45, and 21% IVA adds 9.45, so Importe is
        /// 54.45.
        /// </summary>
        private void CalcularImporteFila(int rowIndex)
        {
            if (dgvLineas == null || rowIndex < 0 || rowIndex >= dgvLineas.Rows.Count) return;
            
            var row = dgvLineas.Rows[rowIndex];
            if (row.Cells["Cantidad"] == null) return;

            double cantidad = 0, precio = 0, descuento = 0, porcentajeIva = 0;
            
            // A failed parse leaves the value at 0, so a blank or invalid cell counts as zero.
            // Parsing uses the current culture's number format.
            double.TryParse(row.Cells["Cantidad"].Value?.ToString(), out cantidad);
            double.TryParse(row.Cells["PrecioUnitario"].Value?.ToString(), out precio);
            double.TryParse(row.Cells["Descuento"].Value?.ToString(), out descuento);
            porcentajeIva = ObtenerPorcentajeIva(row.Cells["TipoIva"].Value?.ToString());

            double baseSinDto = cantidad * precio;
            double importeDto = baseSinDto * (descuento / 100);
            double baseImponible = baseSinDto - importeDto;
            double importeIva = baseImponible * (porcentajeIva / 100);
            double total = baseImponible + importeIva;

            // Importe holds the IVA-included total for the line, not its base.
            row.Cells["Importe"].Value = total;
        }

        /// <summary>
        /// Totals are recomputed from the input cells of every row with a code, not summed from
        /// Importe. For example, 10 × 5.00 at 21% plus 2 × 20.00 with 50% discount at 10% gives a
        /// base of 50 + 20 = 70.00, IVA of 10.50 + 2.00 = 12.50, and a total of 82.50.
        /// </summary>
        private void RecalcularTotales()
        {
            if (dgvLineas == null || lblBaseImponible == null) return;

            double baseImponible = 0, totalIva = 0;

            foreach (DataGridViewRow row in dgvLineas.Rows)
            {
                if (row.Cells["Codigo"] == null) continue;
                if (string.IsNullOrEmpty(row.Cells["Codigo"].Value?.ToString())) continue;

                double cantidad, precio, descuento;
                
                if (double.TryParse(row.Cells["Cantidad"].Value?.ToString(), out cantidad) &&
                    double.TryParse(row.Cells["PrecioUnitario"].Value?.ToString(), out precio))
                {
                    // Unlike quantity and price, an unparsable discount does not skip the row; it
                    // counts as 0.
                    if (!double.TryParse(row.Cells["Descuento"].Value?.ToString(), out descuento))
                        descuento = 0;
                    
                    double porcentajeIva = ObtenerPorcentajeIva(row.Cells["TipoIva"].Value?.ToString());

                    double baseSinDto = cantidad * precio;
                    double importeDto = baseSinDto * (descuento / 100);
                    double baseLinea = baseSinDto - importeDto;
                    double iva = baseLinea * (porcentajeIva / 100);

                    baseImponible += baseLinea;
                    totalIva += iva;
                }
            }

            // The N2 format uses the current culture, so the separators follow the system locale.
            lblBaseImponible.Text = $"{baseImponible:N2} €";
            lblTotalIva.Text = $"{totalIva:N2} €";
            lblTotal.Text = $"{baseImponible + totalIva:N2} €";
        }

        /// <summary>
        /// Checks run in order and the first failure stops the save with nothing written: supplier,
        /// then each row's article, then its quantity, then at least one line.
        /// </summary>
        private void BtnGuardar_Click(object? sender, EventArgs e)
        {
            if (cboProveedor.SelectedIndex < 0)
            {
                MessageBox.Show("Debe seleccionar un proveedor.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                cboProveedor.Focus();
                return;
            }

            var lineasValidas = new List<LineaEntradaMercancia>();
            
            foreach (DataGridViewRow row in dgvLineas.Rows)
            {
                // Rows without a code are skipped, which drops the trailing blank row.
                if (string.IsNullOrEmpty(row.Cells["Codigo"].Value?.ToString()))
                    continue;

                var articuloIdValor = row.Cells["ArticuloId"].Value;
                // A typed code with no match leaves ArticuloId null, so the save stops at the
                // first such row and names its code.
                if (articuloIdValor == null || articuloIdValor == DBNull.Value)
                {
                    MessageBox.Show($"El artículo con código '{row.Cells["Codigo"].Value}' no existe.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Quantity must parse as a decimal greater than zero.
                if (!decimal.TryParse(row.Cells["Cantidad"].Value?.ToString(), out decimal cantidad) || cantidad <= 0)
                {
                    MessageBox.Show("La cantidad debe ser mayor que cero.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // A price or discount that does not parse is saved as 0, and the IVA code comes
                // from the leading number of the combo text.
                lineasValidas.Add(new LineaEntradaMercancia
                {
                    ArticuloId = Convert.ToInt32(articuloIdValor),
                    CodigoArticulo = row.Cells["Codigo"].Value?.ToString() ?? "",
                    Descripcion = row.Cells["Descripcion"].Value?.ToString() ?? "",
                    Cantidad = cantidad,
                    PrecioUnitario = decimal.TryParse(row.Cells["PrecioUnitario"].Value?.ToString(), out decimal precioUnitario) ? precioUnitario : 0,
                    PorcentajeDescuento = decimal.TryParse(row.Cells["Descuento"].Value?.ToString(), out decimal descuento) ? descuento : 0,
                    TipoIva = ObtenerCodigoIva(row.Cells["TipoIva"].Value?.ToString())
                });
            }

            if (lineasValidas.Count == 0)
            {
                MessageBox.Show("Debe agregar al menos una línea.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Every saved receipt starts as Pendiente; stock changes only through ConfirmarEntrada
            // below.
            var entrada = new EntradaMercancia
            {
                NumeroEntrada = txtNumeroEntrada.Text,
                Fecha = dtpFecha.Value,
                ProveedorId = (int)cboProveedor.SelectedValue,
                // The list of receipts shows the supplier name stored with the receipt.
                ProveedorNombre = ((Proveedor)cboProveedor.SelectedItem).Nombre,
                NumeroAlbaran = txtNumeroAlbaran.Text.Trim(),
                Observaciones = txtObservaciones.Text.Trim(),
                Estado = EstadoEntrada.Pendiente,
                Lineas = lineasValidas
            };

            // Header totals are summed from the amounts the line objects expose, not read back
            // from the grid labels.
            entrada.BaseImponible = lineasValidas.Sum(l => l.ImporteBase);
            entrada.TotalIva = lineasValidas.Sum(l => l.ImporteIva);
            entrada.Total = lineasValidas.Sum(l => l.ImporteTotal);

            try
            {
                int id;
                // Insert returns the new Id; editing reuses the Id of the receipt passed to the
                // constructor, so the update targets that same receipt.
                if (_esNueva)
                {
                    id = _entradaRepository.Insertar(entrada);
                }
                else
                {
                    // Una entrada pendiente que se edita se guarda sobre sí misma.
                    id = entrada.Id = _entrada!.Id;
                    _entradaRepository.Actualizar(entrada);
                }
                
                // Si está marcado el checkbox, confirmar automáticamente
                if (chkConfirmarAuto != null && chkConfirmarAuto.Checked)
                {
                    // Confirmation runs after the save. If it throws, the saved entry remains
                    // Pendiente, the error is shown and the form stays open.
                    _entradaRepository.ConfirmarEntrada(id);
                    MessageBox.Show("Entrada guardada y confirmada. Stock actualizado.", "Éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("Entrada guardada como pendiente.\nRecuerde confirmarla para actualizar el stock.", "Éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                
                // The form returns OK only after a successful save, so the caller can tell a save
                // from a cancel; on an exception the form stays open with its data.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al guardar: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Codes outside 0 to 3 fall back to the 21% item.
        /// </summary>
        private static string ObtenerTextoIva(int tipoIva)
        {
            return tipoIva switch
            {
                0 => "0 - 0%",
                1 => "1 - 4%",
                2 => "2 - 10%",
                3 => "3 - 21%",
                _ => "3 - 21%"
            };
        }

        /// <summary>
        /// Reads the number before the first space, so "2 - 10%" becomes "2" and then 2. Empty or
        /// non-numeric text gives 3, and any other parsed number is returned as it is.
        /// </summary>
        private static int ObtenerCodigoIva(string? textoIva)
        {
            if (string.IsNullOrEmpty(textoIva)) return 3;
            var partes = textoIva.Split(' ');
            if (partes.Length > 0 && int.TryParse(partes[0], out int codigo))
                return codigo;
            return 3;
        }

        /// <summary>
        /// Maps an IVA code to its percent, and any code other than 0, 1 or 2 gives 21.
        /// </summary>
        private static double ObtenerPorcentajeIva(string? textoIva)
        {
            int codigo = ObtenerCodigoIva(textoIva);
            return codigo switch
            {
                0 => 0,
                1 => 4,
                2 => 10,
                3 => 21,
                _ => 21
            };
        }
    }
}
