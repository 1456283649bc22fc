/*
 * Lets a user set an article's stock to a counted quantity and records each change as an
 * adjustment. On load the form reads every article into an in-memory list and the adjustment
 * history into a second tab, and searching filters only that list. Picking a grid row copies the
 * article into _articuloSeleccionado, fills the detail panel and enables saving, while the
 * quantity box shows the signed difference as it changes. Saving asks for confirmation, writes an
 * AjusteInventario through the adjustment repository, then reloads both grids and clears the
 * selection; the selected article and the cached list are the state every handler shares.
 */
using POS_Sistema.Data;
using POS_Sistema.Models;

namespace POS_Sistema.Forms;

public class FormAjusteInventario : Form
{
    private TextBox txtBuscar;
    private Button btnBuscar;
    private DataGridView dgvArticulos;
    private Panel panelArticulo;
    private Label lblCodigo;
    private Label lblDescripcion;
    private Label lblStockActual;
    private NumericUpDown nudNuevaCantidad;
    private Label lblDiferencia;
    private ComboBox cboTipoAjuste;
    private TextBox txtMotivo;
    private Button btnGuardar;
    private Button btnLimpiar;
    private DataGridView dgvHistorial;
    private TabControl tabControl;

    private readonly ArticuloRepository _articuloRepository;
    private readonly AjusteInventarioRepository _ajusteRepository;
    /// <summary>
    /// Cache of the articles from the last successful CargarArticulos; searching and row lookup
    /// read only this list, so stock changes made elsewhere appear only after a reload.
    /// </summary>
    private List<Articulo> _articulos = new();
    /// <summary>
    /// The article whose data fills the detail panel; null means nothing is selected, which keeps
    /// the difference handler idle, and LimpiarSeleccion disables the save button when it sets this
    /// back to null.
    /// </summary>
    private Articulo? _articuloSeleccionado;

    public FormAjusteInventario()
    {
        // The repositories exist before InitializeComponent and before Load fires, so the load
        // handlers can use them at once.
        _articuloRepository = new ArticuloRepository();
        _ajusteRepository = new AjusteInventarioRepository();

        InitializeComponent();

        // Data is read on Load rather than here, once the controls built by InitializeComponent
        // exist.
        Load += FormAjusteInventario_Load;
    }

    private void FormAjusteInventario_Load(object? sender, EventArgs e)
    {
        // Each load has its own try so a failure reading articles does not skip the history; both
        // methods already show their own error box, and anything else escaping them is dropped
        // here.
        try { CargarArticulos(); } catch { }
        try { CargarHistorial(); } catch { }
    }

