/*
 * Loads the sales and rectifying tickets for the chosen date, lists them together by time, totals
 * each payment method, and compares counted cash with expected cash. `CargarDia` runs on load and
 * on each date change and sets `_efectivoEsperado`. `ActualizarDiferencia` reads that field on
 * every typed change, and `CargarDia` calls it at the end so the difference follows a new date.
 */
using POS_Sistema.Data;
using POS_Sistema.Helpers;
using POS_Sistema.Models;

namespace POS_Sistema.Forms;

/// <summary>
/// Cuadre de caja de un día: tickets y rectificativos del día, totales por forma de pago y la
/// diferencia entre el efectivo contado y el esperado. Solo consulta; no guarda nada.
/// </summary>
public class FormCierreCaja : Form
{
    private DateTimePicker dtpFecha;
    private DataGridView dgvTickets;
    private DataGridView dgvFormasPago;
    private Label lblEfectivoEsperado;
    private TextBox txtEfectivoContado;
    private Label lblDiferencia;
    private Button btnCerrar;

    private readonly VentaRepository _ventaRepository = new VentaRepository();
    /// <summary>
    /// Expected cash; written only by `CargarDia`, read by `ActualizarDiferencia`.
    /// </summary>
    private decimal _efectivoEsperado;

    public FormCierreCaja()
    {
        InitializeComponent();
        Load += (s, e) => CargarDia();
    }

    private void InitializeComponent()
    {
        Text = TituloHelper.ObtenerTitulo("Cierre de Caja");
        Size = new Size(950, 700);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10);

