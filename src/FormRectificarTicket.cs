/*
 * Lets the user pick a ticket that has not been rectified, build a rectifying copy of it, and then
 * save, register and print that copy. On load and on each search, `_tickets` and the ticket grid
 * are refilled together. Each selection change reads the full ticket by Id and hands it, along
 * with the copy from `CrearCopiaParaRectificacion`, to `MostrarRectificativo`, which sets
 * `_rectificativo`, the line grid and the total. Confirming calls `GuardarRectificativo` first,
 * which sets `_registroVeriFactu`, and only afterwards prints, so printing can use the record made
 * during the save.
 */
using System.ComponentModel;
using POS_Sistema.Data;
using POS_Sistema.Forms;
using POS_Sistema.Helpers;
using POS_Sistema.Models;
using POS_Sistema.Services;

namespace POS_Sistema;

/// <summary>
/// Crea un ticket rectificativo (serie R) a partir de un ticket aún no rectificado. Rectifica el
/// ticket entero: todas sus líneas, en positivo. Al guardar, el stock vuelve y el original queda
/// marcado como rectificado.
/// </summary>
public class FormRectificarTicket : Form
{
    private TextBox txtNumero;
    private Button btnBuscar;
    private DataGridView dgvTickets;
    private Label lblOriginal;
    private DataGridView dgvLineas;
    private Label lblTotal;
    private Button btnConfirmar;
    private Button btnCerrar;

    private readonly VentaRepository _ventaRepository = new VentaRepository();
    /// <summary>
    /// Holds the same order as the rows of `dgvTickets`, so a row index picks its ticket;
    /// `BuscarTickets` replaces both together.
    /// </summary>
    private List<Venta> _tickets = new List<Venta>();
    /// <summary>
    /// A null value means there is nothing to confirm; `BtnConfirmar_Click` and
    /// `GuardarRectificativo` both check for it.
    /// </summary>
    private Venta? _rectificativo;
    /// <summary>
    /// Set only by `GuardarRectificativo`; when it is not null, printing includes the VERI*FACTU
    /// record.
    /// </summary>
    private RegistroFacturacion? _registroVeriFactu;

    public FormRectificarTicket()
    {
        InitializeComponent();
        // Runs the same search as the button with whatever the box holds, which is empty when the
        // form loads.
        Load += (s, e) => BuscarTickets();
    }

    private void InitializeComponent()
    {
        Text = TituloHelper.ObtenerTitulo("Rectificar Ticket");
        Size = new Size(950, 700);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10);

