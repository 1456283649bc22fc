/*
 * Runs a point-of-sale sales screen. The left half shows the ticket grid, the totals, the action
 * buttons and an on-screen keypad. The right half shows the current customer, one button per
 * family and the article buttons of the selected family. Article clicks and codes typed on the
 * keypad add lines to `_ventaActual.Lineas`, and every change to that list goes through
 * ActualizarTicket, which rebinds the grid and redraws the totals. Charging opens FormCobro,
 * prints an invoice or a ticket (with a VERI*FACTU record when configured), may send that record
 * in the background, and then starts a fresh sale for the counter customer.
 */
using System.ComponentModel;
using POS_Sistema.Data;
using POS_Sistema.Models;
using POS_Sistema.Services;
using POS_Sistema.Forms;
using POS_Sistema.Helpers;

namespace POS_Sistema;

/// <summary>
/// The form owns one sale at a time in `_ventaActual`. All controls are built in code, and all
/// handlers mutate that sale and then refresh the labels, either through ActualizarTicket or
/// through ActualizarTotales.
/// </summary>
public class FormVentas : Form
{
    // Controles principales
    private DataGridView dgvTicket;
    /// <summary>
    /// Sits between the grid and bindingList. ActualizarTicket swaps the list behind it instead of
    /// creating a new source, so the grid columns and their DataPropertyName mappings stay in
    /// place.
    /// </summary>
    private BindingSource bindingSource;
    /// <summary>
    /// Wraps `_ventaActual.Lineas`. The BindingList(IList) constructor wraps the given list instead
    /// of copying it, so a price edited in the grid is written straight onto the sale's LineaVenta
    /// objects.
    /// </summary>
    private BindingList<LineaVenta> bindingList;
    /// <summary>
    /// These four totals labels are written with identical formats by both ActualizarTicket and
    /// ActualizarTotales, so a format change has to be made in both places.
    /// </summary>
    private Label lblTotalBase;
    private Label lblTotalIva;
    private Label lblTotal;
    private Label lblNumArticulos;
    /// <summary>
    /// Filled by ActualizarInfoCliente. The NIF label stays empty when the customer has no NIF.
    /// </summary>
    private Label lblClienteNombre;
    private Label lblClienteNIF;
    private Button btnBuscarCliente;
    private Button btnNuevoCliente;
    /// <summary>
    /// Holds one button per active family, and each button's Tag carries its Familia so the click
    /// handler can recover it.
    /// </summary>
    private FlowLayoutPanel panelFamilias;
    /// <summary>
    /// Cleared and refilled on every family selection. It also hosts the "no families" and "no
    /// articles" messages.
    /// </summary>
    private FlowLayoutPanel panelArticulos;
    private Button btnCobrar;
    private Button btnCancelar;
    private Button btnEliminarLinea;
    /// <summary>
    /// Built by CrearTecladoNumerico. The display shows a column prefix followed by the value typed
    /// so far.
    /// </summary>
    private Panel panelTecladoNumerico;
    private Label lblTecladoDisplay;

    // Repositorios
    private readonly ArticuloRepository _articuloRepository;
    private readonly FamiliaRepository _familiaRepository;
    private readonly ClienteRepository _clienteRepository;

    // Estado actual
    private Venta _ventaActual = new Venta();
    /// <summary>
    /// NuevaVenta and ActualizarInfoCliente dereference this without a null check. It is assigned
    /// from ObtenerClienteContado or from a search result that has already been checked for null.
    /// </summary>
    private Cliente _clienteActual;
    /// <summary>
    /// Keeps the order returned by ObtenerActivas, and the first entry is selected automatically.
    /// CrearBotonArticulo also searches this list to colour article borders.
    /// </summary>
    private List<Familia> _familias = new List<Familia>();
    private Familia _familiaSeleccionada;

    /// <summary>
    /// The order matters here. InitializeComponent must create the panels and labels before
    /// CargarDatosIniciales fills them, and CargarDatosIniciales must load `_clienteActual` before
    /// NuevaVenta reads its Id, Nombre and NIF.
    /// </summary>
    public FormVentas()
    {
        _articuloRepository = new ArticuloRepository();
        _familiaRepository = new FamiliaRepository();
        _clienteRepository = new ClienteRepository();

        InitializeComponent();
        CargarDatosIniciales();
        NuevaVenta();
    }

    /// <summary>
    /// Layout is suspended while the whole control tree is built, then resumed once at the end.
    /// KeyPreview lets FormVentas_KeyDown see the shortcut keys before the focused grid or button
    /// does.
    /// </summary>
    private void InitializeComponent()
    {
        this.SuspendLayout();

        // Formulario
        this.Text = TituloHelper.ObtenerTitulo("Terminal Punto de Venta");
        this.Size = new Size(1280, 800);
        this.MinimumSize = new Size(1024, 700);
        this.StartPosition = FormStartPosition.CenterScreen;
        this.WindowState = FormWindowState.Maximized;
        this.BackColor = Color.FromArgb(240, 240, 245);
        this.Font = new Font("Segoe UI", 10F);
        this.KeyPreview = true;
        this.KeyDown += FormVentas_KeyDown;

        var splitPrincipal = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            SplitterWidth = 3,
            BackColor = Color.FromArgb(200, 200, 210),
            IsSplitterFixed = true
        };
        _splitPrincipal = splitPrincipal;
        this.Controls.Add(splitPrincipal);

        CrearPanelTicket(splitPrincipal.Panel1);
        CrearPanelDerecho(splitPrincipal.Panel2);

