using System.Drawing.Printing;
using System.Globalization;
using POS_Sistema.Data;
using POS_Sistema.Helpers;
using POS_Sistema.Models;
using POS_Sistema.Services;

namespace POS_Sistema
{
    /// <summary>
    /// Company data, terminal and printers, FTP backup and VERI*FACTU settings. Guardar stores
    /// everything and returns OK; a missing CIF or Nombre saves nothing.
    /// </summary>
    public class FormConfiguracion : Form
    {
        private const string ImpresoraPredeterminada = "(Predeterminada del sistema)";

        private readonly EmpresaRepository _empresaRepository = new EmpresaRepository();

        private TabControl tabControl;
        private TabPage tabEmpresa;
        private TextBox txtCIF, txtNombre, txtDireccion, txtLocalidad, txtProvincia, txtCodigoPostal, txtTelefono, txtCorreo;
        private NumericUpDown nudTerminal;
        private ComboBox cboImpresoraTickets, cboImpresoraInformes;
        private TextBox txtFtpServidor, txtFtpUsuario, txtFtpPassword, txtFtpRuta, txtBackupHora;
        private NumericUpDown nudFtpPuerto;
        private CheckBox chkBackupActivo;
        private Label lblUltimoBackup;
        private CheckBox chkVfActivo, chkVfPruebas;
        private ComboBox cboVfModo;
        private TextBox txtVfNifProductor, txtVfNombreProductor, txtVfNombreSistema, txtVfIdSistema, txtVfVersion, txtVfInstalacion, txtVfUrl, txtVfCertificado, txtVfPassword;

        public FormConfiguracion()
        {
            InitializeComponent();
            CargarDatos();
        }

        private void InitializeComponent()
        {
            this.Text = TituloHelper.ObtenerTitulo("Configuración");
            this.Size = new Size(760, 600);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(240, 240, 245);
            this.Font = new Font("Segoe UI", 10);

            tabControl = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10) };

            tabEmpresa = NuevaPestana("🏢 Empresa");
            int y = 20;
            txtCIF = Campo(tabEmpresa, "CIF / NIF: *", "txtCIF", ref y, 160);
            txtNombre = Campo(tabEmpresa, "Nombre / Razón social: *", "txtNombre", ref y);
            txtDireccion = Campo(tabEmpresa, "Dirección:", "txtDireccion", ref y);
            txtLocalidad = Campo(tabEmpresa, "Localidad:", "txtLocalidad", ref y);
            txtProvincia = Campo(tabEmpresa, "Provincia:", "txtProvincia", ref y);
            txtCodigoPostal = Campo(tabEmpresa, "Código postal:", "txtCodigoPostal", ref y, 100);
            txtTelefono = Campo(tabEmpresa, "Teléfono:", "txtTelefono", ref y, 160);
            txtCorreo = Campo(tabEmpresa, "Correo electrónico:", "txtCorreo", ref y);
            tabEmpresa.Controls.Add(new Label { Text = "* Campos obligatorios", ForeColor = Color.FromArgb(120, 120, 130), AutoSize = true, Location = new Point(20, y + 5) });

            var tabTerminal = NuevaPestana("🖨️ Terminal e Impresoras");
            y = 20;
            nudTerminal = new NumericUpDown { Name = "nudTerminal", Minimum = 1, Maximum = 999, Size = new Size(80, 25) };
            Fila(tabTerminal, "Número de terminal:", nudTerminal, ref y);
            cboImpresoraTickets = ComboImpresoras("cboImpresoraTickets");
            Fila(tabTerminal, "Impresora de tickets:", cboImpresoraTickets, ref y);
            cboImpresoraInformes = ComboImpresoras("cboImpresoraInformes");
            Fila(tabTerminal, "Impresora de informes:", cboImpresoraInformes, ref y);