    private void InitializeComponent()
    {
        Text = "Ajuste de Inventario";
        Size = new Size(1000, 700);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(245, 245, 245);
        MinimumSize = new Size(900, 600);

        tabControl = new TabControl
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10f)
        };

        // Tab 1: Ajuste
        var tabAjuste = new TabPage("📝 Realizar Ajuste") { Padding = new Padding(10) };
        CrearPanelAjuste(tabAjuste);
        tabControl.TabPages.Add(tabAjuste);

        // Tab 2: Historial
        var tabHistorial = new TabPage("📋 Historial de Ajustes") { Padding = new Padding(10) };
        CrearPanelHistorial(tabHistorial);
        tabControl.TabPages.Add(tabHistorial);

        Controls.Add(tabControl);
    }

    private void CrearPanelAjuste(TabPage tab)
    {
        // Panel inferior para datos del artículo
        panelArticulo = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 180,
            BackColor = Color.White,
            Padding = new Padding(15),
            BorderStyle = BorderStyle.FixedSingle
        };
        // Must run after panelArticulo is created, since every detail control is added to it.
        CrearControlesAjuste();
        tab.Controls.Add(panelArticulo);

        // Panel de búsqueda
        var panelBuscar = new Panel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(5) };
        var lblBuscar = new Label { Text = "Buscar artículo:", Location = new Point(10, 15), AutoSize = true, Font = new Font("Segoe UI", 10f) };
        txtBuscar = new TextBox { Location = new Point(130, 12), Size = new Size(300, 25), Font = new Font("Segoe UI", 10f) };
        // Enter in the search box runs the same filter as the button.
        txtBuscar.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) BuscarArticulos(); };
        btnBuscar = new Button { Text = "🔍 Buscar", Location = new Point(440, 10), Size = new Size(100, 30), BackColor = Color.FromArgb(52, 152, 219), ForeColor = Color.White };
        btnBuscar.FlatStyle = FlatStyle.Flat;
        btnBuscar.Click += (s, e) => BuscarArticulos();
        panelBuscar.Controls.AddRange(new Control[] { lblBuscar, txtBuscar, btnBuscar });
        tab.Controls.Add(panelBuscar);

        // DataGridView de artículos
        dgvArticulos = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            BackgroundColor = Color.White,
            Font = new Font("Segoe UI", 9f)
        };
        dgvArticulos.SelectionChanged += DgvArticulos_SelectionChanged;
        tab.Controls.Add(dgvArticulos);
        // Docking runs from the last control added back to the first, so the Fill grid must come
        // to the front to take only the space the two panels leave.
        dgvArticulos.BringToFront();
    }

    private void CrearControlesAjuste()
    {
        var labelFont = new Font("Segoe UI", 10f);
        var valueFont = new Font("Segoe UI", 10f, FontStyle.Bold);
        
        // Rows are placed by hand: y is 5, then 35, then 70 for the separator, 80 for type and
        // reason, and 120 for the buttons, whose 35-pixel height ends at 155 inside the 180-pixel
        // panel; x2 is the left edge of the second column.
        int y = 5;
        int x2 = 480;

        // Fila 1: Código y Descripción
        panelArticulo.Controls.Add(new Label { Text = "Código:", Location = new Point(10, y), AutoSize = true, Font = labelFont });
        lblCodigo = new Label { Text = "-", Location = new Point(90, y), AutoSize = true, Font = valueFont };
        panelArticulo.Controls.Add(lblCodigo);
        
        panelArticulo.Controls.Add(new Label { Text = "Descripción:", Location = new Point(x2, y), AutoSize = true, Font = labelFont });
        lblDescripcion = new Label { Text = "-", Location = new Point(x2 + 90, y), AutoSize = true, Font = valueFont, MaximumSize = new Size(350, 0) };
        panelArticulo.Controls.Add(lblDescripcion);

        y += 30;

        // Fila 2: Stock actual y Nueva cantidad
        panelArticulo.Controls.Add(new Label { Text = "Stock Actual:", Location = new Point(10, y), AutoSize = true, Font = labelFont });
        lblStockActual = new Label { Text = "-", Location = new Point(110, y), AutoSize = true, Font = valueFont, ForeColor = Color.FromArgb(52, 152, 219) };
        panelArticulo.Controls.Add(lblStockActual);

        panelArticulo.Controls.Add(new Label { Text = "Nueva Cantidad:", Location = new Point(250, y), AutoSize = true, Font = labelFont });
        // Two decimals and a 0–99999 range bound every quantity that can be saved, so a negative
        // stock cannot be entered here.
        nudNuevaCantidad = new NumericUpDown { Location = new Point(380, y - 3), Size = new Size(100, 25), Font = valueFont, DecimalPlaces = 2, Maximum = 99999, Minimum = 0 };
        nudNuevaCantidad.ValueChanged += NudNuevaCantidad_ValueChanged;
        panelArticulo.Controls.Add(nudNuevaCantidad);

        panelArticulo.Controls.Add(new Label { Text = "Diferencia:", Location = new Point(x2, y), AutoSize = true, Font = labelFont });
        lblDiferencia = new Label { Text = "0", Location = new Point(x2 + 80, y), AutoSize = true, Font = valueFont };
        panelArticulo.Controls.Add(lblDiferencia);

        y += 35;

        // Separador
        var separador = new Label { BorderStyle = BorderStyle.Fixed3D, Location = new Point(10, y), Size = new Size(920, 2) };
        panelArticulo.Controls.Add(separador);
        y += 10;

        // Fila 3: Tipo de ajuste y Motivo
        panelArticulo.Controls.Add(new Label { Text = "Tipo de Ajuste:", Location = new Point(10, y), AutoSize = true, Font = labelFont });
        cboTipoAjuste = new ComboBox { Location = new Point(110, y - 3), Size = new Size(180, 25), Font = labelFont, DropDownStyle = ComboBoxStyle.DropDownList };
        // BtnGuardar_Click casts SelectedIndex straight to TipoAjusteInventario, so this item
        // order must match the numeric values of that enum; reordering the list would store a
        // different type.
        cboTipoAjuste.Items.AddRange(new object[] { "Inventario físico", "Merma/Pérdida", "Devolución", "Corrección", "Stock inicial" });
        // Index 0 is the default here and again after each LimpiarSeleccion.
        cboTipoAjuste.SelectedIndex = 0;
        panelArticulo.Controls.Add(cboTipoAjuste);

        panelArticulo.Controls.Add(new Label { Text = "Motivo:", Location = new Point(310, y), AutoSize = true, Font = labelFont });
        txtMotivo = new TextBox { Location = new Point(370, y - 3), Size = new Size(350, 25), Font = labelFont };
        panelArticulo.Controls.Add(txtMotivo);

        y += 40;

        // Botones
        btnGuardar = new Button { Text = "✅ Guardar Ajuste", Location = new Point(10, y), Size = new Size(150, 35), BackColor = Color.FromArgb(46, 204, 113), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = valueFont, Enabled = false };
        btnGuardar.Click += BtnGuardar_Click;
        panelArticulo.Controls.Add(btnGuardar);

        btnLimpiar = new Button { Text = "❌ Limpiar", Location = new Point(170, y), Size = new Size(100, 35), BackColor = Color.FromArgb(149, 165, 166), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = labelFont };
        btnLimpiar.Click += (s, e) => LimpiarSeleccion();
        panelArticulo.Controls.Add(btnLimpiar);
    }

    private void CrearPanelHistorial(TabPage tab)
    {
        dgvHistorial = new DataGridView
        {
            Dock = DockStyle.Fill,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            BackgroundColor = Color.White,
            Font = new Font("Segoe UI", 9f)
        };
        tab.Controls.Add(dgvHistorial);
    }

    private void CargarArticulos()
    {
        try
        {
            // If the read throws, _articulos keeps its previous list and the grid is not touched.
            _articulos = _articuloRepository.ObtenerTodos();
            MostrarArticulos(_articulos);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al cargar artículos: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void MostrarArticulos(List<Articulo> articulos)
    {
        // Returns if the grid has not yet been built by CrearPanelAjuste.
        if (dgvArticulos == null) return;
        // The projection decides the column names used below; Id stays in the data but is hidden
        // so the selection handler can map a row back to its article. Stock values are bound as N2
        // strings, not numbers.
        dgvArticulos.DataSource = articulos.Select(a => new
        {
            a.Id,
            a.Codigo,
            a.Descripcion,
            Familia = a.FamiliaNombre,
            Existencias = a.Existencias.ToString("N2"),
            StockMin = a.StockMinimo.ToString("N2")
        }).ToList();

        // These lookups by name are tied to the property names of the projection above; renaming
        // one there means renaming it here too.
        if (dgvArticulos.Columns.Count > 0)
        {
            dgvArticulos.Columns["Id"].Visible = false;
            dgvArticulos.Columns["Codigo"].HeaderText = "Código";
            dgvArticulos.Columns["Descripcion"].HeaderText = "Descripción";
            dgvArticulos.Columns["Existencias"].HeaderText = "Stock";
            dgvArticulos.Columns["StockMin"].HeaderText = "Mínimo";
            dgvArticulos.Columns["Codigo"].Width = 100;
            dgvArticulos.Columns["Existencias"].Width = 80;
            dgvArticulos.Columns["StockMin"].Width = 80;
        }
    }

    private void BuscarArticulos()
    {
        // Matching is a case-insensitive substring test on code or description against the cached
        // list, with no repository call; for example "ab" matches the code "CAB-01". A blank box
        // shows the whole list again.
        var busqueda = txtBuscar.Text.Trim().ToLower();
        if (string.IsNullOrEmpty(busqueda))
        {
            MostrarArticulos(_articulos);
            return;
        }

        var filtrados = _articulos.Where(a => 
            a.Codigo.ToLower().Contains(busqueda) || 
            a.Descripcion.ToLower().Contains(busqueda)
        ).ToList();
        
        MostrarArticulos(filtrados);
    }

    private void DgvArticulos_SelectionChanged(object? sender, EventArgs e)
    {
        try
        {
            // Rebinding the grid raises SelectionChanged while rows, columns or cells may not be
            // ready; these checks return quietly in that case, and the catch below drops any other
            // failure.
            if (dgvArticulos.SelectedRows.Count == 0) return;
            
            // Verificar que las columnas existan (cuando el grid se está cargando el Count es 0)
            if (dgvArticulos.Columns.Count == 0) return;
            if (!dgvArticulos.Columns.Contains("Id")) return;
            
            var row = dgvArticulos.SelectedRows[0];
            if (row.Cells["Id"].Value == null) return;
            
            // The hidden Id cell holds the int from the projection; the article is then taken from
            // the cache, so a row whose Id is not in _articulos changes nothing.
            var id = (int)row.Cells["Id"].Value;
            _articuloSeleccionado = _articulos.FirstOrDefault(a => a.Id == id);
            
            if (_articuloSeleccionado != null)
            {
                MostrarArticuloSeleccionado();
            }
        }
        catch { }
    }

    private void MostrarArticuloSeleccionado()
    {
        if (_articuloSeleccionado == null) return;
        
        lblCodigo.Text = _articuloSeleccionado.Codigo;
        lblDescripcion.Text = _articuloSeleccionado.Descripcion;
        lblStockActual.Text = $"{_articuloSeleccionado.Existencias:N2} unidades";
        // This assignment raises ValueChanged while _articuloSeleccionado is already set, so the
        // difference handler runs. The lines after it then overwrite the label with a plain "0"
        // in black. A stock outside the 0–99999 range starts the count at the nearest limit.
        nudNuevaCantidad.Value = Math.Min(nudNuevaCantidad.Maximum, Math.Max(nudNuevaCantidad.Minimum, (decimal)_articuloSeleccionado.Existencias));
        lblDiferencia.Text = "0";
        lblDiferencia.ForeColor = Color.Black;
        txtMotivo.Text = "";
        btnGuardar.Enabled = true;
    }

    private void NudNuevaCantidad_ValueChanged(object? sender, EventArgs e)
    {
        // With nothing selected there is no stock to compare, as when LimpiarSeleccion resets the
        // box to 0.
        if (_articuloSeleccionado == null) return;
        
        // Example: stock 10 and a new count of 12.5 gives "+2.50 (entrada)" in green; a count of 7
        // gives "-3.00 (salida)" in red, since N2 keeps the minus sign.
        var diferencia = (double)nudNuevaCantidad.Value - _articuloSeleccionado.Existencias;
        if (diferencia > 0)
        {
            lblDiferencia.Text = $"+{diferencia:N2} (entrada)";
            lblDiferencia.ForeColor = Color.FromArgb(46, 204, 113);
        }
        else if (diferencia < 0)
        {
            lblDiferencia.Text = $"{diferencia:N2} (salida)";
            lblDiferencia.ForeColor = Color.FromArgb(231, 76, 60);
        }
        else
        {
            lblDiferencia.Text = "0 (sin cambio)";
            lblDiferencia.ForeColor = Color.Gray;
        }
    }

    private void BtnGuardar_Click(object? sender, EventArgs e)
    {
        if (_articuloSeleccionado == null)
        {
            MessageBox.Show("Seleccione un artículo.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var nuevaCantidad = (double)nudNuevaCantidad.Value;
        // Equal quantities are rejected before the confirmation, so this form never records a
        // zero-difference adjustment.
        if (nuevaCantidad == _articuloSeleccionado.Existencias)
        {
            MessageBox.Show("La cantidad nueva es igual a la actual. No hay cambio.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var diferencia = nuevaCantidad - _articuloSeleccionado.Existencias;
        var mensaje = $"¿Confirma el ajuste de inventario?\n\n" +
                     $"Artículo: {_articuloSeleccionado.Descripcion}\n" +
                     $"Stock anterior: {_articuloSeleccionado.Existencias:N2}\n" +
                     $"Stock nuevo: {nuevaCantidad:N2}\n" +
                     $"Diferencia: {diferencia:N2}";

        // Any answer but Yes leaves the form unchanged.
        if (MessageBox.Show(mensaje, "Confirmar Ajuste", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        try
        {
            // CantidadAnterior is the stock as cached when the list was loaded, not a fresh read;
            // Usuario is the operating-system account name and the date is local time.
            var ajuste = new AjusteInventario
            {
                ArticuloId = _articuloSeleccionado.Id,
                ArticuloCodigo = _articuloSeleccionado.Codigo,
                ArticuloDescripcion = _articuloSeleccionado.Descripcion,
                CantidadAnterior = _articuloSeleccionado.Existencias,
                CantidadNueva = nuevaCantidad,
                TipoAjuste = (TipoAjusteInventario)cboTipoAjuste.SelectedIndex,
                Motivo = txtMotivo.Text.Trim(),
                Usuario = Environment.UserName,
                FechaAjuste = DateTime.Now
            };

            // If this throws, the catch shows the error and no local state has changed, so the
            // same selection can be saved again.
            _ajusteRepository.RegistrarAjuste(ajuste);
            
            MessageBox.Show("Ajuste registrado correctamente.", "Éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
            
            // Actualizar stock del artículo
            _articuloSeleccionado.Existencias = nuevaCantidad;
            // The cached object already holds the new stock; CargarArticulos then replaces the
            // whole list with a fresh read, and if that read fails the old list keeps the updated
            // value.
            CargarArticulos();
            CargarHistorial();
            // Clearing comes last so any selection raised by rebinding the grid is dropped and the
            // save button ends disabled.
            LimpiarSeleccion();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al guardar ajuste: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void LimpiarSeleccion()
    {
        // Clearing the selection first means the Value = 0 below reaches the difference handler
        // with nothing selected, so it returns before touching the label.
        _articuloSeleccionado = null;
        lblCodigo.Text = "-";
        lblDescripcion.Text = "-";
        lblStockActual.Text = "-";
        nudNuevaCantidad.Value = 0;
        lblDiferencia.Text = "0";
        lblDiferencia.ForeColor = Color.Black;
        txtMotivo.Text = "";
        cboTipoAjuste.SelectedIndex = 0;
        btnGuardar.Enabled = false;
    }

    private void CargarHistorial()
    {
        try
        {
            // Returns if the grid has not yet been built by CrearPanelHistorial.
            if (dgvHistorial == null) return;
            var ajustes = _ajusteRepository.ObtenerTodos();
            // Each row shows a stored adjustment with its date as dd/MM/yyyy HH:mm; the difference
            // gets a leading + when it is zero or positive, so 0 shows as +0.00 and -3 as -3.00.
            dgvHistorial.DataSource = ajustes.Select(a => new
            {
                a.Id,
                Fecha = a.FechaAjuste.ToString("dd/MM/yyyy HH:mm"),
                a.ArticuloCodigo,
                a.ArticuloDescripcion,
                Anterior = a.CantidadAnterior.ToString("N2"),
                Nueva = a.CantidadNueva.ToString("N2"),
                Diferencia = a.Diferencia >= 0 ? $"+{a.Diferencia:N2}" : a.Diferencia.ToString("N2"),
                Tipo = a.TipoAjusteDescripcion,
                a.Motivo,
                a.Usuario
            }).ToList();

            // As in MostrarArticulos, these lookups by name follow the projection's property
            // names.
            if (dgvHistorial.Columns.Count > 0)
            {
                dgvHistorial.Columns["Id"].Visible = false;
                dgvHistorial.Columns["ArticuloCodigo"].HeaderText = "Código";
                dgvHistorial.Columns["ArticuloDescripcion"].HeaderText = "Descripción";
                dgvHistorial.Columns["ArticuloCodigo"].Width = 80;
                dgvHistorial.Columns["Anterior"].Width = 70;
                dgvHistorial.Columns["Nueva"].Width = 70;
                dgvHistorial.Columns["Diferencia"].Width = 80;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al cargar historial: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