        var panelSuperior = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = EstiloHelper.Fondo, Padding = new Padding(15) };
        panelSuperior.Controls.Add(new Label { Text = "💰 Cierre de Caja", Font = new Font("Segoe UI", 16, FontStyle.Bold), AutoSize = true, Location = new Point(15, 15), ForeColor = Color.FromArgb(45, 52, 70) });
        panelSuperior.Controls.Add(new Label { Text = "Fecha:", Location = new Point(290, 25), AutoSize = true });
        dtpFecha = new DateTimePicker { Location = new Point(350, 21), Size = new Size(150, 30), Format = DateTimePickerFormat.Short, Value = DateTime.Today };
        dtpFecha.ValueChanged += (s, e) => CargarDia();
        panelSuperior.Controls.Add(dtpFecha);

        dgvTickets = EstiloHelper.RejillaConsulta();
        dgvTickets.Dock = DockStyle.Fill;
        dgvTickets.Columns.Add(new DataGridViewTextBoxColumn { Name = "Numero", HeaderText = "Nº Ticket", Width = 130 });
        dgvTickets.Columns.Add(new DataGridViewTextBoxColumn { Name = "Hora", HeaderText = "Hora", Width = 80 });
        dgvTickets.Columns.Add(new DataGridViewTextBoxColumn { Name = "Tipo", HeaderText = "Tipo", Width = 120 });
        dgvTickets.Columns.Add(new DataGridViewTextBoxColumn { Name = "Cliente", HeaderText = "Cliente", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        dgvTickets.Columns.Add(new DataGridViewTextBoxColumn { Name = "FormaPago", HeaderText = "Forma de pago", Width = 120 });
        dgvTickets.Columns.Add(new DataGridViewTextBoxColumn { Name = "Total", HeaderText = "Total", Width = 100, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });

        dgvFormasPago = EstiloHelper.RejillaConsulta();
        dgvFormasPago.Dock = DockStyle.Bottom;
        dgvFormasPago.Height = 130;
        dgvFormasPago.Columns.Add(new DataGridViewTextBoxColumn { Name = "FormaPago", HeaderText = "Forma de pago", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        dgvFormasPago.Columns.Add(new DataGridViewTextBoxColumn { Name = "Tickets", HeaderText = "Tickets", Width = 90, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        dgvFormasPago.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ventas", HeaderText = "Ventas", Width = 130, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        dgvFormasPago.Columns.Add(new DataGridViewTextBoxColumn { Name = "Rectificativos", HeaderText = "Rectificativos", Width = 130, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        dgvFormasPago.Columns.Add(new DataGridViewTextBoxColumn { Name = "Neto", HeaderText = "Neto", Width = 130, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Font = new Font("Segoe UI", 10, FontStyle.Bold) } });

        var panelCuadre = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = EstiloHelper.Fondo, Padding = new Padding(15) };
        lblEfectivoEsperado = new Label { Text = "Efectivo esperado: 0,00 €", Location = new Point(15, 18), AutoSize = true, Font = new Font("Segoe UI", 11, FontStyle.Bold), ForeColor = Color.FromArgb(45, 52, 70) };
        panelCuadre.Controls.Add(lblEfectivoEsperado);
        panelCuadre.Controls.Add(new Label { Text = "Efectivo contado:", Location = new Point(300, 19), AutoSize = true, Font = new Font("Segoe UI", 11) });
        txtEfectivoContado = new TextBox { Location = new Point(440, 15), Size = new Size(120, 30), Font = new Font("Segoe UI", 11), TextAlign = HorizontalAlignment.Right };
        txtEfectivoContado.TextChanged += (s, e) => ActualizarDiferencia();
        panelCuadre.Controls.Add(txtEfectivoContado);
        lblDiferencia = new Label { Text = "", Location = new Point(580, 18), AutoSize = true, Font = new Font("Segoe UI", 11, FontStyle.Bold) };
        panelCuadre.Controls.Add(lblDiferencia);
        btnCerrar = new Button { Text = "Cerrar", Location = new Point(810, 12), Size = new Size(100, 36), BackColor = EstiloHelper.Gris, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10), Cursor = Cursors.Hand };
        btnCerrar.FlatAppearance.BorderSize = 0;
        btnCerrar.Click += (s, e) => Close();
        panelCuadre.Controls.Add(btnCerrar);

        Controls.Add(dgvTickets);
        Controls.Add(dgvFormasPago);
        Controls.Add(panelSuperior);
        Controls.Add(panelCuadre);
    }

    /// <summary>
    /// Las ventas del día cuentan todas, también las ya rectificadas, porque ese dinero entró en
    /// caja; lo devuelto sale con los rectificativos, que se restan en su forma de pago.
    /// </summary>
    private void CargarDia()
    {
        List<Venta> ventas, rectificativos;
        try
        {
            // Passing the same date as start and end asks for a single day.
            ventas = _ventaRepository.ObtenerVentasPorFechas(dtpFecha.Value.Date, dtpFecha.Value.Date);
            rectificativos = _ventaRepository.ObtenerRectificativosPorFechas(dtpFecha.Value.Date, dtpFecha.Value.Date);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al cargar el día: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // On error the grids and labels keep the previous day's data.
            return;
        }

        dgvTickets.Rows.Clear();
        foreach (var v in ventas.Concat(rectificativos).OrderBy(v => v.Fecha))
        {
            int fila = dgvTickets.Rows.Add(v.NumeroTicket, v.Fecha.ToString("HH:mm"),
                v.EsRectificativo ? "Rectificativo" : v.Rectificado ? "Venta (rectificada)" : "Venta",
                v.ClienteNombre, v.FormaPago, (v.EsRectificativo ? -v.Total : v.Total).ToString("N2"));
            if (v.EsRectificativo)
                dgvTickets.Rows[fila].DefaultCellStyle.ForeColor = Color.FromArgb(192, 57, 43);
        }

        dgvFormasPago.Rows.Clear();
        foreach (var forma in ventas.Concat(rectificativos).Select(v => v.FormaPago).Distinct().OrderBy(f => f))
        {
            decimal totalVentas = ventas.Where(v => v.FormaPago == forma).Sum(v => v.Total);
            decimal totalRect = rectificativos.Where(v => v.FormaPago == forma).Sum(v => v.Total);
            // Only sales are counted, not rectifying tickets.
            int tickets = ventas.Count(v => v.FormaPago == forma);
            // Example: sales 100 and rectifying 30 in one method show 100.00, -30.00 and a net of
            // 70.00.
            dgvFormasPago.Rows.Add(forma, tickets, totalVentas.ToString("N2"), (-totalRect).ToString("N2"), (totalVentas - totalRect).ToString("N2"));
        }

        // Only the exact payment method "Efectivo" counts as cash.
        _efectivoEsperado = ventas.Where(v => v.FormaPago == "Efectivo").Sum(v => v.Total)
            - rectificativos.Where(v => v.FormaPago == "Efectivo").Sum(v => v.Total);
        lblEfectivoEsperado.Text = $"Efectivo esperado: {_efectivoEsperado:N2} €";
        ActualizarDiferencia();
    }

    private void ActualizarDiferencia()
    {
        // Text that does not parse (including empty text) clears the label; parsing uses the
        // current culture.
        if (!decimal.TryParse(txtEfectivoContado.Text, out var contado))
        {
            lblDiferencia.Text = "";
            return;
        }

        // Example: counted 75 against expected 70 gives 5, shown as "Sobran 5,00 €" in blue.
        decimal diferencia = contado - _efectivoEsperado;
        lblDiferencia.Text = diferencia == 0 ? "Caja cuadrada"
            : diferencia > 0 ? $"Sobran {diferencia:N2} €" : $"Faltan {-diferencia:N2} €";
        lblDiferencia.ForeColor = diferencia == 0 ? Color.FromArgb(39, 174, 96)
            : diferencia > 0 ? EstiloHelper.Azul : EstiloHelper.Rojo;
    }
}
