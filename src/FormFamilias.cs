/*
 * Shows article families from a repository in a read-only grid and lets the user create, edit,
 * delete and bulk-import them from CSV. The constructor creates the repository, builds the
 * controls and grid columns, then loads the data. After each successful change the whole list is
 * reloaded through CargarFamilias, which rebinds the grid to a fresh list. Creation and editing go
 * through a modal FormFamiliaDetalle dialog, and the list is reloaded only when that dialog
 * returns OK. Deletion is refused while the repository reports linked articles.
 */
namespace POS_Sistema
{
    /// <summary>
    /// Formulario principal de gestión de Familias de artículos.
    /// </summary>
    public class FormFamilias : Form
    {
        private DataGridView dgvFamilias = null!;
        private Button btnNuevo = null!, btnEditar = null!, btnEliminar = null!, btnImportarCSV = null!;
        /// <summary>
        /// Single repository instance shared by loading, the article check before deletion,
        /// deletion, wiping and importing.
        /// </summary>
        private readonly Data.FamiliaRepository _familiaRepository;
        /// <summary>
        /// The list currently bound as the grid's DataSource; each successful load replaces it with
        /// a new list from the repository.
        /// </summary>
        private List<Models.Familia> _familias = new();

        /// <summary>
        /// Order matters here: the repository must exist and InitializeComponent must create
        /// dgvFamilias (initially null!) before CargarFamilias assigns the DataSource.
        /// </summary>
        public FormFamilias()
        {
            _familiaRepository = new Data.FamiliaRepository();
            InitializeComponent();
            CargarFamilias();
        }

        /// <summary>
        /// Buttons are placed left to right with xPos stepping by 115, which is the 105 px button
        /// width plus a 10 px gap: 15, 130, 245, 360. The top panel is added first and the Fill
        /// grid later and brought to front, so docking gives the grid only the space below the 60
        /// px panel.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            this.Text = Helpers.TituloHelper.ObtenerTitulo("Gestión de Familias de Productos");
            this.StartPosition = FormStartPosition.CenterScreen;
            this.WindowState = FormWindowState.Maximized;
            this.BackColor = Color.FromArgb(240, 240, 245);
            this.Font = new Font("Segoe UI", 10);

            // ========== PANEL SUPERIOR: Botones ==========
            Panel pnlTop = new Panel
            {
                Dock = DockStyle.Top,
                Height = 60,
                BackColor = Color.White,
                Padding = new Padding(15, 10, 15, 10)
            };
            this.Controls.Add(pnlTop);

            int xPos = 15;

            // Botón Nueva
            btnNuevo = CrearBoton(" Nueva", xPos, Color.FromArgb(46, 204, 113));
            btnNuevo.Click += BtnNuevo_Click;
            pnlTop.Controls.Add(btnNuevo);
            xPos += 115;

            // Botón Editar
            btnEditar = CrearBoton(" Editar", xPos, Color.FromArgb(52, 152, 219));
            btnEditar.Click += BtnEditar_Click;
            pnlTop.Controls.Add(btnEditar);
            xPos += 115;

            // Botón Eliminar
            btnEliminar = CrearBoton(" Eliminar", xPos, Color.FromArgb(231, 76, 60));
            btnEliminar.Click += BtnEliminar_Click;
            pnlTop.Controls.Add(btnEliminar);
            xPos += 115;

            // Botón Importar CSV
            btnImportarCSV = CrearBoton(" Importar CSV", xPos, Color.FromArgb(155, 89, 182));
            btnImportarCSV.Width = 130;
            btnImportarCSV.Click += BtnImportarCSV_Click;
            pnlTop.Controls.Add(btnImportarCSV);

            // Etiqueta informativa
            Label lblInfo = new Label
            {
                Text = "Las familias permiten agrupar productos en la pantalla de ventas",
                Location = new Point(380, 20),
                AutoSize = true,
                ForeColor = Color.FromArgb(100, 100, 110)
            };
            pnlTop.Controls.Add(lblInfo);

            // ========== GRID DE FAMILIAS ==========
            dgvFamilias = new DataGridView
            {
                Dock = DockStyle.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                Font = new Font("Segoe UI", 10),
                ColumnHeadersHeight = 40
            };

            dgvFamilias.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(45, 52, 70);
            dgvFamilias.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            dgvFamilias.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            dgvFamilias.EnableHeadersVisualStyles = false;

