/*
 * Lists billing records with their submission state and lets the user send pending ones, resend
 * one, open its detail and check the hash chain. The combo box picks which repository query fills
 * _registros, and CargarRegistros rebuilds the grid rows by hand from that list, carrying each
 * record's Id in a hidden column. Actions on a single record re-read it from the repository by
 * that Id instead of using the cached list. Sending goes through AEATEnvioService one record at a
 * time with the action buttons disabled, and a finally block reloads the grid even when a send
 * throws.
 */
using POS_Sistema.Data;
using POS_Sistema.Helpers;
using POS_Sistema.Models;
using POS_Sistema.Services;

namespace POS_Sistema.Forms
{
    /// <summary>
    /// Registros VERI*FACTU con su estado de remisión: envío de pendientes, reenvío, detalle del
    /// error y verificación de la cadena de huellas.
    /// </summary>
    public class FormEnvioAEAT : Form
    {
        private DataGridView dgvRegistros;
        private ComboBox cboFiltro;
        private DateTimePicker dtpDesde;
        private DateTimePicker dtpHasta;
        private Label lblTotal;
        private Button btnEnviarPendientes;
        private Button btnReenviar;
        private Button btnVerDetalle;
        private Button btnVerificarCadena;
        private Button btnCerrar;

        private readonly RegistroFacturacionRepository _repository = new RegistroFacturacionRepository();
        /// <summary>
        /// The last loaded list; besides filling the grid, it feeds the totals label.
        /// </summary>
        private List<RegistroFacturacion> _registros = new List<RegistroFacturacion>();

        public FormEnvioAEAT()
        {
            InitializeComponent();
            // Only this first load is wrapped; reloads triggered later by the filter controls are
            // not caught here.
            try { CargarRegistros(); }
            catch (Exception ex) { MessageBox.Show($"Error al cargar registros: {ex.Message}\n\nAsegúrese de que la base de datos esté accesible.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void InitializeComponent()
        {
            this.Text = TituloHelper.ObtenerTitulo("Envío AEAT - VERI*FACTU");
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Size = new Size(1200, 700);
            this.WindowState = FormWindowState.Maximized;
            this.BackColor = Color.White;

            var pnlFiltros = new Panel { Dock = DockStyle.Top, Height = 100, BackColor = EstiloHelper.Fondo, Padding = new Padding(15) };
            pnlFiltros.Controls.Add(new Label { Text = "📤 Envío de registros a la AEAT", Font = new Font("Segoe UI", 16, FontStyle.Bold), AutoSize = true, Location = new Point(15, 10), ForeColor = Color.FromArgb(45, 52, 70) });

            cboFiltro = new ComboBox { Location = new Point(15, 57), Size = new Size(180, 30), Font = new Font("Segoe UI", 10), DropDownStyle = ComboBoxStyle.DropDownList };
            cboFiltro.Items.AddRange(new object[] { "Pendientes de envío", "Todos", "Por fechas" });
            cboFiltro.SelectedIndex = 0;
            cboFiltro.SelectedIndexChanged += (s, e) => { dtpDesde.Enabled = dtpHasta.Enabled = cboFiltro.SelectedIndex == 2; CargarRegistros(); };
            pnlFiltros.Controls.Add(cboFiltro);

            pnlFiltros.Controls.Add(new Label { Text = "Desde:", Location = new Point(215, 60), AutoSize = true, Font = new Font("Segoe UI", 10) });
            dtpDesde = new DateTimePicker { Location = new Point(270, 57), Size = new Size(130, 30), Format = DateTimePickerFormat.Short, Font = new Font("Segoe UI", 10), Value = DateTime.Today.AddDays(-30), Enabled = false };
            dtpDesde.ValueChanged += (s, e) => CargarRegistros();
            pnlFiltros.Controls.Add(dtpDesde);

            pnlFiltros.Controls.Add(new Label { Text = "Hasta:", Location = new Point(415, 60), AutoSize = true, Font = new Font("Segoe UI", 10) });
            dtpHasta = new DateTimePicker { Location = new Point(470, 57), Size = new Size(130, 30), Format = DateTimePickerFormat.Short, Font = new Font("Segoe UI", 10), Value = DateTime.Today, Enabled = false };
            dtpHasta.ValueChanged += (s, e) => CargarRegistros();
            pnlFiltros.Controls.Add(dtpHasta);

            lblTotal = new Label { Text = "Registros: 0", Location = new Point(630, 60), AutoSize = true, Font = new Font("Segoe UI", 11, FontStyle.Bold) };
            pnlFiltros.Controls.Add(lblTotal);

            var pnlBotones = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = EstiloHelper.Fondo, Padding = new Padding(15) };
            btnEnviarPendientes = EstiloHelper.Boton("📤 Enviar pendientes", Color.FromArgb(46, 125, 50), 15, 12, 210, BtnEnviarPendientes_Click);
            btnReenviar = EstiloHelper.Boton("🔁 Reenviar", EstiloHelper.Azul, 235, 12, 130, BtnReenviar_Click);
            btnVerDetalle = EstiloHelper.Boton("🔍 Ver detalle", Color.FromArgb(155, 89, 182), 375, 12, 150, BtnVerDetalle_Click);
            btnVerificarCadena = EstiloHelper.Boton("🔗 Verificar cadena", Color.FromArgb(230, 126, 34), 535, 12, 190, BtnVerificarCadena_Click);
            btnCerrar = EstiloHelper.Boton("Cerrar", EstiloHelper.Gris, 1050, 12, 100, (s, e) => Close());
            btnCerrar.Font = new Font("Segoe UI", 10);
            pnlBotones.Controls.AddRange(new Control[] { btnEnviarPendientes, btnReenviar, btnVerDetalle, btnVerificarCadena, btnCerrar });

            dgvRegistros = new DataGridView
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
                DefaultCellStyle = new DataGridViewCellStyle { Font = new Font("Segoe UI", 10), ForeColor = Color.Black, BackColor = Color.White, SelectionBackColor = EstiloHelper.Azul, SelectionForeColor = Color.White },
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(248, 249, 250) }
            };
            dgvRegistros.Columns.Add("Id", "Id");
            dgvRegistros.Columns["Id"].Visible = false;
            dgvRegistros.Columns.Add("Numero", "Número");
            dgvRegistros.Columns.Add("Fecha", "Fecha");
            dgvRegistros.Columns.Add("Importe", "Importe");
            dgvRegistros.Columns["Importe"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            dgvRegistros.Columns.Add("Estado", "Estado");
            dgvRegistros.Columns.Add("CSV", "CSV");
            dgvRegistros.Columns["CSV"].Width = 180;
            dgvRegistros.Columns.Add("Error", "Error");
            dgvRegistros.Columns["Error"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dgvRegistros.CellFormatting += DgvRegistros_CellFormatting;
            dgvRegistros.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) BtnVerDetalle_Click(s, e); };

            this.Controls.Add(dgvRegistros);
            this.Controls.Add(pnlBotones);
            this.Controls.Add(pnlFiltros);
        }

