/*
 * Provides static builders for the shared look of the maintenance windows. These include colour
 * constants, a flat button factory, two grid factories, bound text columns, a dialog frame with a
 * Guardar/Cancelar bar, and label-plus-control rows. A detail dialog calls PrepararDialogo first,
 * then calls Campo repeatedly with the same y passed by ref, so each row is placed below the
 * previous one.
 */
namespace POS_Sistema.Helpers
{
    /// <summary>
    /// Aspecto común de las ventanas de mantenimiento: botones planos de color, rejillas con
    /// cabecera oscura y filas de etiqueta + campo en los diálogos de detalle.
    /// </summary>
    internal static class EstiloHelper
    {
        /// <summary>
        /// The shared palette, used by the forms for buttons and panel backgrounds.
        /// </summary>
        public static readonly Color Verde = Color.FromArgb(46, 204, 113);
        public static readonly Color Azul = Color.FromArgb(52, 152, 219);
        public static readonly Color Rojo = Color.FromArgb(231, 76, 60);
        public static readonly Color Gris = Color.FromArgb(149, 165, 166);
        public static readonly Color Fondo = Color.FromArgb(240, 240, 245);

        /// <summary>
        /// Height is fixed at 36 and width defaults to 120. The click handler is optional, and
        /// callers may attach one later instead.
        /// </summary>
        public static Button Boton(string texto, Color color, int x, int y, int ancho = 120, EventHandler? clic = null)
        {
            var btn = new Button
            {
                Text = texto,
                Location = new Point(x, y),
                Size = new Size(ancho, 36),
                BackColor = color,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            // With the border removed, only the fill colour shows on the flat button.
            btn.FlatAppearance.BorderSize = 0;
            if (clic != null) btn.Click += clic;
            return btn;
        }

        public static DataGridView Rejilla()
        {
            // AutoGenerateColumns is off, so binding a DataSource shows only the columns added
            // through Columna or by hand; other properties of the bound objects are ignored.
            var dgv = new DataGridView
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
                AutoGenerateColumns = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 40,
                Font = new Font("Segoe UI", 10)
            };
            // These styles are set on the existing style objects after construction, rather than
            // replaced as RejillaConsulta does.
            dgv.RowTemplate.Height = 35;
            dgv.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(45, 52, 70);
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            dgv.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 248, 252);
            dgv.DefaultCellStyle.SelectionBackColor = Azul;
            dgv.DefaultCellStyle.SelectionForeColor = Color.White;
            return dgv;
        }

        /// <summary>
        /// Rejilla de consulta de solo lectura que rellena sus columnas sola.
        /// </summary>
        public static DataGridView RejillaConsulta()
        {
            // Unlike Rejilla, this grid is not docked and keeps the default AutoGenerateColumns,
            // so binding creates one column per public property. The caller must size and place
            // it.
            return new DataGridView
            {
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                RowHeadersVisible = false,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 36,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                RowTemplate = { Height = 30 },
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(52, 73, 94),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 10, FontStyle.Bold)
                },
                AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(248, 249, 250) }
            };
        }

        /// <summary>
        /// Añade a la rejilla una columna ligada a la propiedad del mismo nombre.
        /// </summary>
        public static void Columna(DataGridView dgv, string propiedad, string cabecera, float peso = 100, string? formato = null)
        {
            // The column Name equals the property name, so cells can be looked up by it.
            // FillWeight only matters in Fill autosize mode, as set by Rejilla; for example,
            // weights 50 and 150 split the width 1:3.
            var col = new DataGridViewTextBoxColumn { Name = propiedad, DataPropertyName = propiedad, HeaderText = cabecera, FillWeight = peso };
            // Any format string also right-aligns the column.
            if (formato != null)
            {
                col.DefaultCellStyle.Format = formato;
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            dgv.Columns.Add(col);
        }

        /// <summary>
        /// Prepara un diálogo de detalle (tamaño fijo, centrado en su ventana madre) con la barra
        /// inferior Guardar / Cancelar. Devuelve el botón Guardar para que el diálogo le enganche su
        /// guardado.
        /// </summary>
        public static Button PrepararDialogo(Form form, string titulo, int alto)
        {
            form.Text = TituloHelper.ObtenerTitulo(titulo);
            // Width is fixed at 540; only the height comes from the caller.
            form.ClientSize = new Size(540, alto);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.StartPosition = FormStartPosition.CenterParent;
            form.BackColor = Color.White;
            form.Font = new Font("Segoe UI", 10);

            var panel = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Fondo };
            var btnGuardar = Boton("💾 Guardar", Verde, 20, 12);
            btnGuardar.Name = "btnGuardar";
            var btnCancelar = Boton("Cancelar", Gris, 150, 12, 100);
            // Cancel closes the modal dialog with Cancel without needing a handler, and
            // CancelButton maps Escape to it. Guardar has no DialogResult, so the dialog only
            // closes when its handler sets one.
            btnCancelar.DialogResult = DialogResult.Cancel;
            panel.Controls.Add(btnGuardar);
            panel.Controls.Add(btnCancelar);
            form.Controls.Add(panel);
            form.CancelButton = btnCancelar;
            return btnGuardar;
        }

        /// <summary>
        /// Añade una fila etiqueta + control en la posición y, y baja y hasta la fila siguiente.
        /// </summary>
        public static T Campo<T>(Control padre, string etiqueta, T control, ref int y, int ancho = 340) where T : Control
        {
            // Labels sit at x 20 and controls at x 170. The 3-pixel offset lines the label text up
            // with the control.
            padre.Controls.Add(new Label { Text = etiqueta, Location = new Point(20, y + 3), AutoSize = true });
            control.Location = new Point(170, y);
            control.Width = ancho;
            padre.Controls.Add(control);
            // The row advances by the control height, with a minimum of 25, plus a 12-pixel gap.
            // For example, the 60-pixel Observaciones box moves y down by 72, and any control
            // shorter than 25 moves it by 37.
            y += Math.Max(control.Height, 25) + 12;
            return control;
        }
    }
}
