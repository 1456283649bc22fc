/*
 * Lists clients in a grid and reloads it on every change to the search box and after each
 * successful add, edit or delete. The grid is bound directly to the list the repository returns.
 * The current row's bound item is therefore the Cliente handed to the detail dialog, or the one
 * whose Id is passed to the delete call. Each dialog that returns OK triggers a reload through
 * CargarClientes.
 */
using POS_Sistema.Data;
using POS_Sistema.Helpers;
using POS_Sistema.Models;

namespace POS_Sistema.Forms
{
    /// <summary>
    /// Mantenimiento de clientes: lista con búsqueda, alta, edición y baja.
    /// </summary>
    public class FormClientes : Form
    {
        private TextBox txtBuscar = null!;
        private DataGridView dgvClientes = null!;
        private readonly ClienteRepository _repository = new ClienteRepository();

        public FormClientes()
        {
            InitializeComponent();
            CargarClientes();
        }

        private void InitializeComponent()
        {
            Text = TituloHelper.ObtenerTitulo("Gestión de Clientes");
            StartPosition = FormStartPosition.CenterScreen;
            WindowState = FormWindowState.Maximized;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 10);

            var panelSuperior = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = EstiloHelper.Fondo, Padding = new Padding(15) };
            panelSuperior.Controls.Add(new Label { Text = "👥 Clientes", Font = new Font("Segoe UI", 16, FontStyle.Bold), AutoSize = true, Location = new Point(15, 10), ForeColor = Color.FromArgb(45, 52, 70) });
            panelSuperior.Controls.Add(new Label { Text = "Buscar:", Location = new Point(200, 25), AutoSize = true });
            txtBuscar = new TextBox { Name = "txtBuscar", Location = new Point(265, 22), Size = new Size(300, 30), Font = new Font("Segoe UI", 11) };
            txtBuscar.TextChanged += (s, e) => CargarClientes();
            panelSuperior.Controls.Add(txtBuscar);

            var panelBotones = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = EstiloHelper.Fondo };
            var btnNuevo = EstiloHelper.Boton("➕ Nuevo", EstiloHelper.Verde, 15, 12);
            btnNuevo.Click += BtnNuevo_Click;
            var btnEditar = EstiloHelper.Boton("✏️ Editar", EstiloHelper.Azul, 145, 12);
            btnEditar.Click += (s, e) => EditarSeleccionado();
            var btnEliminar = EstiloHelper.Boton("🗑️ Eliminar", EstiloHelper.Rojo, 275, 12);
            btnEliminar.Name = "btnEliminar";
            btnEliminar.Click += BtnEliminar_Click;
            var btnCerrar = EstiloHelper.Boton("Cerrar", EstiloHelper.Gris, 405, 12, 100);
            btnCerrar.Click += (s, e) => Close();
            panelBotones.Controls.AddRange(new Control[] { btnNuevo, btnEditar, btnEliminar, btnCerrar });

            dgvClientes = EstiloHelper.Rejilla();
            dgvClientes.Name = "dgvClientes";
            EstiloHelper.Columna(dgvClientes, "Codigo", "Código", 50);
            EstiloHelper.Columna(dgvClientes, "Nombre", "Nombre", 150);
            EstiloHelper.Columna(dgvClientes, "NIF", "NIF", 60);
            EstiloHelper.Columna(dgvClientes, "Poblacion", "Población", 80);
            EstiloHelper.Columna(dgvClientes, "Telefono", "Teléfono", 60);
            EstiloHelper.Columna(dgvClientes, "Email", "Email", 100);
            dgvClientes.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Activo", DataPropertyName = "Activo", HeaderText = "Activo", FillWeight = 30 });
            dgvClientes.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) EditarSeleccionado(); };

            Controls.Add(dgvClientes);
            Controls.Add(panelBotones);
            Controls.Add(panelSuperior);
        }

        /// <summary>
        /// Sin texto se listan todos los clientes (también los inactivos); con texto, la búsqueda
        /// del repositorio (clientes activos por código, nombre o NIF).
        /// </summary>
        private void CargarClientes()
        {
            try
            {
                string texto = txtBuscar.Text.Trim();
                // Each call replaces the DataSource with a fresh list. Because TextChanged calls
                // this, every typed character causes a new repository query.
                dgvClientes.DataSource = texto == "" ? _repository.ObtenerTodos() : _repository.Buscar(texto);
            }
            catch (Exception ex)
            {
                // On error the grid keeps whatever it showed before.
                MessageBox.Show($"Error al cargar clientes: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnNuevo_Click(object? sender, EventArgs e)
        {
            using var frm = new FormClienteDetalle(null);
            // The list is reloaded only on OK; Cancel or closing the window leaves the grid
            // untouched.
            if (frm.ShowDialog(this) == DialogResult.OK)
                CargarClientes();
        }

        private void EditarSeleccionado()
        {
            // With no current row, or a row not bound to a Cliente, this silently does nothing,
            // whereas delete shows a warning in the same case.
            if (dgvClientes.CurrentRow?.DataBoundItem is not Cliente cliente) return;
            using var frm = new FormClienteDetalle(cliente);
            if (frm.ShowDialog(this) == DialogResult.OK)
                CargarClientes();
        }

        private void BtnEliminar_Click(object? sender, EventArgs e)
        {
            if (dgvClientes.CurrentRow?.DataBoundItem is not Cliente cliente)
            {
                MessageBox.Show("Seleccione un cliente para eliminar.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (MessageBox.Show($"¿Está seguro de eliminar el cliente '{cliente.Nombre}'?", "Confirmar Eliminación",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                // El repositorio se niega a borrar el cliente de contado.
                if (!_repository.Eliminar(cliente.Id))
                {
                    // Every false return from Eliminar is reported with this cash-client message.
                    MessageBox.Show("El cliente de contado no se puede eliminar.", "No se puede eliminar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The grid is reloaded only after a successful delete.
                CargarClientes();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al eliminar: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
