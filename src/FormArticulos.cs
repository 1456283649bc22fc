/*
 * A Windows Forms screen for maintaining articles. It loads all articles from a repository into a
 * cached list and shows them in a read-only grid. Typing in the search box filters that cache in
 * memory. The buttons open create and edit dialogs, delete an article, import from CSV or Excel,
 * write a template, or open family management. Every action that can change stored data ends by
 * calling CargarArticulos, which refetches the whole list and rebinds the grid. Both imports run
 * the same chain of dialogs: pick a file, parse it, confirm the count, optionally wipe the table
 * after a second confirmation, then hand the parsed list to the repository and report the counts.
 */
using Microsoft.Data.Sqlite;

namespace POS_Sistema
{
    /// <summary>
    /// The grid shows either the full cache or a filtered copy of it. Its rows are always Articulo
    /// instances, so handlers read the selection through DataBoundItem rather than through cell
    /// values.
    /// </summary>
    public class FormArticulos : Form
    {
        private DataGridView dgvArticulos;
        private TextBox txtBuscar;
        private Button btnNuevo;
        private Button btnEditar;
        private Button btnEliminar;
        private Button btnImportarCSV;
        private Button btnImportarExcel;
        private Button btnPlantilla;
        private Button btnFamilias;

        /// <summary>
        /// Used for reading, deleting, wiping and bulk-importing articles.
        /// </summary>
        private readonly POS_Sistema.Data.ArticuloRepository _articuloRepository;
        /// <summary>
        /// Parses CSV and Excel files into Articulo lists and writes the CSV template; it never
        /// touches the database.
        /// </summary>
        private readonly POS_Sistema.Services.ImportadorArticulos _importador;
        /// <summary>
        /// Holds the result of the last successful load. The search filter reads only this list, so
        /// its results are only as fresh as the last CargarArticulos call.
        /// </summary>
        private List<POS_Sistema.Models.Articulo> _articulos = new List<POS_Sistema.Models.Articulo>();

        public FormArticulos()
        {
            // Both services must exist before CargarArticulos runs at the end of the constructor.
            _articuloRepository = new POS_Sistema.Data.ArticuloRepository();
            _importador = new POS_Sistema.Services.ImportadorArticulos();
            // Must run before CargarArticulos, because loading assigns dgvArticulos.DataSource and
            // the grid is only created here.
            InitializeComponent();
            CargarArticulos();
        }

        /// <summary>
        /// Builds the layout in code. Two top-docked panels hold the search box and the buttons,
        /// and the grid fills the rest. The grid is added last and then brought to the front so it
        /// is docked last and takes only the remaining space. Buttons are placed by a running xPos.
        /// For example, Nuevo sits at 15, Editar at 125, Eliminar at 235, the first separator at
        /// 365, CSV at 385, Excel at 530, Plantilla at 685, the second separator at 800 and
        /// Familias at 820. A wider button needs a bigger xPos step after it.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            this.Text = POS_Sistema.Helpers.TituloHelper.ObtenerTitulo("Gestión de Artículos");
            this.StartPosition = FormStartPosition.CenterScreen;
            this.WindowState = FormWindowState.Maximized;
            this.BackColor = Color.FromArgb(240, 240, 245);
            this.Font = new Font("Segoe UI", 10);

            // Panel superior con la búsqueda
            Panel panelTop = new Panel
            {
                Dock = DockStyle.Top,
                Height = 60,
                BackColor = Color.White,
                Padding = new Padding(15)
            };
            Controls.Add(panelTop);

            Label lblBuscar = new Label
            {
                Text = "Buscar:",
                Location = new Point(15, 18),
                AutoSize = true
            };
            panelTop.Controls.Add(lblBuscar);

            txtBuscar = new TextBox
            {
                Location = new Point(80, 15),
                Size = new Size(300, 30),
                Font = new Font("Segoe UI", 11)
            };
            txtBuscar.TextChanged += TxtBuscar_TextChanged;
            panelTop.Controls.Add(txtBuscar);