        var panelSuperior = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = EstiloHelper.Fondo, Padding = new Padding(15) };
        panelSuperior.Controls.Add(new Label { Text = "↩️ Rectificar Ticket", Font = new Font("Segoe UI", 16, FontStyle.Bold), AutoSize = true, Location = new Point(15, 15), ForeColor = Color.FromArgb(45, 52, 70) });
        panelSuperior.Controls.Add(new Label { Text = "Nº de ticket:", Location = new Point(290, 25), AutoSize = true });
        txtNumero = new TextBox { Location = new Point(385, 21), Size = new Size(200, 30), Font = new Font("Segoe UI", 11) };
        txtNumero.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { BuscarTickets(); e.SuppressKeyPress = true; } };
        panelSuperior.Controls.Add(txtNumero);
        btnBuscar = EstiloHelper.Boton("🔍 Buscar", EstiloHelper.Azul, 595, 18, 110);
        btnBuscar.Click += (s, e) => BuscarTickets();
        panelSuperior.Controls.Add(btnBuscar);

        dgvTickets = EstiloHelper.RejillaConsulta();
        dgvTickets.Dock = DockStyle.Top;
        dgvTickets.Height = 190;
        dgvTickets.Columns.Add(new DataGridViewTextBoxColumn { Name = "Numero", HeaderText = "Nº Ticket", Width = 130 });
        dgvTickets.Columns.Add(new DataGridViewTextBoxColumn { Name = "Fecha", HeaderText = "Fecha", Width = 150 });
        dgvTickets.Columns.Add(new DataGridViewTextBoxColumn { Name = "Cliente", HeaderText = "Cliente", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        dgvTickets.Columns.Add(new DataGridViewTextBoxColumn { Name = "FormaPago", HeaderText = "Forma de pago", Width = 120 });
        dgvTickets.Columns.Add(new DataGridViewTextBoxColumn { Name = "Total", HeaderText = "Total", Width = 100, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        dgvTickets.SelectionChanged += (s, e) => SeleccionarTicket();

        lblOriginal = new Label
        {
            Dock = DockStyle.Top,
            Height = 40,
            Text = "Seleccione el ticket a rectificar.",
            Font = new Font("Segoe UI", 11, FontStyle.Bold),
            ForeColor = Color.FromArgb(192, 57, 43),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 0, 0)
        };

        dgvLineas = EstiloHelper.RejillaConsulta();
        dgvLineas.Dock = DockStyle.Fill;
        dgvLineas.AutoGenerateColumns = false;
        dgvLineas.Columns.Add(new DataGridViewTextBoxColumn { Name = "Codigo", HeaderText = "Código", DataPropertyName = "CodigoArticulo", Width = 100, ReadOnly = true });
        dgvLineas.Columns.Add(new DataGridViewTextBoxColumn { Name = "Descripcion", HeaderText = "Descripción", DataPropertyName = "DescripcionArticulo", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
        dgvLineas.Columns.Add(new DataGridViewTextBoxColumn { Name = "Cantidad", HeaderText = "Cant. a devolver", DataPropertyName = "Cantidad", Width = 130, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        dgvLineas.Columns.Add(new DataGridViewTextBoxColumn { Name = "Precio", HeaderText = "PVP", DataPropertyName = "PrecioConIva", Width = 90, ReadOnly = true, DefaultCellStyle = { Format = "N2", Alignment = DataGridViewContentAlignment.MiddleRight } });
        dgvLineas.Columns.Add(new DataGridViewTextBoxColumn { Name = "Importe", HeaderText = "Importe", DataPropertyName = "ImporteTotal", Width = 100, ReadOnly = true, DefaultCellStyle = { Format = "N2", Alignment = DataGridViewContentAlignment.MiddleRight } });

        var panelBotones = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = EstiloHelper.Fondo, Padding = new Padding(15) };
        lblTotal = new Label { Text = "Total a devolver: 0,00 €", Location = new Point(15, 18), AutoSize = true, Font = new Font("Segoe UI", 12, FontStyle.Bold), ForeColor = Color.FromArgb(45, 52, 70) };
        panelBotones.Controls.Add(lblTotal);
        btnConfirmar = EstiloHelper.Boton("✅ Confirmar rectificación", EstiloHelper.Verde, 560, 12, 230);
        btnConfirmar.Click += BtnConfirmar_Click;
        panelBotones.Controls.Add(btnConfirmar);
        btnCerrar = EstiloHelper.Boton("Cerrar", EstiloHelper.Gris, 800, 12, 100);
        btnCerrar.Click += (s, e) => Close();
        panelBotones.Controls.Add(btnCerrar);

        // Orden inverso de acoplamiento: el que llena se añade primero.
        Controls.Add(dgvLineas);
        Controls.Add(lblOriginal);
        Controls.Add(dgvTickets);
        Controls.Add(panelSuperior);
        Controls.Add(panelBotones);
    }

    private void BuscarTickets()
    {
        try
        {
            // `soloNoRectificados: true` keeps tickets that were already rectified out of the
            // list.
            _tickets = _ventaRepository.BuscarPorNumeroTicket(txtNumero.Text.Trim(), soloNoRectificados: true);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al buscar tickets: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The exception happens before `_tickets` is assigned, so the list and the grid stay
            // as they were and still match.
            return;
        }

        dgvTickets.Rows.Clear();
        foreach (var t in _tickets)
            dgvTickets.Rows.Add(t.NumeroTicket, t.Fecha.ToString("dd/MM/yyyy HH:mm"), t.ClienteNombre, t.FormaPago, t.Total.ToString("N2"));
        // With no results there is no selection to clear the previous copy, so it is cleared here
        // and cannot be confirmed.
        if (_tickets.Count == 0)
            MostrarRectificativo(null, null);
    }

    private void SeleccionarTicket()
    {
        int fila = dgvTickets.CurrentRow?.Index ?? -1;
        // The index is -1 when there is no current row; the upper bound guards against a row index
        // that `_tickets` does not cover.
        if (fila < 0 || fila >= _tickets.Count) return;
        // La búsqueda no trae las líneas, así que el ticket se lee entero.
        var original = _ventaRepository.ObtenerPorId(_tickets[fila].Id);
        // If the reload returns null, both arguments are null and `MostrarRectificativo` resets
        // the view.
        MostrarRectificativo(original, original?.CrearCopiaParaRectificacion());
    }

    private void MostrarRectificativo(Venta? original, Venta? rectificativo)
    {
        // Stored before the null check, so resetting the view also clears what Confirm would save.
        _rectificativo = rectificativo;
        if (original == null || rectificativo == null)
        {
            lblOriginal.Text = "Seleccione el ticket a rectificar.";
            dgvLineas.DataSource = null;
            ActualizarTotal();
            return;
        }

        lblOriginal.Text = $"Rectifica al ticket {original.NumeroTicket} del {original.Fecha:dd/MM/yyyy} · {original.ClienteNombre} · {original.Total:N2} €";
        // The binding list wraps the copy's lines, so edits in the editable Cantidad column go
        // into the rectifying ticket itself.
        dgvLineas.DataSource = new BindingList<LineaVenta>(rectificativo.Lineas);
        ActualizarTotal();
    }

    private void ActualizarTotal()
    {
        // Shows 0 formatted as N2 when no copy is selected.
        lblTotal.Text = $"Total a devolver: {_rectificativo?.Total ?? 0:N2} €";
    }

    private void BtnConfirmar_Click(object? sender, EventArgs e)
    {
        if (_rectificativo == null)
        {
            MessageBox.Show("Seleccione el ticket a rectificar.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Nothing is printed if the save fails, and the form stays open.
        if (!GuardarRectificativo())
        {
            MessageBox.Show("Error al guardar el ticket rectificativo.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        try
        {
            var impresionTicket = new ImpresionTicketService();
            if (_registroVeriFactu != null)
                impresionTicket.ImprimirTicketConVeriFactu(_rectificativo, 0, _registroVeriFactu);
            else
                impresionTicket.ImprimirTicket(_rectificativo, 0);
        }
        catch (Exception ex)
        {
            // By this point the ticket is already saved, so a print failure only warns and the
            // form still closes with OK.
            MessageBox.Show("Error al imprimir ticket: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        FormNotificacion.MostrarExito($"Rectificativo: {_rectificativo.NumeroTicket}\nDevuelto: {_rectificativo.Total:N2} €", 2500);
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Guarda el ticket rectificativo (numerado R.., marca el original y devuelve el stock) y, con
    /// VERI*FACTU activo, genera y guarda su registro (R5) antes de imprimir, como en una venta; en
    /// modo VERI*FACTU lo envía a la AEAT en segundo plano, con los avisos sobre el formulario que
    /// abrió este (este se cierra enseguida). Devuelve false si no se pudo guardar.
    /// </summary>
    public bool GuardarRectificativo()
    {
        if (_rectificativo == null) return false;
        // Fechado al guardarse, no al elegir el ticket.
        _rectificativo.Fecha = DateTime.Now;
        // `Guardar` signals failure with -1; in that case `_registroVeriFactu` is left untouched
        // and the caller reports the error.
        if (_ventaRepository.Guardar(_rectificativo, new EmpresaRepository().ObtenerNumeroTerminal()) == -1)
            return false;

        // Cleared so that a failed or disabled registration prints the ticket without the record.
        _registroVeriFactu = null;
        var registroRepo = new RegistroFacturacionRepository();
        var configuracion = registroRepo.ObtenerConfiguracion();
        // A missing or inactive configuration skips registration and the save still counts as
        // successful.
        if (configuracion?.Activo == true)
        {
            try
            {
                var registro = new VeriFactuService().GenerarRegistroAlta(_rectificativo);
                registroRepo.Insertar(registro);
                // Assigned only after `Insertar` succeeds, so a failed insert leads to a print
                // without QR.
                _registroVeriFactu = registro;
                if (configuracion.ModoVeriFactu)
                {
                    // `Owner` is read here on the UI thread, so the background task does not have
                    // to touch this form, which closes straight away.
                    var avisos = Owner;
                    // Fire-and-forget: the task is discarded and its exceptions are not observed
                    // here.
                    _ = Task.Run(() => FormVentas.EnviarRegistroAEATAsync(registro, avisos));
                }
            }
            catch (Exception ex)
            {
                // A registration failure does not undo the saved ticket; the method still returns
                // true.
                MessageBox.Show($"Error al generar registro VERI*FACTU: {ex.Message}\n\nSe imprimirá ticket sin QR.",
                    "Aviso VERI*FACTU", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        return true;
    }
}
