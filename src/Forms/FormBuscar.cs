/*
 * A generic modal search window that each subclass sets up with a title, a search function and
 * column specs. Every text change reruns the search with the trimmed text and rebinds the grid to
 * the returned list. Enter in the box or in the grid, a double click, and the Accept button all
 * end in `Aceptar`, which takes the current row's bound item.
 */
using POS_Sistema.Helpers;

namespace POS_Sistema.Forms
{
    /// <summary>
    /// Ventana de búsqueda: caja de texto, rejilla con los resultados y Aceptar / Cancelar. La fila
    /// elegida (doble clic, Intro o Aceptar) queda en Elegido y la ventana devuelve OK.
    /// </summary>
    public abstract class FormBuscar<T> : Form where T : class
    {
        private readonly TextBox txtBuscar;
        private readonly DataGridView dgvResultados;
        /// <summary>
        /// Called once in the constructor with empty text and again on every text change, so it
        /// must handle an empty string.
        /// </summary>
        private readonly Func<string, List<T>> _buscar;

        /// <summary>
        /// Stays null until a row is accepted, so it is still null after Cancel.
        /// </summary>
        protected T? Elegido { get; private set; }

        /// <summary>
        /// Each tuple holds the bound property name, the header, a width weight, and a format
        /// string or null.
        /// </summary>
        protected FormBuscar(string titulo, Func<string, List<T>> buscar, params (string propiedad, string cabecera, float peso, string? formato)[] columnas)
        {
            _buscar = buscar;
            Text = TituloHelper.ObtenerTitulo(titulo);
            Size = new Size(850, 550);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 10);

            var panelSuperior = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = EstiloHelper.Fondo };
            panelSuperior.Controls.Add(new Label { Text = "Buscar:", Location = new Point(15, 20), AutoSize = true });
            txtBuscar = new TextBox { Name = "txtBuscar", Location = new Point(80, 16), Size = new Size(400, 30), Font = new Font("Segoe UI", 11) };
            txtBuscar.TextChanged += (s, e) => Cargar();
            txtBuscar.KeyDown += TxtBuscar_KeyDown;
            panelSuperior.Controls.Add(txtBuscar);

            dgvResultados = EstiloHelper.Rejilla();
            dgvResultados.Name = "dgvResultados";
            foreach (var (propiedad, cabecera, peso, formato) in columnas)
                EstiloHelper.Columna(dgvResultados, propiedad, cabecera, peso, formato);
            // A `RowIndex` of -1 is the header, so double clicks there are ignored.
            dgvResultados.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Aceptar(); };
            // Enter in the grid accepts the current row too.
            dgvResultados.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; Aceptar(); } };

            var panelInferior = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = EstiloHelper.Fondo };
            var btnAceptar = EstiloHelper.Boton("✔ Aceptar", EstiloHelper.Verde, 15, 12);
            btnAceptar.Name = "btnAceptar";
            btnAceptar.Click += (s, e) => Aceptar();
            var btnCancelar = EstiloHelper.Boton("Cancelar", EstiloHelper.Gris, 145, 12, 100);
            btnCancelar.DialogResult = DialogResult.Cancel;
            panelInferior.Controls.Add(btnAceptar);
            panelInferior.Controls.Add(btnCancelar);
            // Esc acts as Cancel and closes the window with `DialogResult.Cancel`.
            CancelButton = btnCancelar;

            Controls.Add(dgvResultados);
            Controls.Add(panelInferior);
            Controls.Add(panelSuperior);
            Shown += (s, e) => txtBuscar.Focus();
            // The initial load runs before the window is shown, so results appear straight away.
            Cargar();
        }

        private void Cargar()
        {
            try
            {
                // If the search throws, the grid keeps its previous results.
                dgvResultados.DataSource = _buscar(txtBuscar.Text.Trim());
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al buscar: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Intro en la caja de búsqueda acepta la fila actual; la flecha abajo pasa a la rejilla.
        /// </summary>
        private void TxtBuscar_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // `SuppressKeyPress` keeps Enter from reaching the text box as a key press.
                e.SuppressKeyPress = true;
                Aceptar();
            }
            else if (e.KeyCode == Keys.Down && dgvResultados.Rows.Count > 0)
            {
                e.Handled = true;
                dgvResultados.Focus();
            }
        }

        private void Aceptar()
        {
            // The pattern also rejects a missing row or an item of another type; the warning
            // leaves the window open.
            if (dgvResultados.CurrentRow?.DataBoundItem is not T elegido)
            {
                MessageBox.Show("Seleccione una fila de la lista.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Elegido = elegido;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