            // Panel de botones
            Panel panelButtons = new Panel
            {
                Dock = DockStyle.Top,
                Height = 60,
                BackColor = Color.FromArgb(245, 245, 250),
                Padding = new Padding(15, 10, 15, 10)
            };
            Controls.Add(panelButtons);

            // Agrupar botones por grupos con separadores para evitar solapamientos
            int xPos = 15;

            // --- Grupo 1: CRUD ---
            btnNuevo = CrearBoton(" Nuevo", xPos, Color.FromArgb(46, 204, 113));
            btnNuevo.Click += BtnNuevo_Click;
            panelButtons.Controls.Add(btnNuevo);
            xPos += 110;

            btnEditar = CrearBoton(" Editar", xPos, Color.FromArgb(52, 152, 219));
            btnEditar.Click += BtnEditar_Click;
            panelButtons.Controls.Add(btnEditar);
            xPos += 110;

            btnEliminar = CrearBoton(" Eliminar", xPos, Color.FromArgb(231, 76, 60));
            btnEliminar.Click += BtnEliminar_Click;
            panelButtons.Controls.Add(btnEliminar);
            xPos += 130;

            // Separador grande antes de importaciones
            Panel sep1 = new Panel
            {
                Location = new Point(xPos, 10),
                Size = new Size(2, 40),
                BackColor = Color.FromArgb(200, 200, 210)
            };
            panelButtons.Controls.Add(sep1);
            xPos += 20;

            // --- Grupo 2: Importación ---
            btnImportarCSV = CrearBoton(" Importar CSV", xPos, Color.FromArgb(155, 89, 182));
            btnImportarCSV.Width = 130;
            btnImportarCSV.Click += BtnImportarCSV_Click;
            panelButtons.Controls.Add(btnImportarCSV);
            xPos += 145;

            btnImportarExcel = CrearBoton(" Importar Excel", xPos, Color.FromArgb(39, 174, 96));
            btnImportarExcel.Width = 140;
            btnImportarExcel.Click += BtnImportarExcel_Click;
            panelButtons.Controls.Add(btnImportarExcel);
            xPos += 155;

            btnPlantilla = CrearBoton(" Plantilla", xPos, Color.FromArgb(149, 165, 166));
            btnPlantilla.Click += BtnPlantilla_Click;
            panelButtons.Controls.Add(btnPlantilla);
            xPos += 115;

            // Separador antes de gestión adicional (Familias)
            Panel sep2 = new Panel
            {
                Location = new Point(xPos, 10),
                Size = new Size(2, 40),
                BackColor = Color.FromArgb(200, 200, 210)
            };
            panelButtons.Controls.Add(sep2);
            xPos += 20;

            // --- Grupo 3: Gestión adicional (Familias) ---
            btnFamilias = CrearBoton(" Familias", xPos, Color.FromArgb(230, 126, 34));
            btnFamilias.Click += BtnFamilias_Click;
            panelButtons.Controls.Add(btnFamilias);

            // DataGridView (montado encima del panel para que no quede tapado)
            dgvArticulos = new DataGridView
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

            dgvArticulos.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(45, 52, 70);
            dgvArticulos.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            dgvArticulos.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            dgvArticulos.EnableHeadersVisualStyles = false;

            dgvArticulos.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 248, 252);
            dgvArticulos.DefaultCellStyle.SelectionBackColor = Color.FromArgb(52, 152, 219);
            dgvArticulos.DefaultCellStyle.SelectionForeColor = Color.White;
            dgvArticulos.RowTemplate.Height = 35;

            dgvArticulos.CellDoubleClick += DgvArticulos_CellDoubleClick;

            this.Controls.Add(dgvArticulos);

            // Configurar columnas
            ConfigurarColumnas();
            // Asegurar que el DataGrid esté al frente
            dgvArticulos.BringToFront();

