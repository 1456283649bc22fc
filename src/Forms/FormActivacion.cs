/*
 * Shows whether the program is activated or in trial (with the days left), the equipment code and
 * a box for the key. When the program is activated, the key box and the Activate button are
 * disabled and focus goes to Close.
 */
using POS_Sistema.Helpers;

namespace POS_Sistema.Forms
{
    /// <summary>
    /// Licence state, equipment code for support and activation key entry. The key is checked and
    /// stored only by LicenciaHelper.Activar; this form never makes a key.
    /// </summary>
    public class FormActivacion : Form
    {
        private TextBox txtClave;
        private Button btnActivar;

        public FormActivacion()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = TituloHelper.ObtenerTitulo("Activación del Programa");
            this.Size = new Size(560, 440);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;
            this.Font = new Font("Segoe UI", 10);

            var panelSuperior = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = Color.FromArgb(45, 52, 70) };
            panelSuperior.Controls.Add(new Label { Text = "POS_Sistema", Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Location = new Point(20, 10) });
            panelSuperior.Controls.Add(new Label { Text = "Sistema Punto de Venta", Font = new Font("Segoe UI", 10), ForeColor = Color.FromArgb(150, 150, 160), AutoSize = true, Location = new Point(22, 48) });
            this.Controls.Add(panelSuperior);

            bool activado = LicenciaHelper.EstaActivado();
            int dias = activado ? 0 : LicenciaHelper.ObtenerDiasRestantesPrueba();
            var lblEstado = new Label
            {
                Text = activado ? "✅ Programa activado" : dias > 0 ? $"Periodo de prueba: {dias} días restantes" : "⚠️ Periodo de prueba terminado",
                ForeColor = activado ? Color.FromArgb(46, 125, 50) : dias > 0 ? Color.FromArgb(230, 126, 34) : Color.FromArgb(192, 57, 43),
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(20, 100)
            };
            this.Controls.Add(lblEstado);

            this.Controls.Add(new Label { Text = "Código de equipo:", AutoSize = true, Location = new Point(20, 145) });
            var txtCodigo = new TextBox { Name = "txtCodigo", Text = LicenciaHelper.ObtenerCodigoEquipo(), ReadOnly = true, Font = new Font("Consolas", 12, FontStyle.Bold), Location = new Point(170, 142), Size = new Size(250, 28) };
            this.Controls.Add(txtCodigo);
            this.Controls.Add(new Label
            {
                Text = "Envíe este código a soporte-tpv.example para obtener su clave de activación.",
                ForeColor = Color.FromArgb(100, 100, 110),
                Location = new Point(20, 180),
                Size = new Size(510, 40)
            });

            this.Controls.Add(new Label { Text = "Clave de activación:", AutoSize = true, Location = new Point(20, 233) });
            txtClave = new TextBox { Name = "txtClave", Font = new Font("Consolas", 12), CharacterCasing = CharacterCasing.Upper, Location = new Point(170, 230), Size = new Size(250, 28), Enabled = !activado };
            this.Controls.Add(txtClave);

            btnActivar = new Button { Name = "btnActivar", Text = "🔑 Activar", Location = new Point(170, 280), Size = new Size(140, 38), BackColor = Color.FromArgb(46, 204, 113), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10, FontStyle.Bold), Cursor = Cursors.Hand, Enabled = !activado };
            btnActivar.FlatAppearance.BorderSize = 0;
            btnActivar.Click += BtnActivar_Click;
            this.Controls.Add(btnActivar);

            var btnCerrar = new Button { Name = "btnCerrar", Text = "Cerrar", Location = new Point(410, 340), Size = new Size(110, 38), BackColor = Color.FromArgb(149, 165, 166), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10), Cursor = Cursors.Hand, DialogResult = DialogResult.Cancel };
            btnCerrar.FlatAppearance.BorderSize = 0;
            this.Controls.Add(btnCerrar);

            this.AcceptButton = btnActivar;
            this.CancelButton = btnCerrar;
            this.ActiveControl = activado ? btnCerrar : txtClave;
        }

        private void BtnActivar_Click(object? sender, EventArgs e)
        {
            string clave = txtClave.Text.Trim();
            // An empty key is rejected before `LicenciaHelper` is called.
            if (clave.Length == 0)
            {
                MessageBox.Show("Introduzca la clave de activación.", "Clave requerida", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtClave.Focus();
                return;
            }

            if (!LicenciaHelper.Activar(clave))
            {
                MessageBox.Show("La clave de activación no es válida para este equipo.\n\nCompruebe la clave o contacte con soporte-tpv.example.",
                    "Clave incorrecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The wrong key is selected so that typing replaces it; the form stays open.
                txtClave.SelectAll();
                txtClave.Focus();
                return;
            }

            MessageBox.Show("El programa se ha activado correctamente.", "Programa activado", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Setting `DialogResult` closes the modal form and returns OK.
            this.DialogResult = DialogResult.OK;
        }
    }
}