            var tabBackup = NuevaPestana("💾 Copia de Seguridad");
            y = 20;
            chkBackupActivo = new CheckBox { Name = "chkBackupActivo", Text = "Copia de seguridad diaria activada", AutoSize = true };
            Fila(tabBackup, "", chkBackupActivo, ref y);
            txtFtpServidor = Campo(tabBackup, "Servidor FTP:", "txtFtpServidor", ref y);
            nudFtpPuerto = new NumericUpDown { Name = "nudFtpPuerto", Minimum = 1, Maximum = 65535, Value = 21, Size = new Size(100, 25) };
            Fila(tabBackup, "Puerto:", nudFtpPuerto, ref y);
            txtFtpUsuario = Campo(tabBackup, "Usuario:", "txtFtpUsuario", ref y, 200);
            txtFtpPassword = Campo(tabBackup, "Contraseña:", "txtFtpPassword", ref y, 200);
            txtFtpPassword.UseSystemPasswordChar = true;
            txtFtpRuta = Campo(tabBackup, "Ruta remota:", "txtFtpRuta", ref y);
            txtBackupHora = Campo(tabBackup, "Hora de la copia (HH:mm):", "txtBackupHora", ref y, 80);
            lblUltimoBackup = new Label { Name = "lblUltimoBackup", AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            Fila(tabBackup, "Última copia:", lblUltimoBackup, ref y);

            var tabVeriFactu = NuevaPestana("🧾 VERI*FACTU");
            y = 15;
            chkVfActivo = new CheckBox { Name = "chkVfActivo", Text = "VERI*FACTU activo", AutoSize = true };
            Fila(tabVeriFactu, "", chkVfActivo, ref y, 34);
            cboVfModo = new ComboBox { Name = "cboVfModo", DropDownStyle = ComboBoxStyle.DropDownList, Size = new Size(400, 25) };
            cboVfModo.Items.AddRange(new object[] { "VERI*FACTU (remisión de registros a la AEAT)", "No VERI*FACTU (registros conservados en el sistema)" });
            Fila(tabVeriFactu, "Modo de envío:", cboVfModo, ref y, 34);
            txtVfNifProductor = Campo(tabVeriFactu, "NIF del productor:", "txtVfNifProductor", ref y, 160, 34);
            txtVfNombreProductor = Campo(tabVeriFactu, "Nombre del productor:", "txtVfNombreProductor", ref y, 400, 34);
            txtVfNombreSistema = Campo(tabVeriFactu, "Nombre del sistema:", "txtVfNombreSistema", ref y, 250, 34);
            txtVfIdSistema = Campo(tabVeriFactu, "Id del sistema:", "txtVfIdSistema", ref y, 160, 34);
            txtVfVersion = Campo(tabVeriFactu, "Versión:", "txtVfVersion", ref y, 100, 34);
            txtVfInstalacion = Campo(tabVeriFactu, "Nº de instalación:", "txtVfInstalacion", ref y, 100, 34);
            txtVfUrl = Campo(tabVeriFactu, "URL del servicio:", "txtVfUrl", ref y, 480, 34);
            chkVfPruebas = new CheckBox { Name = "chkVfPruebas", Text = "Entorno de pruebas", AutoSize = true };
            Fila(tabVeriFactu, "", chkVfPruebas, ref y, 34);
            txtVfCertificado = new TextBox { Name = "txtVfCertificado", Size = new Size(430, 25) };
            var btnExaminar = new Button { Text = "...", Size = new Size(45, 27), Location = new Point(650, y - 1), BackColor = Color.FromArgb(52, 152, 219), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnExaminar.FlatAppearance.BorderSize = 0;
            btnExaminar.Click += BtnExaminar_Click;
            tabVeriFactu.Controls.Add(btnExaminar);
            Fila(tabVeriFactu, "Certificado (.pfx):", txtVfCertificado, ref y, 34);
            txtVfPassword = Campo(tabVeriFactu, "Contraseña certificado:", "txtVfPassword", ref y, 200, 34);
            txtVfPassword.UseSystemPasswordChar = true;

            var panelBotones = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.FromArgb(240, 240, 245) };
            var btnGuardar = new Button { Name = "btnGuardar", Text = "💾 Guardar", Location = new Point(470, 12), Size = new Size(130, 36), BackColor = Color.FromArgb(46, 204, 113), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10, FontStyle.Bold), Cursor = Cursors.Hand };
            btnGuardar.FlatAppearance.BorderSize = 0;
            btnGuardar.Click += BtnGuardar_Click;
            panelBotones.Controls.Add(btnGuardar);
            var btnCancelar = new Button { Name = "btnCancelar", Text = "Cancelar", Location = new Point(610, 12), Size = new Size(110, 36), BackColor = Color.FromArgb(149, 165, 166), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10), Cursor = Cursors.Hand, DialogResult = DialogResult.Cancel };
            btnCancelar.FlatAppearance.BorderSize = 0;
            panelBotones.Controls.Add(btnCancelar);
            this.CancelButton = btnCancelar;

            this.Controls.Add(tabControl);
            this.Controls.Add(panelBotones);
        }

        private TabPage NuevaPestana(string titulo)
        {
            var tab = new TabPage(titulo) { BackColor = Color.White, Padding = new Padding(10) };
            tabControl.TabPages.Add(tab);
            return tab;
        }

        private static void Fila(Control padre, string etiqueta, Control control, ref int y, int alto = 38)
        {
            if (etiqueta.Length > 0)
                padre.Controls.Add(new Label { Text = etiqueta, AutoSize = true, Location = new Point(20, y + 3) });
            control.Location = new Point(215, y);
            padre.Controls.Add(control);
            y += alto;
        }

        private static TextBox Campo(Control padre, string etiqueta, string nombre, ref int y, int ancho = 400, int alto = 38)
        {
            var txt = new TextBox { Name = nombre, Size = new Size(ancho, 25) };
            Fila(padre, etiqueta, txt, ref y, alto);
            return txt;
        }

        private static ComboBox ComboImpresoras(string nombre)
        {
            var cbo = new ComboBox { Name = nombre, DropDownStyle = ComboBoxStyle.DropDownList, Size = new Size(400, 25) };
            cbo.Items.Add(ImpresoraPredeterminada);
            try
            {
                foreach (string impresora in PrinterSettings.InstalledPrinters)
                    cbo.Items.Add(impresora);
            }
            catch { }
            return cbo;
        }

        /// <summary>
        /// An empty name selects the default entry; a saved printer that is no longer installed is
        /// kept in the list so saving does not lose it.
        /// </summary>
        private static void SeleccionarImpresora(ComboBox cbo, string nombre)
        {
            if (string.IsNullOrEmpty(nombre)) { cbo.SelectedIndex = 0; return; }
            if (!cbo.Items.Contains(nombre)) cbo.Items.Add(nombre);
            cbo.SelectedItem = nombre;
        }

        private void CargarDatos()
        {
            var empresa = _empresaRepository.Obtener() ?? new Empresa();
            txtCIF.Text = empresa.CIF;
            txtNombre.Text = empresa.Nombre;
            txtDireccion.Text = empresa.Direccion;
            txtLocalidad.Text = empresa.Localidad;
            txtProvincia.Text = empresa.Provincia;
            txtCodigoPostal.Text = empresa.CodigoPostal;
            txtTelefono.Text = empresa.Telefono;
            txtCorreo.Text = empresa.CorreoElectronico;
            nudTerminal.Value = Math.Max(nudTerminal.Minimum, Math.Min(nudTerminal.Maximum, empresa.NumeroTerminal));
            SeleccionarImpresora(cboImpresoraTickets, empresa.ImpresoraTickets);
            SeleccionarImpresora(cboImpresoraInformes, empresa.ImpresoraInformes);
            chkBackupActivo.Checked = empresa.BackupActivo;
            txtFtpServidor.Text = empresa.FtpServidor;
            nudFtpPuerto.Value = Math.Max(nudFtpPuerto.Minimum, Math.Min(nudFtpPuerto.Maximum, empresa.FtpPuerto));
            txtFtpUsuario.Text = empresa.FtpUsuario;
            txtFtpPassword.Text = empresa.FtpPassword;
            txtFtpRuta.Text = empresa.FtpRutaRemota;
            txtBackupHora.Text = empresa.BackupHora;
            lblUltimoBackup.Text = empresa.UltimoBackup?.ToString("dd/MM/yyyy HH:mm") ?? "Nunca";

            var config = new VeriFactuService().ObtenerConfiguracion();
            chkVfActivo.Checked = config.Activo;
            cboVfModo.SelectedIndex = config.ModoVeriFactu ? 0 : 1;
            txtVfNifProductor.Text = config.NifProductor;
            txtVfNombreProductor.Text = config.NombreProductor;
            txtVfNombreSistema.Text = config.NombreSistema;
            txtVfIdSistema.Text = config.IdSistema;
            txtVfVersion.Text = config.VersionSistema;
            txtVfInstalacion.Text = config.NumeroInstalacion;
            txtVfUrl.Text = config.UrlServicioAEAT;
            chkVfPruebas.Checked = config.EntornoPruebas;
            txtVfCertificado.Text = config.RutaCertificado;
            txtVfPassword.Text = config.PasswordCertificado;
        }

        private void BtnExaminar_Click(object? sender, EventArgs e)
        {
            using var dialogo = new OpenFileDialog
            {
                Title = "Seleccionar certificado digital",
                Filter = "Certificados (*.pfx;*.p12)|*.pfx;*.p12|Todos los archivos (*.*)|*.*"
            };
            if (dialogo.ShowDialog(this) == DialogResult.OK)
                txtVfCertificado.Text = dialogo.FileName;
        }

        private void BtnGuardar_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtCIF.Text) || string.IsNullOrWhiteSpace(txtNombre.Text))
            {
                MessageBox.Show("El CIF y el nombre de la empresa son obligatorios.", "Datos incompletos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                tabControl.SelectedTab = tabEmpresa;
                (string.IsNullOrWhiteSpace(txtCIF.Text) ? txtCIF : txtNombre).Focus();
                return;
            }
            // EsMomentoDeBackup reads this exact pattern.
            if (!TimeSpan.TryParseExact(txtBackupHora.Text.Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out _))
            {
                MessageBox.Show("La hora de la copia debe tener el formato HH:mm (por ejemplo 03:00).", "Hora no válida", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                var empresa = _empresaRepository.Obtener() ?? new Empresa();
                empresa.CIF = txtCIF.Text.Trim().ToUpperInvariant();
                empresa.Nombre = txtNombre.Text.Trim();
                empresa.Direccion = txtDireccion.Text.Trim();
                empresa.Localidad = txtLocalidad.Text.Trim();
                empresa.Provincia = txtProvincia.Text.Trim();
                empresa.CodigoPostal = txtCodigoPostal.Text.Trim();
                empresa.Telefono = txtTelefono.Text.Trim();
                empresa.CorreoElectronico = txtCorreo.Text.Trim();
                empresa.NumeroTerminal = (int)nudTerminal.Value;
                empresa.ImpresoraTickets = cboImpresoraTickets.SelectedIndex > 0 ? cboImpresoraTickets.SelectedItem!.ToString()! : "";
                empresa.ImpresoraInformes = cboImpresoraInformes.SelectedIndex > 0 ? cboImpresoraInformes.SelectedItem!.ToString()! : "";
                empresa.BackupActivo = chkBackupActivo.Checked;
                empresa.FtpServidor = txtFtpServidor.Text.Trim();
                empresa.FtpPuerto = (int)nudFtpPuerto.Value;
                empresa.FtpUsuario = txtFtpUsuario.Text.Trim();
                empresa.FtpPassword = txtFtpPassword.Text;
                empresa.FtpRutaRemota = txtFtpRuta.Text.Trim().Length > 0 ? txtFtpRuta.Text.Trim() : "/";
                empresa.BackupHora = txtBackupHora.Text.Trim();
                _empresaRepository.Guardar(empresa);

                var servicio = new VeriFactuService();
                var config = servicio.ObtenerConfiguracion();
                bool activar = chkVfActivo.Checked && !config.Activo;
                config.Activo = chkVfActivo.Checked;
                config.ModoVeriFactu = cboVfModo.SelectedIndex == 0;
                config.NifProductor = txtVfNifProductor.Text.Trim().ToUpperInvariant();
                config.NombreProductor = txtVfNombreProductor.Text.Trim();
                config.NombreSistema = txtVfNombreSistema.Text.Trim();
                config.IdSistema = txtVfIdSistema.Text.Trim();
                config.VersionSistema = txtVfVersion.Text.Trim();
                config.NumeroInstalacion = txtVfInstalacion.Text.Trim();
                config.UrlServicioAEAT = txtVfUrl.Text.Trim();
                config.EntornoPruebas = chkVfPruebas.Checked;
                config.RutaCertificado = txtVfCertificado.Text.Trim();
                config.PasswordCertificado = txtVfPassword.Text;
                servicio.GuardarConfiguracion(config);
                // ActivarVeriFactu saves its own cached configuration, which keeps Id 0 when the
                // row did not exist yet; a new service reads the row just saved.
                if (activar)
                    new VeriFactuService().ActivarVeriFactu();

                TituloHelper.Recargar();
                this.DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al guardar la configuración:\n\n{ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