        private void CargarRegistros()
        {
            // Index 1 loads all records and 2 loads the picker date range. Any other index,
            // including the default 0, loads the pending list.
            _registros = cboFiltro.SelectedIndex == 1 ? _repository.ObtenerTodos()
                : cboFiltro.SelectedIndex == 2 ? _repository.ObtenerPorFechas(dtpDesde.Value, dtpHasta.Value)
                : _repository.ObtenerPendientesRemision();

            // Rows are rebuilt from scratch. The hidden Id cell is what RegistroSeleccionado reads
            // back to identify the record.
            dgvRegistros.Rows.Clear();
            foreach (var r in _registros)
                dgvRegistros.Rows.Add(r.Id, $"{r.SerieFactura}-{r.NumeroFactura}", r.FechaExpedicion.ToString("dd/MM/yyyy"),
                    r.ImporteTotal.ToString("N2") + " €", ObtenerEstado(r), r.CodigoCSV ?? "", r.MensajeError ?? "");
            // Pendientes counts every record not yet submitted, including those with an error. For
            // example, 10 records of which 7 were sent shows "Registros: 10   Pendientes: 3".
            lblTotal.Text = $"Registros: {_registros.Count}   Pendientes: {_registros.Count(r => !r.RemitidoAEAT)}";
        }

        private static string ObtenerEstado(RegistroFacturacion r)
        {
            // Submitted takes priority over any stored error text. Otherwise a null or empty
            // message means pending, and any text means error.
            if (r.RemitidoAEAT) return "✅ Enviado";
            return string.IsNullOrEmpty(r.MensajeError) ? "⏳ Pendiente" : "❌ Error";
        }