        this.ResumeLayout(false);
    }

    /// <summary>
    /// Stored so OnShown and OnResize can reposition the splitter. OnResize can already run while
    /// InitializeComponent sets Size and WindowState, before this field is assigned, which is why
    /// OnResize checks it for null.
    /// </summary>
    private SplitContainer _splitPrincipal;

    /// <summary>
    /// The split and the family panel height are computed here because widths are only final once
    /// the maximized form is shown.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Gives the ticket side 37.5% of the client width; for example, a 1280-pixel client area
        // puts the splitter at 480.
        _splitPrincipal.SplitterDistance = (int)(this.ClientSize.Width * 0.375);
        // Needs the real width of the family container to work out how many buttons fit on one
        // row.
        AjustarAlturaPanelFamilias();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Skips the update for very small or zero widths, such as the client size reported while
        // the window is minimized.
        if (_splitPrincipal != null && this.ClientSize.Width > 100)
        {
            _splitPrincipal.SplitterDistance = (int)(this.ClientSize.Width * 0.375);
        }
    }

    /// <summary>
    /// Builds the ticket side: the dark totals strip, the row of three buttons, the keypad, and the
    /// editable grid bound to the sale lines.
    /// </summary>
    private void CrearPanelTicket(Panel contenedor)
    {
        contenedor.BackColor = Color.White;
        contenedor.Padding = new Padding(5);

        // The totals strip holds a green total bar and three small labels at fixed coordinates for
        // units, base and IVA.
        var panelTotales = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 100,
            BackColor = Color.FromArgb(45, 52, 70),
            Padding = new Padding(5)
        };
        contenedor.Controls.Add(panelTotales);

        // Label de total - arriba, ocupando casi todo el ancho
        var panelTotalContenedor = new Panel
        {
            Location = new Point(3, 5),
            Size = new Size(panelTotales.Width - 6, 40),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            BackColor = Color.FromArgb(46, 204, 113)
        };
        // The bar's width is taken from panelTotales when the bar is created; the Left|Right
        // anchor then stretches the bar as the strip resizes.
        panelTotales.Controls.Add(panelTotalContenedor);

        lblTotal = new Label
        {
            Text = "0,00 €",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 16, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleCenter
        };
        panelTotalContenedor.Controls.Add(lblTotal);

        // Label de artículos - debajo, izquierda
        lblNumArticulos = new Label
        {
            Text = "0 arts.",
            Location = new Point(5, 50),
            Size = new Size(100, 18),
            Font = new Font("Segoe UI", 8F),
            ForeColor = Color.LightGray
        };
        panelTotales.Controls.Add(lblNumArticulos);

        // Label base - debajo, izquierda
        lblTotalBase = new Label
        {
            Text = "Base: 0,00",
            Location = new Point(5, 68),
            Size = new Size(100, 18),
            Font = new Font("Segoe UI", 8F),
            ForeColor = Color.LightGray
        };
        panelTotales.Controls.Add(lblTotalBase);

        // Label IVA - debajo, centro-derecha
        lblTotalIva = new Label
        {
            Text = "IVA: 0,00",
            Location = new Point(110, 68),
            Size = new Size(100, 18),
            Font = new Font("Segoe UI", 8F),
            ForeColor = Color.LightGray,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        panelTotales.Controls.Add(lblTotalIva);

        // Panel de botones - COBRAR, CANCELAR, BORRAR
        var panelBotonesTicket = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 42,
            BackColor = Color.FromArgb(248, 249, 250),
            Padding = new Padding(2)
        };
        contenedor.Controls.Add(panelBotonesTicket);

        // Removes the line under the grid's current row by calling BtnEliminarLinea_Click, the
        // same handler the Delete key uses.
        btnEliminarLinea = new Button
        {
            Text = "",
            Location = new Point(2, 3),
            Size = new Size(32, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(231, 76, 60),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10),
            Cursor = Cursors.Hand
        };
        btnEliminarLinea.FlatAppearance.BorderSize = 0;
        btnEliminarLinea.Click += BtnEliminarLinea_Click;
        panelBotonesTicket.Controls.Add(btnEliminarLinea);

        // Asks for confirmation only when the ticket has lines, then resets to the counter
        // customer.
        btnCancelar = new Button
        {
            Text = "",
            Location = new Point(36, 3),
            Size = new Size(32, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(149, 165, 166),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10),
            Cursor = Cursors.Hand
        };
        btnCancelar.FlatAppearance.BorderSize = 0;
        btnCancelar.Click += BtnCancelar_Click;
        panelBotonesTicket.Controls.Add(btnCancelar);

        // The Left|Right anchor makes this button take the width left over after the two 32-pixel
        // buttons.
        btnCobrar = new Button
        {
            Text = "COBRAR",
            Location = new Point(70, 3),
            Size = new Size(145, 34),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(46, 204, 113),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        btnCobrar.FlatAppearance.BorderSize = 0;
        btnCobrar.Click += BtnCobrar_Click;
        panelBotonesTicket.Controls.Add(btnCobrar);

        // Teclado numérico - anclado ENCIMA de botones
        CrearTecladoNumerico(contenedor);

        // DataGridView del ticket - llena el espacio restante
        dgvTicket = new DataGridView
        {
            Dock = DockStyle.Fill,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            RowHeadersVisible = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            ColumnHeadersVisible = true,
            ColumnHeadersHeight = 40,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            RowTemplate = { Height = 28 },
            Font = new Font("Segoe UI", 9),
            AutoGenerateColumns = false,
            EnableHeadersVisualStyles = false,
            EditMode = DataGridViewEditMode.EditOnEnter
        };

        // EnableHeadersVisualStyles is false, so this header style is actually used instead of the
        // system theme.
        dgvTicket.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(44, 62, 80),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Alignment = DataGridViewContentAlignment.MiddleCenter
        };
        dgvTicket.DefaultCellStyle.SelectionBackColor = Color.FromArgb(52, 152, 219);
        dgvTicket.DefaultCellStyle.SelectionForeColor = Color.White;

        // A PVP entry that cannot be converted to the bound type raises DataError. Setting
        // ThrowException to false stops the grid from throwing on it.
        dgvTicket.DataError += (s, e) => e.ThrowException = false;
        // Clamps values typed into the grid and refreshes the totals; see
        // DgvTicket_CellValueChanged.
        dgvTicket.CellValueChanged += DgvTicket_CellValueChanged;

        // Columnas del ticket
        dgvTicket.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Codigo",
            HeaderText = "CÓDIGO",
            DataPropertyName = "CodigoArticulo",
            Width = 90,
            ReadOnly = true
        });

        // Fill sizing gives the description all the width the fixed-width columns leave over.
        dgvTicket.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Nombre",
            HeaderText = "NOMBRE",
            DataPropertyName = "DescripcionArticulo",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            ReadOnly = true
        });

        // This column is read-only in the grid. Quantities change only through the keypad
        // (AplicarValorTeclado) or by adding the same article again.
        dgvTicket.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Cantidad",
            HeaderText = "CANT.",
            DataPropertyName = "Cantidad",
            Width = 50,
            ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }
        });

        // Shows the line's TipoIvaDescripcion as text only; the tax amounts themselves come from
        // the Venta totals.
        dgvTicket.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "TipoIva",
            HeaderText = "IVA",
            DataPropertyName = "TipoIvaDescripcion",
            Width = 50,
            ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }
        });

        // This is the only editable column. With EditOnEnter, moving into a PVP cell starts
        // editing straight away, and the pale background marks it as editable.
        dgvTicket.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Precio",
            HeaderText = "PVP",
            DataPropertyName = "PrecioConIva",
            Width = 75,
            ReadOnly = false,
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleRight,
                Format = "N2",
                BackColor = Color.FromArgb(255, 255, 220)
            }
        });

        // Crear BindingSource y BindingList
        bindingSource = new BindingSource();
        // AutoGenerateColumns is false, so the grid shows only the five columns declared above,
        // whatever other properties LineaVenta has.
        bindingList = new BindingList<LineaVenta>();
        bindingSource.DataSource = bindingList;
        dgvTicket.DataSource = bindingSource;

        // Eventos para actualizar totales cuando cambian valores
        dgvTicket.CellEndEdit += (s, e) =>
        {
            // Runs after an in-grid PVP edit commits. Header events (index -1) are ignored.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                ActualizarTotales();
            }
        };

        // Evento para que el teclado muestre los datos de la fila seleccionada
        dgvTicket.SelectionChanged += (s, e) =>
        {
            // Records the row index and column Name for the keypad. `_tecladoValor` is not cleared
            // here, so digits typed before moving to another cell are applied to that new cell by
            // OK.
            if (dgvTicket.CurrentCell != null && dgvTicket.CurrentRow != null)
            {
                _tecladoFilaSeleccionada = dgvTicket.CurrentRow.Index;
                _tecladoColumnaSeleccionada = dgvTicket.Columns[dgvTicket.CurrentCell.ColumnIndex].Name;
                if (lblTecladoDisplay != null)
                {
                    // Refreshes the prefix so the display shows which field OK will change.
                    ActualizarDisplayTeclado();
                }
            }
        };

        // Evento al hacer doble click para eliminar la línea
        dgvTicket.CellDoubleClick += (s, e) =>
        {
            // A double-click on a header reports RowIndex -1, and the upper bound keeps stale
            // indexes out. Either case leaves the ticket unchanged.
            if (e.RowIndex >= 0 && e.RowIndex < _ventaActual.Lineas.Count)
            {
                _ventaActual.Lineas.RemoveAt(e.RowIndex);
                // Rebinds the grid so the removed row disappears and the totals drop.
                ActualizarTicket();
            }
        };

        contenedor.Controls.Add(dgvTicket);
    }

    /// <summary>
    /// Builds the keypad as a dark display strip above a 4×4 TableLayoutPanel whose rows and
    /// columns each take 25% of the space.
    /// </summary>
    private void CrearTecladoNumerico(Panel contenedor)
    {
        panelTecladoNumerico = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 295,
            BackColor = Color.FromArgb(30, 39, 46),
            Padding = new Padding(5)
        };
        contenedor.Controls.Add(panelTecladoNumerico);

        // Hosts the large right-aligned readout that ActualizarDisplayTeclado writes to.
        var panelDisplay = new Panel
        {
            Dock = DockStyle.Top,
            Height = 45,
            BackColor = Color.FromArgb(15, 20, 25),
            Padding = new Padding(2),
            Margin = new Padding(0, 0, 0, 5)
        };
        panelTecladoNumerico.Controls.Add(panelDisplay);

        lblTecladoDisplay = new Label
        {
            Text = "0",
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(20, 25, 30),
            ForeColor = Color.FromArgb(0, 255, 136),
            Font = new Font("Consolas", 22, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleRight,
            Padding = new Padding(0, 0, 12, 0)
        };
        panelDisplay.Controls.Add(lblTecladoDisplay);

        var tableLayoutTeclado = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 4,
            ColumnCount = 4,
            BackColor = Color.FromArgb(30, 39, 46),
            CellBorderStyle = TableLayoutPanelCellBorderStyle.None,
            Padding = new Padding(0),
            Margin = new Padding(0)
        };
        tableLayoutTeclado.ColumnStyles.Clear();
        tableLayoutTeclado.RowStyles.Clear();
        for (int i = 0; i < 4; i++)
            tableLayoutTeclado.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 4));
        for (int i = 0; i < 4; i++)
            tableLayoutTeclado.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / 4));

        panelTecladoNumerico.Controls.Add(tableLayoutTeclado);

        // El TableLayoutPanel debe estar por encima de lblTecladoDisplay en el orden Z
        tableLayoutTeclado.BringToFront();

        var colorDigito = Color.FromArgb(52, 152, 219);
        var colorBorrar = Color.FromArgb(231, 76, 60);
        var colorLimpiar = Color.FromArgb(243, 156, 18);
        var colorOK = Color.FromArgb(46, 204, 113);
        var colorComa = Color.FromArgb(155, 89, 182);

        // Each tuple is (text, row, column, column span, row span, colour). "0" spans two columns
        // in the bottom row and OK spans rows 2–3 of column 3, so the 14 buttons exactly cover the
        // 16 cells.
        var botonesTeclado = new[]
        {
            ("7", 0, 0, 1, 1, colorDigito), ("8", 0, 1, 1, 1, colorDigito), ("9", 0, 2, 1, 1, colorDigito), ("⌫", 0, 3, 1, 1, colorBorrar),
            ("4", 1, 0, 1, 1, colorDigito), ("5", 1, 1, 1, 1, colorDigito), ("6", 1, 2, 1, 1, colorDigito), ("C", 1, 3, 1, 1, colorLimpiar),
            ("1", 2, 0, 1, 1, colorDigito), ("2", 2, 1, 1, 1, colorDigito), ("3", 2, 2, 1, 1, colorDigito), ("OK", 2, 3, 1, 2, colorOK),
            ("0", 3, 0, 2, 1, colorDigito), (",", 3, 2, 1, 1, colorComa)
        };

        // The tuple lists the row before the column, but TableLayoutPanel.Controls.Add takes the
        // column first, hence the argument order below.
        foreach (var (texto, fila, col, colSpan, rowSpan, color) in botonesTeclado)
        {
            var btn = new Button
            {
                Text = texto,
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                BackColor = color,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 15, FontStyle.Bold),
                Margin = new Padding(2),
                Cursor = Cursors.Hand,
                TabStop = false
            };
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.BorderColor = Color.FromArgb(60, 70, 80);

            // The hover colour is a lightened copy of the current colour.
            btn.MouseEnter += (s, e) => { if (s is Button b) b.BackColor = ControlPaint.Light(b.BackColor, 0.2f); };
            // The lightened colour cannot be reversed, so MouseLeave works out the original colour
            // again from the button's text; a new key with a new colour needs an entry in this
            // chain.
            btn.MouseLeave += (s, e) => { if (s is Button b) b.BackColor = b.Text == "⌫" ? colorBorrar : b.Text == "C" ? colorLimpiar : b.Text == "OK" ? colorOK : b.Text == "," ? colorComa : colorDigito; };

            // Every key shares one handler, which dispatches on Button.Text.
            btn.Click += TecladoNumerico_Click;
            tableLayoutTeclado.Controls.Add(btn, col, fila);
            // Spans are applied after the button is added, because SetColumnSpan and SetRowSpan
            // act on a control already in the table.
            if (colSpan > 1) tableLayoutTeclado.SetColumnSpan(btn, colSpan);
            if (rowSpan > 1) tableLayoutTeclado.SetRowSpan(btn, rowSpan);
        }
    }

    /// <summary>
    /// The value typed so far: digits plus at most one comma. Digits stop being appended at 10
    /// characters, but the comma check has no length limit.
    /// </summary>
    private string _tecladoValor = "";
    /// <summary>
    /// -1 means no grid row has been selected yet, and in that case OK treats the value as an
    /// article code.
    /// </summary>
    private int _tecladoFilaSeleccionada = -1;
    /// <summary>
    /// Holds the grid column Name, such as "Cantidad" or "Precio", which decides what OK does with
    /// the typed value.
    /// </summary>
    private string _tecladoColumnaSeleccionada = "";

    /// <summary>
    /// Edits `_tecladoValor` according to the key pressed and redraws the display after every key,
    /// including OK.
    /// </summary>
    private void TecladoNumerico_Click(object sender, EventArgs e)
    {
        if (!(sender is Button btn)) return;
        string texto = btn.Text;

        switch (texto)
        {
            // Backspace on an empty value does nothing.
            case "⌫":
                if (_tecladoValor.Length > 0)
                    _tecladoValor = _tecladoValor.Substring(0, _tecladoValor.Length - 1);
                break;
            case "C":
                _tecladoValor = "";
                break;
            // The value is cleared after OK even when AplicarValorTeclado ignored it, for example
            // because it was zero or no article matched.
            case "OK":
                AplicarValorTeclado();
                _tecladoValor = "";
                break;
            case ",":
                // Only one comma is allowed; for example, typing "1,,5" gives "1,5".
                if (!_tecladoValor.Contains(","))
                    _tecladoValor += ",";
                break;
            default:
                if (_tecladoValor.Length < 10)
                    _tecladoValor += texto;
                break;
        }
        // Runs for every key, so the prefix also follows any change of selection made by
        // AplicarValorTeclado.
        ActualizarDisplayTeclado();
    }

    /// <summary>
    /// Shows "0" for an empty value. For example, with a PVP cell selected and "3,5" typed, the
    /// display reads "PVP: 3,5".
    /// </summary>
    private void ActualizarDisplayTeclado()
    {
        string prefijo = ObtenerPrefijoColumnaSeleccionada();
        string valor = string.IsNullOrEmpty(_tecladoValor) ? "0" : _tecladoValor;
        lblTecladoDisplay.Text = prefijo + valor;
    }

    /// <summary>
    /// Only the two keypad-editable columns get a prefix. Any other column shows the bare value,
    /// which OK then uses as an article code.
    /// </summary>
    private string ObtenerPrefijoColumnaSeleccionada()
    {
        return _tecladoColumnaSeleccionada switch
        {
            "Cantidad" => "CANT: ",
            "Precio" => "PVP: ",
            _ => ""
        };
    }

    /// <summary>
    /// Decides what OK means. With no usable row or column selected, the value is looked up as an
    /// article code. On a Cantidad or Precio cell, it is parsed and written to that line. On any
    /// other column, it is again treated as a code.
    /// </summary>
    private void AplicarValorTeclado()
    {
        // Si no hay fila seleccionada o no hay valor para aplicar, intentar buscar artículo por código
        if (_tecladoFilaSeleccionada < 0 || string.IsNullOrEmpty(_tecladoColumnaSeleccionada))
        {
            BuscarArticuloPorCodigo();
            return;
        }

        // A row index left over from a longer ticket (for example, after lines were removed) falls
        // back to a code lookup instead of indexing past the list.
        if (_tecladoFilaSeleccionada >= _ventaActual.Lineas.Count)
        {
            BuscarArticuloPorCodigo();
            return;
        }

        // Parsed with the current culture, so "3,5" becomes 3.5 where the comma is the decimal
        // separator. Zero, negative or unparsable values leave the line untouched.
        if (!decimal.TryParse(_tecladoValor, out decimal valor) || valor <= 0)
            return;

        var linea = _ventaActual.Lineas[_tecladoFilaSeleccionada];

        switch (_tecladoColumnaSeleccionada)
        {
            case "Cantidad":
                linea.Cantidad = valor;
                // ActualizarTicket rebinds the grid, which moves the current cell. Restoring it on
                // the same row and column keeps the next OK aimed at the same field, and
                // SelectionChanged then writes back the same row and column.
                ActualizarTicket();
                if (_tecladoFilaSeleccionada < dgvTicket.Rows.Count)
                    dgvTicket.CurrentCell = dgvTicket.Rows[_tecladoFilaSeleccionada].Cells["Cantidad"];
                break;
            case "Precio":
                linea.PrecioConIva = valor;
                ActualizarTicket();
                if (_tecladoFilaSeleccionada < dgvTicket.Rows.Count)
                    dgvTicket.CurrentCell = dgvTicket.Rows[_tecladoFilaSeleccionada].Cells["Precio"];
                break;
            default:
                // Si no está en columna de cantidad o precio, buscar por código
                BuscarArticuloPorCodigo();
                break;
        }
    }

    /// <summary>
    /// Looks up `_tecladoValor` verbatim, including any comma typed. A match goes through
    /// AgregarArticuloAlTicket, so an article already on the ticket gains one unit.
    /// </summary>
    private void BuscarArticuloPorCodigo()
    {
        if (string.IsNullOrEmpty(_tecladoValor))
            return;

        var articulo = _articuloRepository.ObtenerPorCodigo(_tecladoValor);
        if (articulo != null)
        {
            AgregarArticuloAlTicket(articulo);
        }
        // Si no encuentra el artículo, no hace nada (silencioso)
    }

    /// <summary>
    /// Builds the right side from top to bottom: the customer strip, the family strip and the
    /// article area.
    /// </summary>
    private void CrearPanelDerecho(Panel contenedor)
    {
        contenedor.BackColor = Color.FromArgb(240, 240, 245);
        contenedor.Padding = new Padding(10);

        // Panel de cliente
        var panelCliente = new Panel
        {
            Dock = DockStyle.Top,
            Height = 70,
            BackColor = Color.White,
            Padding = new Padding(10)
        };
        contenedor.Controls.Add(panelCliente);

        var lblClienteTitulo = new Label
        {
            Text = " CLIENTE",
            Location = new Point(10, 3),
            AutoSize = true,
            Font = new Font("Segoe UI", 8, FontStyle.Bold),
            ForeColor = Color.FromArgb(100, 100, 110)
        };
        panelCliente.Controls.Add(lblClienteTitulo);

        lblClienteNombre = new Label
        {
            Text = "Cliente de Contado",
            Location = new Point(10, 22),
            Size = new Size(350, 25),
            Font = new Font("Segoe UI", 12, FontStyle.Bold),
            ForeColor = Color.FromArgb(45, 52, 70)
        };
        panelCliente.Controls.Add(lblClienteNombre);

        lblClienteNIF = new Label
        {
            Text = "",
            Location = new Point(10, 45),
            AutoSize = true,
            Font = new Font("Segoe UI", 9),
            ForeColor = Color.FromArgb(100, 100, 110)
        };
        panelCliente.Controls.Add(lblClienteNIF);

        // The X position is taken from panelCliente's width at creation time; the Top|Right anchor
        // then keeps this button and the next at the right edge as the strip widens.
        btnBuscarCliente = new Button
        {
            Text = "",
            Location = new Point(panelCliente.Width - 110, 15),
            Size = new Size(40, 38),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(52, 152, 219),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 11),
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        btnBuscarCliente.FlatAppearance.BorderSize = 0;
        btnBuscarCliente.Click += BtnBuscarCliente_Click;
        panelCliente.Controls.Add(btnBuscarCliente);

        btnNuevoCliente = new Button
        {
            Text = "",
            Location = new Point(panelCliente.Width - 60, 15),
            Size = new Size(40, 38),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(46, 204, 113),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 11),
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        btnNuevoCliente.FlatAppearance.BorderSize = 0;
        btnNuevoCliente.Click += BtnNuevoCliente_Click;
        panelCliente.Controls.Add(btnNuevoCliente);

        // Panel de familias
        var panelFamiliasContenedor = new Panel
        {
            Dock = DockStyle.Top,
            Height = 80,
            BackColor = Color.FromArgb(45, 52, 70),
            Padding = new Padding(8),
            Name = "panelContenedorFamilias"
        };
        // The Name is what CargarBotonesFamilias and AjustarAlturaPanelFamilias use to find this
        // container again through Controls.Find.
        contenedor.Controls.Add(panelFamiliasContenedor);

        // When families need more rows than AjustarAlturaPanelFamilias allows, AutoScroll lets the
        // extra rows be reached by scrolling.
        panelFamilias = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            WrapContents = true,
            BackColor = Color.FromArgb(45, 52, 70),
            Padding = new Padding(5)
        };
        panelFamiliasContenedor.Controls.Add(panelFamilias);

        // Panel de artículos
        var panelArticulosContenedor = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(248, 249, 250),
            Padding = new Padding(10)
        };
        contenedor.Controls.Add(panelArticulosContenedor);

        panelArticulos = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            WrapContents = true,
            BackColor = Color.White,
            Padding = new Padding(10)
        };
        panelArticulosContenedor.Controls.Add(panelArticulos);

        var lblArticulosTitulo = new Label
        {
            Text = " ARTÍCULOS",
            Dock = DockStyle.Top,
            Height = 30,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            ForeColor = Color.FromArgb(45, 52, 70),
            Padding = new Padding(5, 5, 0, 0)
        };
        panelArticulosContenedor.Controls.Add(lblArticulosTitulo);

        // BringToFront moves this Fill panel to the front of the z-order, so it is docked after
        // the two Top panels and takes only the space they leave.
        panelArticulosContenedor.BringToFront();
    }

    /// <summary>
    /// Loads the families and builds their buttons (which also shows the first family's articles),
    /// then sets the counter customer that NuevaVenta needs.
    /// </summary>
    private void CargarDatosIniciales()
    {
        _familias = _familiaRepository.ObtenerActivas();
        CargarBotonesFamilias();
        _clienteActual = _clienteRepository.ObtenerClienteContado();
    }

    /// <summary>
    /// Rebuilds the family buttons. With no families, the strip is hidden and a message replaces
    /// the articles; otherwise the first family is selected, which loads its articles.
    /// </summary>
    private void CargarBotonesFamilias()
    {
        panelFamilias.Controls.Clear();

        // Mostrar el contenedor de familias solo si hay familias
        var panelContenedor = this.Controls.Find("panelContenedorFamilias", true).FirstOrDefault() as Panel;
        if (panelContenedor != null)
        {
            panelContenedor.Visible = _familias.Count > 0;
        }

        if (_familias.Count == 0)
        {
            panelArticulos.Controls.Clear();
            var mensajeSinFamilias = new Label
            {
                Text = "No hay familias configuradas.\nCree familias y asigne artículos para usar el TPV.",
                AutoSize = true,
                Font = new Font("Segoe UI", 11),
                ForeColor = Color.Gray,
                Padding = new Padding(20)
            };
            panelArticulos.Controls.Add(mensajeSinFamilias);
            return;
        }

        foreach (var familia in _familias)
        {
            var btn = CrearBotonFamilia(familia.Nombre, familia.ColorHex, familia);
            panelFamilias.Controls.Add(btn);
        }

        if (_familias.Count > 0)
        {
            SeleccionarFamilia(_familias[0]);
        }
    }

    /// <summary>
    /// Fits the family strip to the rows of buttons needed, capped at two rows. It is called only
    /// from OnShown, so later resizes keep the height computed there.
    /// </summary>
    private void AjustarAlturaPanelFamilias()
    {
        var panelContenedor = this.Controls.Find("panelContenedorFamilias", true).FirstOrDefault() as Panel;
        if (panelContenedor == null) return;

        // El botón tiene 110 ancho + 10 de margen (5 left + 5 right) = 120 de ancho efectivo
        int numFamilias = _familias?.Count ?? 0;
        if (numFamilias == 0)
        {
            panelContenedor.Height = 0;
            panelContenedor.Visible = false;
            return;
        }

        panelContenedor.Visible = true;

        int anchoPanel = panelContenedor.Width - 20; // Descontar padding lateral (8+8+4)
        int anchoBoton = 120; // 110 ancho + 10 margen
        // Math.Max keeps at least one button per row on very narrow panels (for example, 80 / 120
        // = 0 becomes 1), which also prevents a division by zero on the next line.
        int botonesPorFila = Math.Max(1, anchoPanel / anchoBoton);
        // Worked example: a 620-pixel container gives 600 / 120 = 5 buttons per row, so 12
        // families need ceil(12 / 5) = 3 rows. That is capped to 2, for a height of 140.
        int filasCalculadas = (int)Math.Ceiling((double)numFamilias / botonesPorFila);

        // Cada fila de botones ocupa 70 de alto efectivo
        // Limitar a máximo 2 filas visibles
        int alturaBoton = 70;
        int filasMaximas = 2;
        int filasVisibles = Math.Min(filasCalculadas, filasMaximas);

        // Altura = filas visibles * alto por fila
        panelContenedor.Height = filasVisibles * alturaBoton;
    }

    /// <summary>
    /// An unparsable ColorHex falls back to a fixed blue. The text colour is white on dark
    /// backgrounds (brightness below 0.5) and black on light ones.
    /// </summary>
    private Button CrearBotonFamilia(string texto, string colorHex, Familia familia)
    {
        Color color;
        try { color = ColorTranslator.FromHtml(colorHex); }
        catch { color = Color.FromArgb(52, 152, 219); }

        var btn = new Button
        {
            Text = texto,
            Size = new Size(110, 50),
            Margin = new Padding(5),
            FlatStyle = FlatStyle.Flat,
            BackColor = color,
            ForeColor = color.GetBrightness() < 0.5 ? Color.White : Color.Black,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Tag = familia
        };
        btn.FlatAppearance.BorderSize = 0;
        btn.Click += BtnFamilia_Click;
        return btn;
    }

    /// <summary>
    /// The Familia comes back from Tag; a null Tag is ignored by SeleccionarFamilia.
    /// </summary>
    private void BtnFamilia_Click(object sender, EventArgs e)
    {
        if (sender is Button btn)
        {
            var familia = btn.Tag as Familia;
            SeleccionarFamilia(familia);
        }
    }

    /// <summary>
    /// Buttons are matched by Id, not by reference. The chosen one gets a 3-pixel white border,
    /// every other button's border is removed, and then its articles are loaded.
    /// </summary>
    private void SeleccionarFamilia(Familia familia)
    {
        if (familia == null) return;
        _familiaSeleccionada = familia;

        foreach (Control ctl in panelFamilias.Controls)
        {
            if (ctl is Button b)
            {
                var familiaBoton = b.Tag as Familia;
                if (familiaBoton?.Id == familia.Id)
                {
                    b.FlatAppearance.BorderSize = 3;
                    b.FlatAppearance.BorderColor = Color.White;
                }
                else
                {
                    b.FlatAppearance.BorderSize = 0;
                }
            }
        }

        CargarArticulosDeFamilia(familia);
    }

    /// <summary>
    /// The panel is cleared before the null check, so a null family leaves the article area empty.
    /// </summary>
    private void CargarArticulosDeFamilia(Familia familia)
    {
        panelArticulos.Controls.Clear();

        if (familia == null)
            return;

        // Cargar artículos de la familia seleccionada
        var articulos = _articuloRepository.ObtenerPorFamilia(familia.Id);

        foreach (var art in articulos)
        {
            var btn = CrearBotonArticulo(art);
            panelArticulos.Controls.Add(btn);
        }

        // A family with no articles shows a message naming the family instead of an empty panel.
        if (articulos.Count == 0)
        {
            var label = new Label
            {
                Text = $"No hay artículos en la familia '{familia.Nombre}'",
                AutoSize = true,
                Font = new Font("Segoe UI", 11),
                ForeColor = Color.Gray,
                Padding = new Padding(20)
            };
            panelArticulos.Controls.Add(label);
        }
    }

    /// <summary>
    /// Builds an article button showing the description and price. The border takes the colour of
    /// the article's family from `_familias` and stays grey when the article has no family, the
    /// family is not loaded, or its colour fails to parse.
    /// </summary>
    private Button CrearBotonArticulo(Articulo articulo)
    {
        Color bgColor = Color.White;
        Color textColor = Color.FromArgb(45, 52, 70);
        Color borderColor = Color.FromArgb(200, 200, 210);

        if (articulo.FamiliaId.HasValue)
        {
            var familia = _familias.FirstOrDefault(f => f.Id == articulo.FamiliaId.Value);
            if (familia != null)
            {
                try
                {
                    borderColor = ColorTranslator.FromHtml(familia.ColorHex);
                }
                catch { }
            }
        }

        var btn = new Button
        {
            Size = new Size(140, 80),
            Margin = new Padding(5),
            FlatStyle = FlatStyle.Flat,
            BackColor = bgColor,
            ForeColor = textColor,
            Font = new Font("Segoe UI", 9),
            Cursor = Cursors.Hand,
            Tag = articulo,
            TextAlign = ContentAlignment.MiddleCenter,
            Text = $"{articulo.Descripcion}\n{articulo.PrecioConIva:N2} €"
        };
        btn.FlatAppearance.BorderSize = 2;
        btn.FlatAppearance.BorderColor = borderColor;
        btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 248, 255);
        btn.Click += BtnArticulo_Click;

        return btn;
    }

    /// <summary>
    /// The Articulo is recovered from Tag and added with quantity 1, or merged into its existing
    /// line.
    /// </summary>
    private void BtnArticulo_Click(object sender, EventArgs e)
    {
        if (sender is Button btn)
        {
            var articulo = btn.Tag as Articulo;
            if (articulo != null)
            {
                AgregarArticuloAlTicket(articulo);
            }
        }
    }

    /// <summary>
    /// Lines are merged by ArticuloId. For example, three clicks on the same article give one line
    /// with Cantidad 3, while the first click creates the line through LineaVenta.DesdeArticulo
    /// with quantity 1.
    /// </summary>
    private void AgregarArticuloAlTicket(Articulo articulo)
    {
        var lineaExistente = _ventaActual.Lineas.FirstOrDefault(l => l.ArticuloId == articulo.Id);

        if (lineaExistente != null)
        {
            lineaExistente.Cantidad++;
        }
        else
        {
            var nuevaLinea = LineaVenta.DesdeArticulo(articulo, 1);
            _ventaActual.Lineas.Add(nuevaLinea);
        }

        ActualizarTicket();
    }

    /// <summary>
    /// Full refresh used after any change to which lines exist or to their quantities. It rebinds
    /// the grid to a new BindingList over the same Lineas, and then redraws the totals from the
    /// Venta properties.
    /// </summary>
    private void ActualizarTicket()
    {
        // Recrear BindingList para forzar actualización completa
        bindingList = new BindingList<LineaVenta>(_ventaActual.Lineas);
        // Unbinding first: Mono's grid otherwise keeps the old current row and throws when the
        // new list is shorter (removing the last line, a new sale after one with more lines).
        dgvTicket.DataSource = null;
        bindingSource.DataSource = bindingList;
        dgvTicket.DataSource = bindingSource;

        lblNumArticulos.Text = $"{_ventaActual.TotalUnidades:N0} arts.";
        lblTotalBase.Text = $"Base: {_ventaActual.TotalBase:N2}";
        lblTotalIva.Text = $"IVA: {_ventaActual.TotalIva:N2}";
        lblTotal.Text = $"{_ventaActual.Total:N2} €";
    }

    /// <summary>
    /// Starts an empty sale bound to `_clienteActual`, then redraws the customer labels and the
    /// empty ticket.
    /// </summary>
    private void NuevaVenta()
    {
        _ventaActual = new Venta
        {
            ClienteId = _clienteActual.Id,
            ClienteNombre = _clienteActual.Nombre,
            ClienteNIF = _clienteActual.NIF
        };

        ActualizarInfoCliente();
        ActualizarTicket();
    }

    /// <summary>
    /// Also copies the customer's Id, Nombre and NIF into the current sale, so choosing a customer
    /// mid-sale changes the ticket's customer without touching its lines.
    /// </summary>
    private void ActualizarInfoCliente()
    {
        lblClienteNombre.Text = _clienteActual.Nombre;
        lblClienteNIF.Text = string.IsNullOrEmpty(_clienteActual.NIF) ? "" : "NIF: " + _clienteActual.NIF;
        _ventaActual.ClienteId = _clienteActual.Id;
        _ventaActual.ClienteNombre = _clienteActual.Nombre;
        _ventaActual.ClienteNIF = _clienteActual.NIF;
    }

    /// <summary>
    /// Runs after a grid cell's value is committed. It re-reads the cell and clamps the value on
    /// the bound line: a quantity of zero or less becomes 1, and a negative price becomes 0, while
    /// a zero price stays.
    /// </summary>
    private void DgvTicket_CellValueChanged(object sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
            return;

        if (_ventaActual.Lineas.Count == 0)
            return;

        // Guards against stale row indexes raised while the list is being rebound to a shorter
        // one.
        if (e.RowIndex >= _ventaActual.Lineas.Count)
            return;

        try
        {
            var linea = _ventaActual.Lineas[e.RowIndex];
            string columna = dgvTicket.Columns[e.ColumnIndex].Name;
            var valorActual = dgvTicket.Rows[e.RowIndex].Cells[e.ColumnIndex].Value;

            if (columna == "Cantidad")
            {
                if (decimal.TryParse(valorActual?.ToString(), out decimal cantidad))
                {
                    linea.Cantidad = cantidad > 0 ? cantidad : 1;
                }
            }
            else if (columna == "Precio")
            {
                if (decimal.TryParse(valorActual?.ToString(), out decimal precio))
                {
                    linea.PrecioConIva = precio >= 0 ? precio : 0;
                }
            }

            // Only the labels are refreshed here; rebinding from inside the grid's own
            // value-changed event would replace its data source mid-edit.
            ActualizarTotales();
        }
        catch { }
    }

    /// <summary>
    /// Refreshes the totals labels without rebinding. It is used after in-place edits, where the
    /// rows themselves have not changed.
    /// </summary>
    private void ActualizarTotales()
    {
        lblNumArticulos.Text = $"{_ventaActual.TotalUnidades:N0} arts.";
        lblTotalBase.Text = $"Base: {_ventaActual.TotalBase:N2}";
        lblTotalIva.Text = $"IVA: {_ventaActual.TotalIva:N2}";
        lblTotal.Text = $"{_ventaActual.Total:N2} €";
    }


    private void BtnEliminarLinea_Click(object sender, EventArgs e)
    {
        // An empty ticket or no current row shows a notice instead of removing anything.
        if (dgvTicket.CurrentRow == null || _ventaActual.Lineas.Count == 0)
        {
            MessageBox.Show("Seleccione una línea para eliminar.", "Aviso",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Grid row indexes match the positions in Lineas because the grid is always bound directly
        // to that list.
        int index = dgvTicket.CurrentRow.Index;
        if (index >= 0 && index < _ventaActual.Lineas.Count)
        {
            _ventaActual.Lineas.RemoveAt(index);
            ActualizarTicket();
        }
    }

    private void BtnCancelar_Click(object sender, EventArgs e)
    {
        // Only a ticket with lines asks for confirmation; an empty ticket is reset straight away.
        if (_ventaActual.Lineas.Count > 0)
        {
            var resultado = MessageBox.Show(
                "¿Está seguro de cancelar la venta actual?",
                "Confirmar cancelación",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (resultado != DialogResult.Yes)
                return;
        }

        // Cancelling also drops any customer chosen for this sale.
        _clienteActual = _clienteRepository.ObtenerClienteContado();
        NuevaVenta();
    }

    /// <summary>
    /// Charges the current sale. FormCobro collects the payment, an invoice or a ticket is printed
    /// according to GenerarFactura, and after an OK the form resets even if printing failed.
    /// </summary>
    private void BtnCobrar_Click(object sender, EventArgs e)
    {
        if (_ventaActual.Lineas.Count == 0)
        {
            MessageBox.Show("No hay artículos en el ticket.", "Aviso",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // FormCobro receives the live Venta, and the using block disposes it after its results
        // have been read.
        using (var formCobro = new FormCobro(_ventaActual))
        {
            // Closing the payment dialog any other way leaves the ticket as it was, ready to
            // charge again.
            if (formCobro.ShowDialog() == DialogResult.OK)
            {
                // Imprimir factura o ticket
                if (formCobro.GenerarFactura)
                {
                    // If the invoice fails to print, only a warning is shown; the sale still
                    // resets below.
                    try
                    {
                        var impresionFactura = new ImpresionFacturaService();
                        impresionFactura.ImprimirFactura(_ventaActual, formCobro.Cambio);
                        
                        FormNotificacion.MostrarExito(
                            $"FACTURA: {formCobro.NumeroTicketGenerado}\n" +
                            $"Total: {_ventaActual.Total:N2} €", 3000);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error al imprimir factura: " + ex.Message,
                            "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    // Imprimir ticket normal con VERI*FACTU si está activo
                    RegistroFacturacion registroVeriFactu = null;
                    // Covers printing and the VERI*FACTU record. Any exception shows a warning,
                    // but the success notice and the reset still follow.
                    try
                    {
                        var impresionTicket = new ImpresionTicketService();
                        var registroRepo = new RegistroFacturacionRepository();
                        
                        // Verificar si VERI*FACTU está activo
                        var configVerifactu = registroRepo.ObtenerConfiguracion();
                        // A null configuration counts as inactive, and a plain ticket is printed.
                        if (configVerifactu?.Activo == true)
                        {
                            // Generar registro de VERI*FACTU
                            try
                            {
                                var verifactuService = new VeriFactuService();
                                // The record is stored before the QR ticket is printed, so every
                                // printed code matches a stored record.
                                registroVeriFactu = verifactuService.GenerarRegistroAlta(_ventaActual);
                                registroRepo.Insertar(registroVeriFactu);
                                
                                // Imprimir ticket con QR y código VERI*FACTU
                                impresionTicket.ImprimirTicketConVeriFactu(_ventaActual, formCobro.Cambio, registroVeriFactu);
                                
                                // Si modo Producción, enviar a AEAT de forma asíncrona (no bloqueante)
                                if (configVerifactu.ModoVeriFactu)
                                {
                                    // Fire-and-forget on a pool thread: the sale is finished and
                                    // the form resets right after, so sending never delays the
                                    // next sale. The record was inserted first, so a failed send
                                    // still leaves it stored for a later resend. The notices go to
                                    // the window that opened the till, which stays open if the
                                    // till is closed before the answer arrives.
                                    _ = Task.Run(() => EnviarRegistroAEATAsync(registroVeriFactu, Owner ?? this));
                                }
                            }
                            catch (Exception exVerifactu)
                            {
                                // A failure while generating, storing or printing with VERI*FACTU
                                // shows a warning and falls back to a plain ticket.
                                MessageBox.Show($"Error al generar registro VERI*FACTU: {exVerifactu.Message}\n\nSe imprimirá ticket sin QR.",
                                    "Aviso VERI*FACTU", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                impresionTicket.ImprimirTicket(_ventaActual, formCobro.Cambio);
                            }
                        }
                        else
                        {
                            impresionTicket.ImprimirTicket(_ventaActual, formCobro.Cambio);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error al imprimir ticket: " + ex.Message,
                            "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    
                    // The notice mentions AEAT only when a record was generated. It is shown even
                    // after a printing error, because the sale was already charged.
                    FormNotificacion.MostrarExito(
                        registroVeriFactu != null 
                            ? $"Ticket: {formCobro.NumeroTicketGenerado}\nTotal: {_ventaActual.Total:N2} €   Cambio: {formCobro.Cambio:N2} €\n\n📱 VERI*FACTU activo - Enviando a AEAT..."
                            : $"Ticket: {formCobro.NumeroTicketGenerado}\nTotal: {_ventaActual.Total:N2} €   Cambio: {formCobro.Cambio:N2} €",
                        2500);
                }

                // The next sale always starts with the counter customer, whoever was charged this
                // time.
                _clienteActual = _clienteRepository.ObtenerClienteContado();
                NuevaVenta();
            }
        }
    }

    /// <summary>
    /// Opened by the search button and by F2. Only an OK with a non-null selection changes the
    /// customer; anything else keeps the current one.
    /// </summary>
    private void BtnBuscarCliente_Click(object sender, EventArgs e)
    {
        using (var formBuscar = new FormBuscarCliente())
        {
            if (formBuscar.ShowDialog() == DialogResult.OK && formBuscar.ClienteSeleccionado != null)
            {
                _clienteActual = formBuscar.ClienteSeleccionado;
                ActualizarInfoCliente();
            }
        }
    }

    /// <summary>
    /// Creates a customer without attaching it to the sale; it must then be found with the search
    /// button.
    /// </summary>
    private void BtnNuevoCliente_Click(object sender, EventArgs e)
    {
        using (var formCliente = new FormClienteDetalle(null))
        {
            if (formCliente.ShowDialog() == DialogResult.OK)
            {
                MessageBox.Show("Cliente creado. Use el botón de búsqueda para seleccionarlo.", "Cliente creado",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }

    #region Atajos de teclado

    private void FormVentas_KeyDown(object sender, KeyEventArgs e)
    {
        // KeyPreview routes these keys here first. Delete therefore removes a line while the grid
        // has focus, unless a price cell is being edited, and Escape cancels the sale.
        switch (e.KeyCode)
        {
            // Handled is set on every shortcut so the key does not also reach the focused control.
            case Keys.F2:
                BtnBuscarCliente_Click(sender, e);
                e.Handled = true;
                break;
            case Keys.F4:
                BtnCobrar_Click(sender, e);
                e.Handled = true;
                break;
            case Keys.Escape:
                BtnCancelar_Click(sender, e);
                e.Handled = true;
                break;
            case Keys.Delete when !dgvTicket.IsCurrentCellInEditMode:
                BtnEliminarLinea_Click(sender, e);
                e.Handled = true;
                break;
        }
    }

    #endregion

    #region AEAT Envío Automático

    /// <summary>
    /// Envía el registro VERI*FACTU a AEAT de forma asíncrona
    /// Si falla, el registro queda en BD con estado Error para reenvío manual.
    /// Los avisos se muestran sobre <paramref name="avisos"/>, un formulario que sigue abierto.
    /// </summary>
    internal static async Task EnviarRegistroAEATAsync(RegistroFacturacion registro, Form avisos)
    {
        // This method runs on a pool thread. Every message and notification is marshalled to the
        // UI thread through avisos.BeginInvoke, and any exception is caught so the background task
        // never ends faulted.
        try
        {
            var aeatService = new AEATEnvioService();
            
            // Validar certificado antes de intentar envío
            var (valido, mensajeValidacion) = aeatService.ValidarConfiguracion();
            // An invalid configuration skips the send, and the record stays stored as it was
            // inserted.
            if (!valido)
            {
                // Certificado no configurado - notificar sin bloquear UI
                avisos.BeginInvoke(new Action(() =>
                {
                    // Passing avisos as the owner makes the dialog appear over that window instead
                    // of whatever window is active.
                    MessageBox.Show(avisos,
                        $"⚠️ Envío automático desactivado:\n\n{mensajeValidacion}\n\nConfigure el certificado en Configuración VERI*FACTU.",
                        "Configuración Incompleta",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }));
                return;
            }
            
            // Intentar envío con timeout y reintentos
            var resultado = await aeatService.EnviarRegistroAsync(registro);
            
            // The success notice shows the CSV that AEAT returned.
            if (resultado.Exito)
            {
                // Éxito: notificar con CSV en notificación no bloqueante
                avisos.BeginInvoke(new Action(() =>
                {
                    FormNotificacion.MostrarExito($"✅ Enviado a AEAT\nCSV: {resultado.CSV}", 2000);
                }));
            }
            else
            {
                // Error: mostrar diálogo SÍ bloqueante para asegurar visibilidad
                avisos.BeginInvoke(new Action(() =>
                {
                    // Unlike the success notice, a failed send opens a modal dialog so the failure
                    // is not missed.
                    MessageBox.Show(avisos,
                        $"⚠️ Error al enviar ticket a AEAT:\n\n" +
                        $"{resultado.MensajeError}\n\n" +
                        $"El registro se ha guardado y puede reenviarse desde la pantalla de Envío AEAT.",
                        "Aviso VERI*FACTU",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }));
            }
        }
        catch (Exception ex)
        {
            // Excepción inesperada - notificar sin crashear
            avisos.BeginInvoke(new Action(() =>
            {
                // Also catches exceptions thrown by ValidarConfiguracion or by creating the
                // service, not only failures during the send.
                MessageBox.Show(avisos,
                    $"⚠️ Error de conexión con AEAT:\n\n{ex.Message}\n\nEl registro se ha guardado y puede reenviarse manualmente.",
                    "Error de Conexión",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }));
        }
    }

    #endregion
}
