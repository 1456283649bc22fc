/*
 * Lists goods-receipt entries between two chosen dates in a read-only grid and lets the user
 * create, view, confirm or cancel them. Each action reads the hidden Id of the selected row and
 * then calls the repository or opens the detail dialog. On success it reloads the grid through
 * CargarEntradas. Confirming is allowed only for Pendiente rows, and cancelling only for rows not
 * already Anulada. The state is judged from the text shown in the grid, not read again from the
 * repository.
 */
using POS_Sistema.Data;
using POS_Sistema.Helpers;
using POS_Sistema.Models;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace POS_Sistema.Forms
{
    /// <summary>
    /// Formulario principal de gestión de Entradas de Mercancía
    /// </summary>
    public class FormEntradasMercancia : Form
    {
        private DataGridView dgvEntradas = null!;
        private DateTimePicker dtpDesde = null!;
        private DateTimePicker dtpHasta = null!;
        private Button btnBuscar = null!;
        private Button btnNueva = null!;
        private Button btnVer = null!;
        private Button btnConfirmar = null!;
        private Button btnAnular = null!;
        private Button btnCerrar = null!;

        private readonly EntradaMercanciaRepository _repository;

        public FormEntradasMercancia()
        {
            _repository = new EntradaMercanciaRepository();
            InitializeComponent();
            // CargarEntradas reads the date pickers and the grid, so it can only run after
            // InitializeComponent has created them.
            try
            {
                CargarEntradas();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al cargar entradas: {ex.Message}\n\nAsegúrese de que la base de datos esté accesible.",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void InitializeComponent()
        {
            this.Text = TituloHelper.ObtenerTitulo("Entradas de Mercancía");
            this.Size = new Size(1100, 650);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.White;

            // Panel superior - Filtros
            var pnlFiltros = new Panel
            {
                Dock = DockStyle.Top,
                Height = 80,
                BackColor = Color.FromArgb(240, 240, 245),
                Padding = new Padding(15)
            };

            var lblTitulo = new Label
            {
                Text = "📥 Entradas de Mercancía",
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(15, 10),
                ForeColor = Color.FromArgb(45, 52, 70)
            };
            pnlFiltros.Controls.Add(lblTitulo);

            // Filtros de fecha
            pnlFiltros.Controls.Add(new Label { Text = "Desde:", Location = new Point(15, 50), AutoSize = true });
            dtpDesde = new DateTimePicker
            {
                Location = new Point(60, 46),
                Size = new Size(120, 25),
                Format = DateTimePickerFormat.Short,
                Value = DateTime.Today.AddMonths(-1)
            };
            pnlFiltros.Controls.Add(dtpDesde);

            pnlFiltros.Controls.Add(new Label { Text = "Hasta:", Location = new Point(190, 50), AutoSize = true });
            dtpHasta = new DateTimePicker
            {
                Location = new Point(235, 46),
                Size = new Size(120, 25),
                Format = DateTimePickerFormat.Short,
                Value = DateTime.Today
            };
            pnlFiltros.Controls.Add(dtpHasta);

            btnBuscar = new Button
            {
                Text = "🔍 Buscar",
                Location = new Point(370, 44),
                Size = new Size(100, 30),
                BackColor = Color.FromArgb(52, 152, 219),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnBuscar.FlatAppearance.BorderSize = 0;
            btnBuscar.Click += (s, e) => CargarEntradas();
            pnlFiltros.Controls.Add(btnBuscar);

            // Panel inferior - Botones de acción
            var pnlBotones = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 60,
                BackColor = Color.FromArgb(240, 240, 245),
                Padding = new Padding(15)
            };

            btnNueva = new Button
            {
                Text = "➕ Nueva Entrada",
                Location = new Point(15, 12),
                Size = new Size(140, 36),
                BackColor = Color.FromArgb(46, 204, 113),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnNueva.FlatAppearance.BorderSize = 0;
            btnNueva.Click += BtnNueva_Click;
            pnlBotones.Controls.Add(btnNueva);

            btnVer = new Button
            {
                Text = "👁️ Ver Detalle",
                Location = new Point(165, 12),
                Size = new Size(120, 36),
                BackColor = Color.FromArgb(52, 152, 219),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10F),
                Cursor = Cursors.Hand
            };
            btnVer.FlatAppearance.BorderSize = 0;
            btnVer.Click += BtnVer_Click;
            pnlBotones.Controls.Add(btnVer);

            btnConfirmar = new Button
            {
                Text = "✅ Confirmar",
                Location = new Point(295, 12),
                Size = new Size(120, 36),
                BackColor = Color.FromArgb(39, 174, 96),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10F),
                Cursor = Cursors.Hand
            };
            btnConfirmar.FlatAppearance.BorderSize = 0;
            btnConfirmar.Click += BtnConfirmar_Click;
            pnlBotones.Controls.Add(btnConfirmar);

            btnAnular = new Button
            {
                Text = "❌ Anular",
                Location = new Point(425, 12),
                Size = new Size(120, 36),
                BackColor = Color.FromArgb(231, 76, 60),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10F),
                Cursor = Cursors.Hand
            };
            btnAnular.FlatAppearance.BorderSize = 0;
            btnAnular.Click += BtnAnular_Click;
            pnlBotones.Controls.Add(btnAnular);

            btnCerrar = new Button
            {
                Text = "Cerrar",
                Location = new Point(950, 12),
                Size = new Size(100, 36),
                BackColor = Color.FromArgb(149, 165, 166),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10F),
                Cursor = Cursors.Hand
            };
            btnCerrar.FlatAppearance.BorderSize = 0;
            btnCerrar.Click += (s, e) => this.Close();
            pnlBotones.Controls.Add(btnCerrar);

            // DataGridView
            dgvEntradas = new DataGridView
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
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 40,
                RowTemplate = { Height = 35 },
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(52, 73, 94),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                    Alignment = DataGridViewContentAlignment.MiddleLeft
                },
                // Mono no completa los colores que falten en un estilo nuevo (Windows sí): sin ellos el texto no se ve.
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Font = new Font("Segoe UI", 10F),
                    ForeColor = SystemColors.ControlText,
                    BackColor = SystemColors.Window,
                    SelectionForeColor = SystemColors.HighlightText,
                    SelectionBackColor = SystemColors.Highlight
                },
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(248, 249, 250)
                }
            };
            dgvEntradas.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) BtnVer_Click(s, e); };

            this.Controls.Add(dgvEntradas);
            this.Controls.Add(pnlBotones);
            this.Controls.Add(pnlFiltros);
        }

        /// <summary>
        /// Rebuilds the grid's columns from scratch on every call, so header texts and widths are
        /// applied again each time.
        /// </summary>
        private void CargarEntradas()
        {
            try
            {
                // The upper bound is moved to the last second of the Hasta day. Choosing day D
                // gives D at 23:59:59, so entries made during that day are included. The Desde
                // bound starts at midnight.
                var entradas = _repository.ObtenerPorFechas(
                    dtpDesde.Value.Date,
                    dtpHasta.Value.Date.AddDays(1).AddSeconds(-1));

                // The repository query above has already run by the time this check skips filling
                // a grid that is missing or disposed.
                if (dgvEntradas == null || dgvEntradas.IsDisposed) return;

                // Limpiar DataSource anterior y columnas
                dgvEntradas.DataSource = null;
                // Clearing the source and the columns first makes the new projection generate a
                // fresh column set instead of mixing with the previous one.
                dgvEntradas.Columns.Clear();
                
                // Configurar AutoSize antes de asignar DataSource
                dgvEntradas.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;

                // Convertir lista a tipo anónimo para evitar cachés de columnas anteriores
                dgvEntradas.DataSource = entradas.Select(e => new
                {
                    e.Id,
                    e.NumeroEntrada,
                    Fecha = e.Fecha.ToString("dd/MM/yyyy"),
                    Proveedor = e.ProveedorNombre ?? "",
                    NumeroAlbaran = e.NumeroAlbaran ?? "",
                    Total = e.Total.ToString("C2"),
                    Estado = e.Estado.ToString()
                }).ToList();
                
                // Configurar columnas después de asignar DataSource
                foreach (DataGridViewColumn col in dgvEntradas.Columns)
                {
                    // Column names come from the projected property names, so renaming a property
                    // needs a matching case label. Id is kept but hidden because the action
                    // buttons read it back from the selected row. Estado keeps its default header.
                    switch (col.Name)
                    {
                        case "Id":
                            col.Visible = false;
                            break;
                        case "NumeroEntrada":
                            col.HeaderText = "Nº Entrada";
                            col.Width = 100;
                            break;
                        case "Fecha":
                            col.HeaderText = "Fecha";
                            col.Width = 100;
                            break;
                        case "Proveedor":
                            col.HeaderText = "Proveedor";
                            col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                            break;
                        case "NumeroAlbaran":
                            col.HeaderText = "Nº Albarán";
                            col.Width = 120;
                            break;
                        case "Total":
                            col.HeaderText = "Total";
                            col.Width = 100;
                            break;
                        case "Estado":
                            col.Width = 100;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error cargando entradas: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnNueva_Click(object? sender, EventArgs e)
        {
            try
            {
                // Passing null opens the detail dialog for a new entry. The grid reloads only when
                // the dialog returns OK.
                using var formNuevo = new FormEntradaMercanciaDetalle(null);
                if (formNuevo.ShowDialog() == DialogResult.OK)
                {
                    CargarEntradas();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al crear entrada: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnVer_Click(object? sender, EventArgs e)
        {
            // Also reached by double-clicking a data row. Returns without doing anything when no
            // row is selected.
            if (dgvEntradas.CurrentRow == null) return;
            try
            {
                // The hidden Id cell is unboxed to int, and the entry is fetched from the
                // repository rather than built from the formatted grid values. If no entry comes
                // back, nothing happens.
                int id = (int)dgvEntradas.CurrentRow.Cells["Id"].Value;
                var entrada = _repository.ObtenerPorId(id);
                if (entrada == null) return;

                using var formDetalle = new FormEntradaMercanciaDetalle(entrada);
                if (formDetalle.ShowDialog() == DialogResult.OK)
                {
                    CargarEntradas();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al ver entrada: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnConfirmar_Click(object? sender, EventArgs e)
        {
            if (dgvEntradas.CurrentRow == null) return;
            int id = (int)dgvEntradas.CurrentRow.Cells["Id"].Value;
            var estado = dgvEntradas.CurrentRow.Cells["Estado"].Value?.ToString();

            // The Estado cell holds the text from Estado.ToString(), so this check passes only
            // when that text is exactly Pendiente. It reflects the last reload.
            if (estado != "Pendiente")
            {
                MessageBox.Show("Solo se pueden confirmar entradas en estado Pendiente.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show("¿Confirmar la entrada de mercancía?\nEsto actualizará el stock de los artículos.",
                "Confirmar Entrada", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                try
                {
                    // Runs only after the user answers Yes. The grid is then reloaded so the row
                    // shows its new state.
                    _repository.ConfirmarEntrada(id);
                    MessageBox.Show("Entrada confirmada. Stock actualizado.", "Éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    CargarEntradas();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"No se pudo confirmar la entrada: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void BtnAnular_Click(object? sender, EventArgs e)
        {
            if (dgvEntradas.CurrentRow == null) return;
            int id = (int)dgvEntradas.CurrentRow.Cells["Id"].Value;
            var estado = dgvEntradas.CurrentRow.Cells["Estado"].Value?.ToString();

            // The prompt warns that stock will be reduced only when the row reads Confirmada.
            // Pending and other states get the plain question.
            if (estado == "Anulada")
            {
                MessageBox.Show("Esta entrada ya está anulada.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string mensaje = estado == "Confirmada"
                ? "¿Anular la entrada?\nEsto DESCONTARÁ el stock de los artículos."
                : "¿Anular la entrada pendiente?";

            if (MessageBox.Show(mensaje, "Anular Entrada", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                try
                {
                    // If this call throws, the exception message is shown and the grid is not
                    // reloaded.
                    _repository.AnularEntrada(id);
                    MessageBox.Show("Entrada anulada correctamente.", "Éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    CargarEntradas();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"No se pudo anular la entrada: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