        private void DgvRegistros_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0) return;
            // Row colour is keyed off the status text, so changing the labels in ObtenerEstado
            // also means changing these Contains checks. Pending rows keep the default colour.
            var estado = dgvRegistros.Rows[e.RowIndex].Cells["Estado"].Value?.ToString();
            if (estado?.Contains("Error") == true)
                dgvRegistros.Rows[e.RowIndex].DefaultCellStyle.BackColor = Color.FromArgb(255, 230, 230);
            else if (estado?.Contains("Enviado") == true)
                dgvRegistros.Rows[e.RowIndex].DefaultCellStyle.BackColor = Color.FromArgb(232, 245, 233);
        }

        private RegistroFacturacion? RegistroSeleccionado()
        {
            if (dgvRegistros.CurrentRow == null)
            {
                MessageBox.Show("Seleccione un registro.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            // The record is fetched again by the hidden Id, so sending and the detail view use the
            // stored data rather than the grid text.
            return _repository.ObtenerPorId((int)dgvRegistros.CurrentRow.Cells["Id"].Value);
        }

        private bool ConfiguracionValida(AEATEnvioService servicio)
        {
            // When the configuration is invalid, the service's own message is shown followed by a
            // pointer to the configuration window.
            var (valido, mensaje) = servicio.ValidarConfiguracion();
            if (!valido)
                MessageBox.Show($"{mensaje}\n\nConfigure el certificado en Configuración VERI*FACTU.", "Configuración Incompleta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return valido;
        }

        private async void BtnEnviarPendientes_Click(object? sender, EventArgs e)
        {
            var servicio = new AEATEnvioService();
            if (!ConfiguracionValida(servicio)) return;

            var pendientes = _repository.ObtenerPendientesRemision();
            if (pendientes.Count == 0)
            {
                MessageBox.Show("No hay registros pendientes de envío.", "Envío AEAT", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int enviados = 0;
            var errores = new List<string>();
            // The four action buttons are disabled so another send cannot start while the awaits
            // return control to the UI; Cerrar stays enabled.
            ActivarBotones(false);
            try
            {
                // En orden de Id, que es el orden de la cadena de huellas.
                foreach (var registro in pendientes.OrderBy(r => r.Id))
                {
                    // A failed result is collected and the loop continues. An exception ends the
                    // loop and skips the summary, but the finally block still re-enables the
                    // buttons and reloads the grid.
                    var resultado = await servicio.EnviarRegistroAsync(registro);
                    if (resultado.Exito) enviados++;
                    else errores.Add($"{registro.SerieFactura}-{registro.NumeroFactura}: {resultado.MensajeError}");
                }
            }
            finally
            {
                ActivarBotones(true);
                CargarRegistros();
            }

            var resumen = $"Registros enviados: {enviados} de {pendientes.Count}";
            if (errores.Count > 0)
                resumen += $"\n\nCon error ({errores.Count}):\n" + string.Join("\n", errores.Take(10));
            MessageBox.Show(resumen, "Envío AEAT", MessageBoxButtons.OK, errores.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        private async void BtnReenviar_Click(object? sender, EventArgs e)
        {
            var registro = RegistroSeleccionado();
            if (registro == null) return;
            var servicio = new AEATEnvioService();
            if (!ConfiguracionValida(servicio)) return;

            ActivarBotones(false);
            ResultadoEnvioAEAT resultado;
            // If the send throws, the finally block still restores the buttons and reloads the
            // grid before the exception leaves this async void handler.
            try { resultado = await servicio.EnviarRegistroAsync(registro); }
            finally
            {
                ActivarBotones(true);
                CargarRegistros();
            }

            if (resultado.Exito)
                MessageBox.Show($"Registro {registro.SerieFactura}-{registro.NumeroFactura} enviado.\nCSV: {resultado.CSV}", "Envío AEAT", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show($"Error al enviar {registro.SerieFactura}-{registro.NumeroFactura}:\n\n{resultado.MensajeError}", "Envío AEAT", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void BtnVerDetalle_Click(object? sender, EventArgs e)
        {
            var registro = RegistroSeleccionado();
            if (registro == null) return;
            using var formDetalle = new FormDetallesErrorAEAT(registro);
            formDetalle.ShowDialog(this);
        }

        private void BtnVerificarCadena_Click(object? sender, EventArgs e)
        {
            // An empty list of problems is taken as a correct chain.
            var problemas = new VeriFactuService().VerificarCadenaCompleta();
            if (problemas.Count == 0)
            {
                MessageBox.Show("✅ La cadena de registros está completa: todas las huellas y encadenamientos son correctos.", "Verificar cadena", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // At most 20 problems are listed, while the header reports the total count.
            var lineas = problemas.Take(20).Select(p => $"{p.Registro.SerieFactura}-{p.Registro.NumeroFactura} (Id {p.Registro.Id}): {p.Problema}");
            MessageBox.Show($"⚠️ Se han encontrado {problemas.Count} problema(s) en la cadena:\n\n" + string.Join("\n", lineas),
                "Verificar cadena", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void ActivarBotones(bool activo)
        {
            // The chained assignment gives all four action buttons the same state; Cerrar is not
            // included.
            btnEnviarPendientes.Enabled = btnReenviar.Enabled = btnVerDetalle.Enabled = btnVerificarCadena.Enabled = activo;
            Cursor = activo ? Cursors.Default : Cursors.WaitCursor;
        }
    }
}