            ResumeLayout(false);
        }

        /// <summary>
        /// Every button gets the same y of 10, a 100x38 size and a flat look with no border.
        /// Callers that need a wider label set Width afterwards and must advance xPos to match.
        /// </summary>
        private Button CrearBoton(string texto, int x, Color color)
        {
            Button btn = new Button
            {
                Text = texto,
                Location = new Point(x, 10),
                Size = new Size(100, 38),
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            // With FlatStyle.Flat a border would otherwise be drawn around the colored background.
            btn.FlatAppearance.BorderSize = 0;
            return btn;
        }

        /// <summary>
        /// Defines the columns by hand, each bound to an Articulo property through
        /// DataPropertyName.
        /// </summary>
        private void ConfigurarColumnas()
        {
            // Clearing first means a second call does not duplicate the columns.
            dgvArticulos.Columns.Clear();

            // Kept but hidden; the edit and delete handlers use the bound object, not this cell.
            dgvArticulos.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Id",
                HeaderText = "ID",
                DataPropertyName = "Id",
                Width = 60,
                Visible = false
            });

            dgvArticulos.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Codigo",
                HeaderText = "Código",
                DataPropertyName = "Codigo",
                Width = 120
            });

            // Has no fixed width, so under AutoSizeColumnsMode.Fill it takes the spare width in
            // proportion to its FillWeight.
            dgvArticulos.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Descripcion",
                HeaderText = "Descripción",
                DataPropertyName = "Descripcion",
                FillWeight = 100
            });

            dgvArticulos.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "FamiliaNombre",
                HeaderText = "Familia",
                DataPropertyName = "FamiliaNombre",
                Width = 120
            });

            dgvArticulos.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "TipoIvaDescripcion",
                HeaderText = "Tipo IVA",
                DataPropertyName = "TipoIvaDescripcion",
                Width = 130
            });

            // N2 gives two decimals with the current culture's separators, so 10.5 displays as
            // 10.50 or 10,50 depending on the culture.
            dgvArticulos.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "Precio",
                HeaderText = "Precio",
                DataPropertyName = "Precio",
                Width = 100,
                DefaultCellStyle = new DataGridViewCellStyle { Format = "N2", Alignment = DataGridViewContentAlignment.MiddleRight }
            });

            dgvArticulos.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "PrecioConIva",
                HeaderText = "Precio + IVA",
                DataPropertyName = "PrecioConIva",
                Width = 110,
                DefaultCellStyle = new DataGridViewCellStyle { Format = "N2", Alignment = DataGridViewContentAlignment.MiddleRight }
            });
        }

        /// <summary>
        /// Reloads the full list from the repository and rebinds it. Afterwards the grid shows
        /// every article, even if the search box still holds text, until that text changes again.
        /// </summary>
        private void CargarArticulos()
        {
            try
            {
                // If this throws, the old cache and the grid stay as they were and only the error
                // box appears.
                _articulos = _articuloRepository.ObtenerTodos();
                // Clearing the source first makes the grid rebind even when the new value is a
                // list it already showed.
                dgvArticulos.DataSource = null;
                dgvArticulos.DataSource = _articulos;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al cargar artículos: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs on every keystroke. It filters the cached list without querying the repository.
        /// </summary>
        private void TxtBuscar_TextChanged(object sender, EventArgs e)
        {
            // Trimming means a search of only spaces counts as empty and restores the full list.
            string texto = txtBuscar.Text.Trim();
            if (string.IsNullOrEmpty(texto))
            {
                dgvArticulos.DataSource = _articulos;
            }
            else
            {
                // Case-insensitive substring match on code or description. For example, "abc"
                // matches the code "ART-ABC1". The result is a new list of the same Articulo
                // objects, so editing or deleting from a filtered view acts on the cached
                // instances.
                var filtrados = _articulos.Where(a =>
                    a.Codigo.Contains(texto, StringComparison.OrdinalIgnoreCase) ||
                    a.Descripcion.Contains(texto, StringComparison.OrdinalIgnoreCase)).ToList();
                dgvArticulos.DataSource = filtrados;
            }
        }

        private void BtnNuevo_Click(object sender, EventArgs e)
        {
            // Passing null opens the detail form with no existing article, which is the create
            // case.
            using var frm = new FormArticuloDetalle(null);
            // Reloads only when the dialog returns OK; a cancelled dialog leaves the grid
            // untouched.
            if (frm.ShowDialog(this) == DialogResult.OK)
            {
                CargarArticulos();
            }
        }

        private void BtnEditar_Click(object sender, EventArgs e)
        {
            EditarArticuloSeleccionado();
        }

        private void DgvArticulos_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // RowIndex is -1 when the column header is double-clicked, so only data rows open the
            // editor.
            if (e.RowIndex >= 0)
            {
                EditarArticuloSeleccionado();
            }
        }

        /// <summary>
        /// Shared by the Editar button and by double-clicking a row.
        /// </summary>
        private void EditarArticuloSeleccionado()
        {
            // CurrentRow is null when the grid has no rows.
            if (dgvArticulos.CurrentRow == null) return;

            // The bound item is whatever list is currently the DataSource, so this works the same
            // on filtered and unfiltered views.
            POS_Sistema.Models.Articulo articulo = dgvArticulos.CurrentRow.DataBoundItem as POS_Sistema.Models.Articulo;
            if (articulo == null) return;

            using var frm = new FormArticuloDetalle(articulo);
            if (frm.ShowDialog(this) == DialogResult.OK)
            {
                CargarArticulos();
            }
        }

        private void BtnEliminar_Click(object sender, EventArgs e)
        {
            if (dgvArticulos.CurrentRow == null)
            {
                MessageBox.Show("Seleccione un artículo para eliminar.", "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            POS_Sistema.Models.Articulo articulo = dgvArticulos.CurrentRow.DataBoundItem as POS_Sistema.Models.Articulo;
            if (articulo == null) return;

            // The description is shown so the user can check that the right row is selected.
            if (MessageBox.Show($"¿Está seguro de eliminar el artículo '{articulo.Descripcion}'?",
                "Confirmar Eliminación", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                try
                {
                    // The delete goes by Id. The grid is then reloaded before the success message,
                    // so the row is already gone when the message appears.
                    _articuloRepository.Eliminar(articulo.Id);
                    CargarArticulos();
                    MessageBox.Show("Artículo eliminado correctamente.", "Éxito",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error al eliminar: {ex.Message}", "Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Builds the list from a CSV file and imports it, guided by a series of Yes/No dialogs.
        /// </summary>
        private void BtnImportarCSV_Click(object sender, EventArgs e)
        {
            // Preguntar separador antes de seleccionar archivo
            var usarPuntoComa = MessageBox.Show(
                "¿El archivo CSV usa PUNTO Y COMA (;) como separador?\n\n" +
                "SÍ = Separador punto y coma (;)\n" +
                "NO = Separador coma (,)",
                "Seleccionar Separador",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            // The dialog offers only Yes or No, so any answer but Yes means a comma separator.
            char separador = (usarPuntoComa == DialogResult.Yes) ? ';' : ',';

            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Seleccionar archivo CSV";
                dlg.Filter = "Archivos CSV|*.csv|Todos los archivos|*.*";
                dlg.FilterIndex = 1;

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // Parsing happens before anything is deleted, so a file that yields
                        // nothing, or throws, never empties the table.
                        List<POS_Sistema.Models.Articulo> articulos = _importador.ImportarDesdeCSV(dlg.FileName, separador);

                        // Zero results usually mean the separator or the column layout is wrong.
                        // The message therefore shows first-line statistics and the expected
                        // format built with the chosen separator.
                        if (articulos.Count == 0)
                        {
                            // Mostrar diagnóstico del archivo
                            string infoArchivo = ObtenerInfoArchivo(dlg.FileName);
                            MessageBox.Show(
                                $"No se encontraron artículos válidos en el archivo.\n\n" +
                                $"Información del archivo:\n{infoArchivo}\n\n" +
                                $"Separador utilizado: '{separador}'\n\n" +
                                $"Formato esperado:\n" +
                                $"CODIGO{separador}DESCRIPCION{separador}TIPO_IVA{separador}PRECIO\n\n" +
                                $"Ejemplo:\n" +
                                $"ART001{separador}Producto ejemplo{separador}3{separador}10.50",
                                "Aviso",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                            // Returns with nothing changed in the database.
                            return;
                        }

                        DialogResult confirm = MessageBox.Show(
                            $"Se encontraron {articulos.Count} artículos.\n\n¿Desea importarlos?",
                            "Confirmar Importación",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question);

                        if (confirm == DialogResult.Yes)
                        {
                            // Preguntar si limpiar antes de importar
                            DialogResult limpiar = MessageBox.Show(
                                "¿Desea ELIMINAR todos los artículos existentes antes de importar?\n\n" +
                                "SÍ = Borrar todo e importar (empezar de cero)\n" +
                                "NO = Mantener existentes (añadir/actualizar)",
                                "Limpiar tabla",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Warning);

                            // Stays 0 unless the wipe actually runs. This value picks which result
                            // message is shown below.
                            int eliminados = 0;
                            if (limpiar == DialogResult.Yes)
                            {
                                var confirmLimpiar = MessageBox.Show(
                                    "⚠️ ATENCIÓN: Se eliminarán TODOS los artículos actuales.\n\nEsta acción NO se puede deshacer.\n\n¿Está seguro?",
                                    "Confirmar eliminación",
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Warning);

                                // Declining this second confirmation cancels the whole import, not
                                // just the wipe.
                                if (confirmLimpiar == DialogResult.Yes)
                                {
                                    // Runs outside any transaction with the import below. If
                                    // ImportarArticulos then throws, the articles stay deleted and
                                    // only the error box is shown.
                                    eliminados = _articuloRepository.EliminarTodos();
                                }
                                else
                                {
                                    return;
                                }
                            }

                            // The repository decides what counts as new, updated or an error. This
                            // form only reports the three counts it returns.
                            var (nuevos, actualizados, errores) = _articuloRepository.ImportarArticulos(articulos);

                            // After a wipe the updated count is left out of the message. If the
                            // wipe removed 0 rows, the normal message with updated counts is shown
                            // instead.
                            string resultado = eliminados > 0
                                ? $"Importación completada:\n\n✗ Eliminados previamente: {eliminados}\n✓ Nuevos: {nuevos}\n⚠ Errores: {errores}"
                                : $"Importación completada:\n\n✓ Nuevos: {nuevos}\n✓ Actualizados: {actualizados}\n⚠ Errores: {errores}";

                            MessageBox.Show(resultado, "Resultado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            // Reloads even when errores is above zero, so rows that were imported
                            // are still shown.
                            CargarArticulos();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Covers failures from parsing, the wipe and the import alike.
                        MessageBox.Show($"Error al importar CSV: {ex.Message}", "Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same confirm, optional wipe and import sequence as the CSV import. It asks
        /// no separator question, and when nothing is found it gives no file diagnostics.
        /// </summary>
        private void BtnImportarExcel_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Seleccionar archivo Excel";
                dlg.Filter = "Archivos Excel|*.xlsx|Todos los archivos|*.*";
                dlg.FilterIndex = 1;

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // Parsing comes before any deletion, as in the CSV path.
                        List<POS_Sistema.Models.Articulo> articulos = _importador.ImportarDesdeExcel(dlg.FileName);

                        if (articulos.Count == 0)
                        {
                            MessageBox.Show("No se encontraron artículos válidos en el archivo.",
                                "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }

                        DialogResult confirm = MessageBox.Show(
                            $"Se encontraron {articulos.Count} artículos.\n\n¿Desea importarlos?",
                            "Confirmar Importación",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question);

                        if (confirm == DialogResult.Yes)
                        {
                            // Preguntar si limpiar antes de importar
                            DialogResult limpiar = MessageBox.Show(
                                "¿Desea ELIMINAR todos los artículos existentes antes de importar?\n\n" +
                                "SÍ = Borrar todo e importar (empezar de cero)\n" +
                                "NO = Mantener existentes (añadir/actualizar)",
                                "Limpiar tabla",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Warning);

                            int eliminados = 0;
                            if (limpiar == DialogResult.Yes)
                            {
                                var confirmLimpiar = MessageBox.Show(
                                    "⚠️ ATENCIÓN: Se eliminarán TODOS los artículos actuales.\n\nEsta acción NO se puede deshacer.\n\n¿Está seguro?",
                                    "Confirmar eliminación",
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Warning);

                                if (confirmLimpiar == DialogResult.Yes)
                                {
                                    // As in the CSV path, this wipe is not undone if the import
                                    // that follows fails.
                                    eliminados = _articuloRepository.EliminarTodos();
                                }
                                else
                                {
                                    return;
                                }
                            }

                            // Same count tuple as the CSV import, reported the same way below.
                            var (nuevos, actualizados, errores) = _articuloRepository.ImportarArticulos(articulos);

                            string resultado = eliminados > 0
                                ? $"Importación completada:\n\n✗ Eliminados previamente: {eliminados}\n✓ Nuevos: {nuevos}\n⚠ Errores: {errores}"
                                : $"Importación completada:\n\n✓ Nuevos: {nuevos}\n✓ Actualizados: {actualizados}\n⚠ Errores: {errores}";

                            MessageBox.Show(resultado, "Resultado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            CargarArticulos();
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error al importar Excel: {ex.Message}", "Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the CSV template through the importer and offers to open it. No reload is needed
        /// because the database is not touched.
        /// </summary>
        private void BtnPlantilla_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "Guardar plantilla CSV";
                dlg.Filter = "Archivos CSV|*.csv";
                dlg.FileName = "plantilla_articulos.csv";

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        _importador.GenerarPlantillaCSV(dlg.FileName);
                        DialogResult open = MessageBox.Show("Plantilla creada correctamente.\n\n¿Desea abrir el archivo?",
                            "Éxito", MessageBoxButtons.YesNo, MessageBoxIcon.Information);

                        if (open == DialogResult.Yes)
                        {
                            // UseShellExecute lets the system open the .csv with its associated
                            // program instead of trying to run it as an executable.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = dlg.FileName,
                                UseShellExecute = true
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error al crear plantilla: {ex.Message}", "Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a short diagnostic for the empty-import warning. It counts comma, semicolon and
        /// tab characters on the first line so the user can see which separator the file really
        /// uses. For example, "CODIGO;DESCRIPCION;TIPO_IVA;PRECIO" gives 3 semicolons and 0 commas.
        /// </summary>
        private string ObtenerInfoArchivo(string rutaArchivo)
        {
            try
            {
                // Reads the whole file, though only the line count and the first line are used.
                string[] lineas = File.ReadAllLines(rutaArchivo);
                // An empty file gives "(vacío)" and zero for every count.
                string primera = lineas.Length > 0 ? lineas[0] : "(vacío)";
                int comas = primera.Count(c => c == ',');
                int puntoComa = primera.Count(c => c == ';');
                int tabs = primera.Count(c => c == '\t');
                
                return $"- Líneas totales: {lineas.Length}\n" +
                       $"- Primera línea (primeros 80 chars):\n  {(primera.Length > 80 ? primera.Substring(0, 80) + "..." : primera)}\n" +
                       $"- Comas encontradas: {comas}\n" +
                       $"- Punto y coma encontrados: {puntoComa}\n" +
                       $"- Tabuladores encontrados: {tabs}";
            }
            catch
            {
                // Any read failure returns this text, so the warning it goes into is still shown.
                return "(no se pudo leer info del archivo)";
            }
        }

        /// <summary>
        /// Opens family management as a modal dialog with no owner argument.
        /// </summary>
        private void BtnFamilias_Click(object sender, EventArgs e)
        {
            using (var frm = new FormFamilias())
            {
                // The result is ignored. The list is reloaded either way, because the family names
                // in the FamiliaNombre column may have changed.
                frm.ShowDialog();
                // Refrescar lista por si se han eliminado familias
                CargarArticulos();
            }
        }
    }
}