            dgvFamilias.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 248, 252);
            dgvFamilias.DefaultCellStyle.SelectionBackColor = Color.FromArgb(52, 152, 219);
            dgvFamilias.DefaultCellStyle.SelectionForeColor = Color.White;
            dgvFamilias.RowTemplate.Height = 35;

            dgvFamilias.CellDoubleClick += DgvFamilias_CellDoubleClick;
            dgvFamilias.CellFormatting += DgvFamilias_CellFormatting;

            this.Controls.Add(dgvFamilias);

            // Configurar columnas después de crear el grid
            ConfigurarColumnas();

            dgvFamilias.BringToFront();
            ResumeLayout(false);
        }

        /// <summary>
        /// Builds a flat, colored action button at vertical offset 10 with a fixed 105x38 size;
        /// callers may widen it afterwards, as the CSV import button does.
        /// </summary>
        private Button CrearBoton(string texto, int x, Color color)
        {
            Button btn = new Button
            {
                Text = texto,
                Location = new Point(x, 10),
                Size = new Size(105, 38),
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            // A zero border size removes the flat-style outline so only the background color
            // shows.
            btn.FlatAppearance.BorderSize = 0;
            return btn;
        }

        /// <summary>
        /// Columns are declared by hand, and each DataPropertyName must match a property of
        /// Models.Familia for binding to fill it. The Name values matter too: CellFormatting finds
        /// the color column by the name "ColorHex". Clearing first makes a repeated call rebuild
        /// the columns rather than duplicate them.
        /// </summary>
        private void ConfigurarColumnas()
        {
            dgvFamilias.Columns.Clear();

            // Id stays bound but hidden, so each row still carries the key that edit and delete
            // read from the bound Familia.
            dgvFamilias.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Id",
                HeaderText = "ID",
                DataPropertyName = "Id",
                Visible = false
            });

            dgvFamilias.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Codigo",
                HeaderText = "Código",
                DataPropertyName = "Codigo",
                Width = 80
            });

            dgvFamilias.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Nombre",
                HeaderText = "Nombre",
                DataPropertyName = "Nombre",
                FillWeight = 100
            });

            dgvFamilias.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Descripcion",
                HeaderText = "Descripción",
                DataPropertyName = "Descripcion",
                FillWeight = 80
            });

            dgvFamilias.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Orden",
                HeaderText = "Orden",
                DataPropertyName = "Orden",
                Width = 60,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }
            });

            dgvFamilias.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "ColorHex",
                HeaderText = "Color",
                DataPropertyName = "ColorHex",
                Width = 80
            });

            // A checkbox column renders the boolean Activa; the grid is ReadOnly, so it only
            // displays the state.
            dgvFamilias.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "Activa",
                HeaderText = "Activa",
                DataPropertyName = "Activa",
                Width = 60
            });
        }

        /// <summary>
        /// Paints the ColorHex cell with the color it names and picks a readable text color.
        /// ColorTranslator.FromHtml accepts forms such as "#RRGGBB" or known color names. A value
        /// it cannot parse throws, and the empty catch leaves the cell with its default style.
        /// </summary>
        private void DgvFamilias_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            if (dgvFamilias.Columns[e.ColumnIndex].Name == "ColorHex" && e.Value != null)
            {
                try
                {
                    string? colorHex = e.Value?.ToString();
                    if (!string.IsNullOrEmpty(colorHex))
                    {
                        Color color = ColorTranslator.FromHtml(colorHex);
                        e.CellStyle!.BackColor = color;
                        // GetBrightness gives HSL lightness from 0 to 1: "#000000" gives 0 and
                        // white text, while "#FFFFFF" gives 1 and black text.
                        e.CellStyle.ForeColor = color.GetBrightness() < 0.5 ? Color.White : Color.Black;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// ObtenerTodas runs before the grid is touched, so if it throws, the grid keeps its
        /// previous rows and the error goes to a message box. Setting DataSource to null first
        /// drops the old binding before the new list is attached.
        /// </summary>
        private void CargarFamilias()
        {
            try
            {
                _familias = _familiaRepository.ObtenerTodas();
                dgvFamilias.DataSource = null;
                dgvFamilias.DataSource = _familias;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al cargar familias: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnNuevo_Click(object? sender, EventArgs e)
        {
            // Passing null instead of a family opens the detail dialog for a new record; the using
            // disposes the dialog after ShowDialog returns.
            using var frmDetalle = new FormFamiliaDetalle(null);
            if (frmDetalle.ShowDialog(this) == DialogResult.OK)
            {
                CargarFamilias();
            }
        }

        private void BtnEditar_Click(object? sender, EventArgs e)
        {
            EditarFamiliaSeleccionada();
        }

        private void DgvFamilias_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
        {
            // A header double-click reports RowIndex -1, so only real data rows open the editor.
            if (e.RowIndex >= 0)
            {
                EditarFamiliaSeleccionada();
            }
        }

        /// <summary>
        /// Shared by the Edit button and row double-click. It works on CurrentRow, the focused row,
        /// and DataBoundItem is the Familia instance from the bound list itself, not a copy made
        /// here. It returns silently when no row or no Familia is bound.
        /// </summary>
        private void EditarFamiliaSeleccionada()
        {
            if (dgvFamilias.CurrentRow == null) return;

            var familia = dgvFamilias.CurrentRow.DataBoundItem as Models.Familia;
            if (familia == null) return;

            using var frmDetalle = new FormFamiliaDetalle(familia);
            if (frmDetalle.ShowDialog(this) == DialogResult.OK)
            {
                CargarFamilias();
            }
        }

        /// <summary>
        /// Runs checks in order: a row must be selected, the family must have no linked articles,
        /// and the user must confirm. Only then does it delete and reload before the success
        /// message, so the grid is already current when the message appears.
        /// </summary>
        private void BtnEliminar_Click(object? sender, EventArgs e)
        {
            if (dgvFamilias.CurrentRow == null)
            {
                MessageBox.Show("Seleccione una familia para eliminar.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var familia = dgvFamilias.CurrentRow.DataBoundItem as Models.Familia;
            if (familia == null) return;

            if (_familiaRepository.TieneArticulos(familia.Id))
            {
                MessageBox.Show(
                    "No se puede eliminar esta familia porque tiene artículos asociados.\n\n" +
                    "Debe reasignar los artículos a otra familia primero.",
                    "No se puede eliminar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var result = MessageBox.Show(
                $"¿Está seguro de eliminar la familia '{familia.Nombre}'?",
                "Confirmar Eliminación", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                try
                {
                    _familiaRepository.Eliminar(familia.Id);
                    CargarFamilias();
                    MessageBox.Show("Familia eliminada correctamente.", "Éxito", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error al eliminar: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Asks for the separator before picking the file, since Yes/No maps to ';' or ','. Lines
        /// are read as UTF-8. Only the first non-blank line is tested as a header: it is skipped if
        /// its first column, trimmed, uppercased and unquoted, is ID, CODIGO or COD; otherwise it
        /// is parsed as data.
        /// </summary>
        private void BtnImportarCSV_Click(object? sender, EventArgs e)
        {
            // Preguntar por el separador
            var resultSeparador = MessageBox.Show(
                "¿El archivo CSV usa PUNTO Y COMA (;) como separador?\n\n" +
                "SÍ = Separador punto y coma (;)\n" +
                "NO = Separador coma (,)",
                "Seleccionar Separador", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            char separador = resultSeparador == DialogResult.Yes ? ';' : ',';

            using var openDialog = new OpenFileDialog
            {
                Title = "Seleccionar archivo CSV de familias",
                Filter = "Archivos CSV|*.csv|Todos los archivos|*.*",
                FilterIndex = 1
            };

            if (openDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    var lineas = File.ReadAllLines(openDialog.FileName, System.Text.Encoding.UTF8);
                    var familias = new List<Models.Familia>();

                    bool esPrimeraLinea = true;
                    foreach (var linea in lineas)
                    {
                        if (string.IsNullOrWhiteSpace(linea)) continue;

                        // Saltar cabecera
                        if (esPrimeraLinea)
                        {
                            esPrimeraLinea = false;
                            var primeraCol = linea.Split(separador)[0].Trim().ToUpper().Replace("\"", "");
                            if (primeraCol == "ID" || primeraCol == "CODIGO" || primeraCol == "COD")
                                continue;
                        }

                        try
                        {
                            // Each row needs at least two fields, and extra columns are ignored.
                            // "1;PANADERÍA" gives Id 1 and Nombre "PANADERÍA", while "abc;PAN"
                            // gives Id 0 because "abc" is not an integer. Rows with an empty name,
                            // or that throw, are skipped without notice.
                            var campos = ParsearLineaCSV(linea, separador);

                            if (campos.Count >= 2)
                            {
                                var familia = new Models.Familia
                                {
                                    Id = int.TryParse(LimpiarCampo(campos[0]), out int id) ? id : 0,
                                    Nombre = LimpiarCampo(campos[1]),
                                    Activa = true
                                };

                                if (!string.IsNullOrEmpty(familia.Nombre))
                                {
                                    familias.Add(familia);
                                }
                            }
                        }
                        catch { }
                    }

                    if (familias.Count == 0)
                    {
                        MessageBox.Show(
                            "No se encontraron familias válidas en el archivo.\n\n" +
                            $"Formato esperado:\n" +
                            $"id{separador}nombre\n\n" +
                            $"Ejemplo:\n" +
                            $"1{separador}PANADERÍA",
                            "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    var confirmar = MessageBox.Show(
                        $"Se encontraron {familias.Count} familias.\n\n¿Desea importarlas?",
                        "Confirmar Importación", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                    if (confirmar == DialogResult.Yes)
                    {
                        // Preguntar si desea eliminar las existentes
                        var resultEliminar = MessageBox.Show(
                            "¿Desea ELIMINAR todas las familias existentes antes de importar?\n\n" +
                            "SÍ = Borrar todo e importar (empezar de cero)\n" +
                            "NO = Mantener existentes (añadir/actualizar)",
                            "Limpiar tabla", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                        // If the user first accepts the wipe and then declines the second warning,
                        // the whole import is cancelled and nothing is changed.
                        int eliminados = 0;
                        if (resultEliminar == DialogResult.Yes)
                        {
                            var confirmarEliminar = MessageBox.Show(
                                "⚠️ ATENCIÓN: Se eliminarán TODAS las familias actuales.\n\n" +
                                "Los artículos quedarán sin familia asignada.\n\n" +
                                "¿Está seguro?",
                                "Confirmar eliminación", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                            if (confirmarEliminar == DialogResult.Yes)
                            {
                                eliminados = _familiaRepository.EliminarTodas();
                            }
                            else
                            {
                                return; // Cancelar importación
                            }
                        }

                        // The repository returns the counts of new, updated and failed families
                        // used in the summary.
                        var (nuevos, actualizados, errores) = _familiaRepository.ImportarFamilias(familias);

                        // When a wipe removed rows, the updated count is left out of the summary.
                        // A wipe that deleted zero rows shows the keep-existing format instead.
                        MessageBox.Show(
                            eliminados > 0
                                ? $"Importación completada:\n\n" +
                                  $"✗ Eliminadas previamente: {eliminados}\n" +
                                  $"✓ Nuevas: {nuevos}\n" +
                                  $" Errores: {errores}"
                                : $"Importación completada:\n\n" +
                                  $"✓ Nuevas: {nuevos}\n" +
                                  $"✓ Actualizadas: {actualizados}\n" +
                                  $" Errores: {errores}",
                            "Resultado", MessageBoxButtons.OK, MessageBoxIcon.Information);

                        CargarFamilias();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error al importar CSV: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Splits on the separator except inside double quotes. Each quote only toggles the state
        /// and is dropped, so `1;"PAN; DULCE"` gives ["1", "PAN; DULCE"]. A doubled quote toggles
        /// twice and leaves nothing. The result always has at least one field, and a trailing
        /// separator adds an empty last field.
        /// </summary>
        private List<string> ParsearLineaCSV(string linea, char separador)
        {
            var campos = new List<string>();
            bool enComillas = false;
            string campoActual = "";

            foreach (char c in linea)
            {
                if (c == '"')
                {
                    enComillas = !enComillas;
                }
                else if (c == separador && !enComillas)
                {
                    campos.Add(campoActual);
                    campoActual = "";
                }
                else
                {
                    campoActual += c;
                }
            }
            campos.Add(campoActual);

            return campos;
        }

        /// <summary>
        /// Trims whitespace, then quotes, then whitespace again, so ` " X " ` becomes "X".
        /// </summary>
        private string LimpiarCampo(string campo)
        {
            return campo.Trim().Trim('"').Trim();
        }
    }
}
