/*
 * Lists suppliers from ProveedorRepository in a read-only grid, with a search box and buttons to
 * create, edit and remove entries. The full list is kept in _proveedores. Searching filters that
 * list in memory, without querying again. Every display rebuilds the grid's columns from an
 * anonymous projection. New and edit open FormProveedorDetalle modally and reload only when it
 * returns OK. Remove asks for confirmation, calls Eliminar with the hidden Id of the current row
 * and reloads. Exceptions are caught and shown in message boxes instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using POS_Sistema.Data;
using POS_Sistema.Models;

namespace POS_Sistema.Forms
{
    public class FormProveedores : Form
    {
        private DataGridView dgvProveedores;
        private TextBox txtBuscar;
        private Button btnNuevo;
        private Button btnEditar;
        private Button btnEliminar;
        private Button btnCerrar;
        private readonly ProveedorRepository _repository;
        /// <summary>
        /// Cache of the last loaded list, used by the search. It starts empty, so a search before
        /// any load has a list to filter.
        /// </summary>
        private List<Proveedor> _proveedores = new List<Proveedor>();

        public FormProveedores()
        {
            _repository = new ProveedorRepository();
            InitializeComponent();
            // Loading must follow InitializeComponent, because MostrarProveedores needs the grid
            // to exist.
            try { CargarProveedores(); }
            catch (Exception ex) { MessageBox.Show($"Error al cargar proveedores: {ex.Message}\n\nAsegúrese de que la base de datos esté accesible.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// The Fill grid is added before the two docked panels. WinForms docks the last-added
        /// control first, so the grid gets only the space the panels leave. Double-clicking a data
        /// row reuses the edit handler; the header row has index -1 and is skipped.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = Helpers.TituloHelper.ObtenerTitulo("Gestión de Proveedores");
            this.StartPosition = FormStartPosition.CenterScreen;
            this.WindowState = FormWindowState.Maximized;
            this.BackColor = Color.White;

            Panel panelSuperior = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Color.FromArgb(240, 240, 245), Padding = new Padding(15) };
            Label lblTitulo = new Label { Text = "📦 Proveedores", Font = new Font("Segoe UI", 16, FontStyle.Bold), AutoSize = true, Location = new Point(15, 10), ForeColor = Color.FromArgb(45, 52, 70) };
            panelSuperior.Controls.Add(lblTitulo);

            txtBuscar = new TextBox { Location = new Point(200, 22), Size = new Size(300, 30), Font = new Font("Segoe UI", 11) };
            txtBuscar.TextChanged += TxtBuscar_TextChanged;
            panelSuperior.Controls.Add(txtBuscar);

            Panel panelBotones = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.FromArgb(240, 240, 245), Padding = new Padding(15) };
            btnNuevo = new Button { Text = "➕ Nuevo", Location = new Point(15, 12), Size = new Size(120, 36), BackColor = Color.FromArgb(46, 204, 113), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10, FontStyle.Bold), Cursor = Cursors.Hand };
            btnNuevo.FlatAppearance.BorderSize = 0;
            btnNuevo.Click += BtnNuevo_Click;
            panelBotones.Controls.Add(btnNuevo);

            btnEditar = new Button { Text = "✏️ Editar", Location = new Point(145, 12), Size = new Size(120, 36), BackColor = Color.FromArgb(52, 152, 219), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10, FontStyle.Bold), Cursor = Cursors.Hand };
            btnEditar.FlatAppearance.BorderSize = 0;
            btnEditar.Click += BtnEditar_Click;
            panelBotones.Controls.Add(btnEditar);

            btnEliminar = new Button { Text = "🗑️ Eliminar", Location = new Point(275, 12), Size = new Size(120, 36), BackColor = Color.FromArgb(231, 76, 60), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10, FontStyle.Bold), Cursor = Cursors.Hand };
            btnEliminar.FlatAppearance.BorderSize = 0;
            btnEliminar.Click += BtnEliminar_Click;
            panelBotones.Controls.Add(btnEliminar);

            btnCerrar = new Button { Text = "Cerrar", Location = new Point(850, 12), Size = new Size(100, 36), BackColor = Color.FromArgb(149, 165, 166), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10), Cursor = Cursors.Hand };
            btnCerrar.FlatAppearance.BorderSize = 0;
            btnCerrar.Click += (s, e) => this.Close();
            panelBotones.Controls.Add(btnCerrar);

            dgvProveedores = new DataGridView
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
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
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
                // Mono no completa los colores que falten en un estilo nuevo (Windows sí): sin ellos el texto no se ve.
                DefaultCellStyle = new DataGridViewCellStyle { Font = new Font("Segoe UI", 10), ForeColor = SystemColors.ControlText, BackColor = SystemColors.Window, SelectionForeColor = SystemColors.HighlightText, SelectionBackColor = SystemColors.Highlight },
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(248, 249, 250) }
            };
            dgvProveedores.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) BtnEditar_Click(s, e); };

            this.Controls.Add(dgvProveedores);
            this.Controls.Add(panelBotones);
            this.Controls.Add(panelSuperior);
        }

        private void CargarProveedores()
        {
            try
            {
                // A null result from the repository is treated as an empty list.
                _proveedores = _repository.ObtenerTodos() ?? new List<Proveedor>();
                // Reloading always shows the full list, even if the search box still holds text.
                MostrarProveedores(_proveedores);
            }
            catch (Exception ex)
            {
                // On failure, the cache is emptied, but the grid keeps whatever it last showed.
                _proveedores = new List<Proveedor>();
                MessageBox.Show($"Error cargando proveedores:\n\n{ex.Message}\n\nStack:\n{ex.StackTrace}\n\nInner:\n{ex.InnerException?.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void MostrarProveedores(List<Proveedor> proveedores)
        {
            try
            {
                // Returns early if the grid no longer exists, for example when a search event
                // fires after the form is disposed.
                if (dgvProveedores == null || dgvProveedores.IsDisposed) return;
                
                // Asegurar que proveedores nunca sea nulo
                if (proveedores == null) proveedores = new List<Proveedor>();
                
                // Limpiar completamente
                dgvProveedores.DataSource = null;
                // Columns are cleared along with the DataSource, so the switch below re-applies
                // headers and widths to freshly generated columns each time.
                dgvProveedores.Columns.Clear();
                
                // Configurar antes de asignar datos
                dgvProveedores.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                
                // Null text becomes an empty string, and Activo becomes "Activo" or "Inactivo".
                // The property names become the column names that the switch and the Cells["Id"]
                // and Cells["Nombre"] lookups depend on.
                var data = proveedores.Select(p => new
                {
                    p.Id,
                    CifNif = p.CifNif ?? "",
                    Nombre = p.Nombre ?? "",
                    Telefono = p.Telefono ?? "",
                    Email = p.Email ?? "",
                    Localidad = p.Localidad ?? "",
                    Estado = p.Activo ? "Activo" : "Inactivo"
                }).ToList();
                
                dgvProveedores.DataSource = data;

                // Configurar columnas individualmente
                foreach (DataGridViewColumn col in dgvProveedores.Columns)
                {
                    switch (col.Name)
                    {
                        case "Id":
                            // Id is hidden but kept, because edit and remove read it from the
                            // current row.
                            col.Visible = false;
                            break;
                        case "CifNif":
                            col.HeaderText = "CIF/NIF";
                            col.Width = 100;
                            break;
                        case "Nombre":
                            col.HeaderText = "Nombre";
                            // Nombre fills the width left over by the fixed columns. Estado keeps
                            // its property name as its header.
                            col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                            break;
                        case "Telefono":
                            col.HeaderText = "Teléfono";
                            col.Width = 100;
                            break;
                        case "Email":
                            col.HeaderText = "Email";
                            col.Width = 180;
                            break;
                        case "Localidad":
                            col.HeaderText = "Localidad";
                            col.Width = 120;
                            break;
                        case "Estado":
                            col.Width = 80;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error mostrando proveedores:\n\n{ex.Message}\n\nStack:\n{ex.StackTrace}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void TxtBuscar_TextChanged(object sender, EventArgs e)
        {
            if (_proveedores == null || dgvProveedores == null) return;
            // Trimming means a search of spaces only shows the full list.
            var termino = txtBuscar.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(termino))
            {
                MostrarProveedores(_proveedores);
                return;
            }
            // This is a case-insensitive substring match on Nombre or CifNif only; a null field
            // never matches. For example, "b12" matches "B12345678".
            var filtrados = _proveedores.Where(p => 
                (p.Nombre?.Contains(termino, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (p.CifNif?.Contains(termino, StringComparison.OrdinalIgnoreCase) ?? false)
            ).ToList();
            
            MostrarProveedores(filtrados);
        }

        private void BtnNuevo_Click(object sender, EventArgs e)
        {
            try
            {
                // Passing null opens the detail form for a new supplier.
                using var frm = new FormProveedorDetalle(null);
                if (frm.ShowDialog() == DialogResult.OK)
                    CargarProveedores();
            }
            catch (Exception ex) { MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void BtnEditar_Click(object sender, EventArgs e)
        {
            if (dgvProveedores.CurrentRow == null) return;
            try
            {
                // The record is fetched again by Id rather than built from the grid cells. If the
                // repository no longer returns it, nothing happens.
                var id = (int)dgvProveedores.CurrentRow.Cells["Id"].Value;
                var proveedor = _repository.ObtenerPorId(id);
                if (proveedor == null) return;

                using var frm = new FormProveedorDetalle(proveedor);
                if (frm.ShowDialog() == DialogResult.OK)
                    CargarProveedores();
            }
            catch (Exception ex) { MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void BtnEliminar_Click(object sender, EventArgs e)
        {
            if (dgvProveedores.CurrentRow == null) return;
            try
            {
                var id = (int)dgvProveedores.CurrentRow.Cells["Id"].Value;
                // The name is read only to fill in the confirmation text.
                var nombre = dgvProveedores.CurrentRow.Cells["Nombre"].Value?.ToString();
                if (MessageBox.Show($"¿Desactivar el proveedor '{nombre}'?", "Confirmar Eliminación", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    _repository.Eliminar(id);
                    CargarProveedores();
                }
            }
            catch (Exception ex) { MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
