/*
 * Builds the main point-of-sale window in code: a fixed left menu, a header with the section title
 * and a live clock, and a content panel whose child controls are thrown away and rebuilt each time
 * a view is chosen. The constructor initializes the database through DatabaseConfig and then runs
 * the build steps in a fixed order, since later steps write to panels and labels that earlier
 * steps create. Menu buttons and card grids share the same click handlers; most of them open
 * another form modally with ShowDialog, while Inventario and Reportes swap the content panel for a
 * grid of cards. Two WinForms timers run on the UI thread: one refreshes the clock every second,
 * and the other asks BackupService once a minute whether a backup is due.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using POS_Sistema.Data;
using POS_Sistema.Helpers;
using POS_Sistema.Forms;
using POS_Sistema.Services;

namespace POS_Sistema
{
    public class FormPrincipal : Form
    {
        /// <summary>
        /// Left-docked menu strip. CrearBotonMenu adds every button straight into it, so it must
        /// exist before the first button is created.
        /// </summary>
        private Panel panelMenu;
        /// <summary>
        /// The area that each view replaces. LimpiarPanelContenido empties it and the Mostrar
        /// methods fill it again, so at any moment it holds at most the controls of one view.
        /// </summary>
        private Panel panelContenido;
        /// <summary>
        /// Header label that each view retitles. It is set in CrearPanelContenido, so any view
        /// shown before that step would hit a null reference.
        /// </summary>
        private Label lblTitulo;
        private Label lblFechaHora;
        /// <summary>
        /// Ticks every 1000 ms to redraw lblFechaHora. It is never stopped in this class, so it
        /// runs as long as the form lives.
        /// </summary>
        private System.Windows.Forms.Timer timerReloj;
        /// <summary>
        /// Ticks every 60000 ms. Whether a backup actually runs on a tick is decided by
        /// BackupService, not by this timer.
        /// </summary>
        private System.Windows.Forms.Timer timerBackup;

        /// <summary>
        /// The database is initialized before the window is built, so it is ready before the timers
        /// start and before any menu action can open a form or repository that uses it.
        /// </summary>
        public FormPrincipal()
        {
            // Inicializar base de datos
            DatabaseConfig.InicializarBaseDatos();
            
            InitializeComponent();
        }

        /// <summary>
        /// The order matters. The menu must precede its buttons, the header labels must exist
        /// before IniciarReloj writes the time, and MostrarBienvenida needs both panelContenido and
        /// lblTitulo. SuspendLayout and ResumeLayout(false) batch the layout passes while all these
        /// controls are added.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();

            // Configurar formulario
            ConfigurarFormulario();
            
            // Crear menú lateral
            CrearMenuLateral();
            
            // Crear panel de contenido
            CrearPanelContenido();

            // Iniciar reloj
            IniciarReloj();
            
            // Mostrar bienvenida
            MostrarBienvenida();

            this.ResumeLayout(false);
        }

        private void ConfigurarFormulario()
        {
            this.Text = TituloHelper.ObtenerTitulo("Sistema Punto de Venta");
            this.Size = new Size(1200, 700);
            this.MinimumSize = new Size(1000, 600);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(240, 240, 245);
            this.Font = new Font("Segoe UI", 10F);
        }

        /// <summary>
        /// Builds the menu with absolute positions inside panelMenu: an 80 px logo band docked at
        /// the top, and buttons placed by Y coordinate below it.
        /// </summary>
        private void CrearMenuLateral()
        {
            panelMenu = new Panel
            {
                Dock = DockStyle.Left,
                Width = 220,
                BackColor = Color.FromArgb(45, 52, 70)
            };
            this.Controls.Add(panelMenu);

            // Logo/Título del menú
            Panel panelLogo = new Panel
            {
                Dock = DockStyle.Top,
                Height = 80,
                BackColor = Color.FromArgb(35, 42, 60)
            };
            panelMenu.Controls.Add(panelLogo);

            Label lblLogo = new Label
            {
                Text = "MI TIENDA",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };
            panelLogo.Controls.Add(lblLogo);

            Label lblSubtitulo = new Label
            {
                Text = "Sistema POS",
                ForeColor = Color.FromArgb(150, 150, 160),
                Font = new Font("Segoe UI", 9),
                Dock = DockStyle.Bottom,
                Height = 25,
                TextAlign = ContentAlignment.MiddleCenter
            };
            panelLogo.Controls.Add(lblSubtitulo);

            // Botones del menú
            int yPos = 100;
            
            // Each button is 45 px high and yPos steps by 50, which leaves a 5 px gap. Starting at
            // 100, the buttons land at Ventas 100, Productos 150, Clientes 200, Inventario 250,
            // Reportes 300, Configuración 350, Envío AEAT 400 and Acerca de 450.
            CrearBotonMenu("  Ventas", yPos, BtnVentas_Click);
            yPos += 50;
            
            CrearBotonMenu("  Productos", yPos, BtnProductos_Click);
            yPos += 50;
            
            CrearBotonMenu("  Clientes", yPos, BtnClientes_Click);
            yPos += 50;
            
            CrearBotonMenu("  Inventario", yPos, BtnInventario_Click);
            yPos += 50;
            
            CrearBotonMenu("  Reportes", yPos, BtnReportes_Click);
            yPos += 50;
            
            CrearBotonMenu("  Configuración", yPos, BtnConfiguracion_Click);
            yPos += 50;

            // Botón Envío AEAT
            var btnEnvioAEAT = CrearBotonMenu("  📤 Envío AEAT", yPos, BtnEnvioAEAT_Click);
            // CrearBotonMenu returns the button so its default menu colors can be overridden
            // afterwards, giving this entry its own background and hover shade.
            btnEnvioAEAT.BackColor = Color.FromArgb(46, 125, 50);
            btnEnvioAEAT.FlatAppearance.MouseOverBackColor = Color.FromArgb(56, 142, 60);
            yPos += 50;

            // Botón Acerca de
            var btnAcercaDe = CrearBotonMenu("  ℹ️ Acerca de", yPos, BtnAcercaDe_Click);
            btnAcercaDe.BackColor = Color.FromArgb(108, 117, 125);
            btnAcercaDe.FlatAppearance.MouseOverBackColor = Color.FromArgb(130, 140, 150);

            // Botón Salir
            Button btnSalir = new Button
            {
                Text = "  Salir",
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(180, 60, 60),
                Font = new Font("Segoe UI", 11),
                Size = new Size(200, 45),
                Location = new Point(10, 510),
                Cursor = Cursors.Hand
            };
            // Salir is not placed through yPos but at a fixed Y of 510. Acerca de ends at 495,
            // which leaves a 15 px gap, so a new button added after it at yPos 500 would overlap
            // Salir unless this position is moved too.
            btnSalir.FlatAppearance.BorderSize = 0;
            btnSalir.Click += BtnSalir_Click;
            panelMenu.Controls.Add(btnSalir);
        }

        /// <summary>
        /// Creates one flat menu button at X 10 and the given Y, adds it to panelMenu, wires
        /// onClick and returns the button so callers can restyle it.
        /// </summary>
        private Button CrearBotonMenu(string texto, int yPos, EventHandler onClick)
        {
            Button btn = new Button
            {
                Text = texto,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(45, 52, 70),
                Font = new Font("Segoe UI", 11),
                Size = new Size(200, 45),
                Location = new Point(10, yPos),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0),
                Cursor = Cursors.Hand
            };
            // A flat style with BorderSize 0 removes the outline. MouseOverBackColor supplies the
            // only hover feedback these buttons have.
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(60, 70, 90);
            btn.Click += onClick;
            panelMenu.Controls.Add(btn);
            return btn;
        }

        /// <summary>
        /// Builds the white header, with the title docked left and the clock docked right, and then
        /// the fill panel that holds the views.
        /// </summary>
        private void CrearPanelContenido()
        {
            // Panel superior
            Panel panelSuperior = new Panel
            {
                Dock = DockStyle.Top,
                Height = 60,
                BackColor = Color.White,
                Padding = new Padding(20, 0, 20, 0)
            };
            this.Controls.Add(panelSuperior);

            // Título de la sección
            lblTitulo = new Label
            {
                Text = "Bienvenido",
                Font = new Font("Segoe UI", 18, FontStyle.Bold),
                ForeColor = Color.FromArgb(45, 52, 70),
                Dock = DockStyle.Left,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(0, 15, 0, 0)
            };
            panelSuperior.Controls.Add(lblTitulo);

            // Fecha y hora
            lblFechaHora = new Label
            {
                Font = new Font("Segoe UI", 12),
                ForeColor = Color.FromArgb(100, 100, 110),
                Dock = DockStyle.Right,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 18, 0, 0)
            };
            panelSuperior.Controls.Add(lblFechaHora);

            // Panel de contenido
            panelContenido = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(240, 240, 245),
                Padding = new Padding(20)
            };
            this.Controls.Add(panelContenido);
            // WinForms docks controls in reverse z-order. Bringing the Fill panel to the front
            // makes it docked last, so it takes only the space the menu and header leave free
            // instead of sitting underneath them.
            panelContenido.BringToFront();
        }

        /// <summary>
        /// Starts both timers. Because they are WinForms timers, their Tick handlers run on the UI
        /// thread and can touch controls directly.
        /// </summary>
        private void IniciarReloj()
        {
            timerReloj = new System.Windows.Forms.Timer();
            timerReloj.Interval = 1000;
            timerReloj.Tick += (s, e) => ActualizarFechaHora();
            timerReloj.Start();
            // Called once right away so the label is not empty during the first second before the
            // first Tick.
            ActualizarFechaHora();
            
            // Timer de backup automático cada minuto
            timerBackup = new System.Windows.Forms.Timer();
            timerBackup.Interval = 60000; // 1 minuto
            timerBackup.Tick += TimerBackup_Tick;
            timerBackup.Start();
        }

        private void ActualizarFechaHora()
        {
            // Day and month names come from the current culture. The result reads as weekday, day,
            // month name and four-digit year, then two spaces, a bar and the 24-hour time.
            lblFechaHora.Text = DateTime.Now.ToString("dddd, dd MMMM yyyy  |  HH:mm:ss");
        }

        /// <summary>
        /// Declared async void because it is an event handler. The await sits inside the try block,
        /// so exceptions thrown after the await are caught here as well and never reach the message
        /// loop.
        /// </summary>
        private async void TimerBackup_Tick(object? sender, EventArgs e)
        {
            try
            {
                // A new BackupService is created on each tick. This form keeps no backup state, so
                // any schedule that EsMomentoDeBackup uses must live inside the service or
                // wherever it reads from.
                var backupService = new BackupService();
                if (backupService.EsMomentoDeBackup())
                {
                    await backupService.RealizarBackupAsync();
                    // Nota: El backup se realiza en segundo plano, no mostramos mensaje aquí
                }
            }
            catch (Exception)
            {
                // Error silenciado para no interrumpir el flujo del POS
            }
        }

        #region Métodos Auxiliares

        /// <summary>
        /// Empties the content panel and disposes the removed controls. Clear only detaches the
        /// controls; it does not dispose them. Returns silently if the panel has not been created
        /// yet.
        /// </summary>
        private void LimpiarPanelContenido()
        {
            if (panelContenido == null) return;
            
            // The children are copied to a list first. Disposing a child removes it from its
            // parent's collection, so looping over panelContenido.Controls directly while
            // disposing would skip controls.
            var controlsToRemove = panelContenido.Controls.Cast<Control>().ToList();
            panelContenido.Controls.Clear();
            
            // Dispose de los controles removidos para evitar memory leaks
            foreach (var control in controlsToRemove)
            {
                control?.Dispose();
            }
        }

        #endregion

        #region Vistas de Contenido
        
        private void MostrarBienvenida()
        {
            // Every view starts by clearing the panel. This also disposes the card panels and
            // their hover lambdas from the previous view.
            LimpiarPanelContenido();
            lblTitulo.Text = "Bienvenido al Sistema";

            // Crear tarjetas de acceso rápido
            var tablePanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 2,
                Padding = new Padding(20)
            };
            // Three equal percentage columns and two 50% rows give a 3×2 grid that resizes with
            // the window. The same grid is repeated in the Inventario and Reportes menus.
            tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            tablePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            tablePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

            // The cards reuse the menu's click handlers, so a card and its menu button open the
            // same form.
            CrearTarjetaRapida(tablePanel, "Nueva Venta", "Realizar una venta", Color.FromArgb(46, 204, 113), 0, 0, BtnVentas_Click);
            CrearTarjetaRapida(tablePanel, "Productos", "Gestionar productos", Color.FromArgb(52, 152, 219), 1, 0, BtnProductos_Click);
            CrearTarjetaRapida(tablePanel, "Clientes", "Gestionar clientes", Color.FromArgb(155, 89, 182), 2, 0, BtnClientes_Click);
            CrearTarjetaRapida(tablePanel, "Inventario", "Control de stock", Color.FromArgb(230, 126, 34), 0, 1, BtnInventario_Click);
            CrearTarjetaRapida(tablePanel, "Reportes", "Ver reportes", Color.FromArgb(241, 196, 15), 1, 1, BtnReportes_Click);
            CrearTarjetaRapida(tablePanel, "Configuración", "Ajustes del sistema", Color.FromArgb(149, 165, 166), 2, 1, BtnConfiguracion_Click);

            panelContenido.Controls.Add(tablePanel);
        }

        /// <summary>
        /// Builds one clickable card (a white panel with a color strip, a title and a description)
        /// and places it in the grid cell given by col and row.
        /// </summary>
        private void CrearTarjetaRapida(TableLayoutPanel parent, string titulo, string descripcion, Color color, int col, int row, EventHandler onClick)
        {
            Panel panel = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(10),
                BackColor = Color.White,
                Cursor = Cursors.Hand
            };

            Label lblTituloTarjeta = new Label
            {
                Text = titulo,
                Font = new Font("Segoe UI", 14, FontStyle.Bold),
                ForeColor = Color.FromArgb(45, 52, 70),
                Dock = DockStyle.Top,
                Height = 50,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(0, 20, 0, 0)
            };

            Label lblDesc = new Label
            {
                Text = descripcion,
                Font = new Font("Segoe UI", 10),
                ForeColor = Color.FromArgb(120, 120, 130),
                Dock = DockStyle.Top,
                Height = 30,
                TextAlign = ContentAlignment.TopCenter
            };
            
            Panel panelColor = new Panel
            {
                Dock = DockStyle.Top,
                Height = 5,
                BackColor = color
            };

            // All three children dock to the top, and WinForms docks the last-added control first.
            // Adding them in reverse therefore shows the color strip at the top, then the title,
            // then the description.
            panel.Controls.Add(lblDesc);
            panel.Controls.Add(lblTituloTarjeta);
            panel.Controls.Add(panelColor);

            // Asegurar que todos los eventos estén conectados
            panel.MouseEnter += (s, e) => { 
                // The IsDisposed check skips the color change once LimpiarPanelContenido has
                // disposed the card, for example after a card click has replaced the view.
                if (!panel.IsDisposed) panel.BackColor = Color.FromArgb(245, 245, 250); 
            };
            panel.MouseLeave += (s, e) => { 
                if (!panel.IsDisposed) panel.BackColor = Color.White; 
            };
            panel.Click += onClick;

            // Moving the pointer from the panel onto a child label raises MouseLeave on the panel.
            // So the children also set the hover color and forward Click, which makes the whole
            // card behave as one target. This loop must run after the children are added, or they
            // would get no handlers.
            foreach (Control c in panel.Controls)
            {
                c.Click += onClick;
                c.MouseEnter += (s, e) => { 
                    if (!panel.IsDisposed) panel.BackColor = Color.FromArgb(245, 245, 250); 
                };
                c.MouseLeave += (s, e) => { 
                    if (!panel.IsDisposed) panel.BackColor = Color.White; 
                };
            }

            // Puts the card into the given column and row. A cell that gets no card stays empty,
            // as in the two menus below that fill four of the six cells.
            parent.Controls.Add(panel, col, row);
        }

        #endregion

        #region Eventos

        /// <summary>
        /// The using block disposes the dialog once ShowDialog returns, as for the other dialogs.
        /// </summary>
        private void BtnVentas_Click(object? sender, EventArgs e)
        {
            using (var formVentas = new FormVentas())
            {
                formVentas.ShowDialog(this);
            }
        }

        private void BtnProductos_Click(object? sender, EventArgs e)
        {
            using (var formArticulos = new FormArticulos())
            {
                formArticulos.ShowDialog(this);
            }
        }

        private void BtnClientes_Click(object? sender, EventArgs e)
        {
            using (var formClientes = new FormClientes())
            {
                formClientes.ShowDialog(this);
            }
        }

        private void BtnInventario_Click(object? sender, EventArgs e)
        {
            try
            {
                // Any exception from building the menu is reported with its message and stack
                // trace, so it does not reach the application's unhandled-exception path.
                MostrarMenuInventario();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error en MostrarMenuInventario:\n\n{ex.Message}\n\nStack:\n{ex.StackTrace}", 
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void MostrarMenuInventario()
        {
            // The check shows an error box instead of throwing if either control is missing. Both
            // are normally created in InitializeComponent before any click can happen.
            if (panelContenido == null || lblTitulo == null)
            {
                MessageBox.Show("Error: Los paneles no están inicializados correctamente.", 
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            LimpiarPanelContenido();
            lblTitulo.Text = "Inventario";

            var tablePanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 2,
                Padding = new Padding(20)
            };
            tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            tablePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            tablePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

            // Each card's handler is a lambda that opens its form modally with this window as
            // owner. The using block disposes the form once ShowDialog returns.
            CrearTarjetaRapida(tablePanel, "📦 Proveedores", "Gestión de proveedores y suministradores", 
                Color.FromArgb(52, 152, 219), 0, 0, (s, e) => {
                    try {
                        using (var formProveedores = new POS_Sistema.Forms.FormProveedores())
                        {
                            formProveedores.ShowDialog(this);
                        }
                    } catch (Exception ex) {
                        MessageBox.Show($"Error al abrir Proveedores:\n\n{ex.Message}\n\nStack:\n{ex.StackTrace}", 
                            "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                });

            CrearTarjetaRapida(tablePanel, "📥 Entradas de Mercancía", "Registrar albaranes y recepción de productos", 
                Color.FromArgb(46, 204, 113), 1, 0, (s, e) => {
                    try {
                        using (var formEntradas = new POS_Sistema.Forms.FormEntradasMercancia())
                        {
                            formEntradas.ShowDialog(this);
                        }
                    } catch (Exception ex) {
                        MessageBox.Show($"Error al abrir Entradas:\n\n{ex.Message}\n\nStack:\n{ex.StackTrace}", 
                            "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                });

            CrearTarjetaRapida(tablePanel, "📊 Existencias", "Consultar stock actual y artículos bajo mínimo", 
                Color.FromArgb(155, 89, 182), 2, 0, (s, e) => {
                    try {
                        using (var formReporteExistencias = new POS_Sistema.Forms.FormReporteExistencias())
                        {
                            formReporteExistencias.ShowDialog(this);
                        }
                    } catch (Exception ex) {
                        MessageBox.Show($"Error al abrir Existencias:\n\n{ex.Message}\n\nStack:\n{ex.StackTrace}", 
                            "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                });

            CrearTarjetaRapida(tablePanel, "🔧 Ajuste Manual", "Ajustar existencias manualmente", 
                Color.FromArgb(230, 126, 34), 0, 1, (s, e) => {
                    using (var formAjuste = new POS_Sistema.Forms.FormAjusteInventario())
                    {
                        formAjuste.ShowDialog(this);
                    }
                });

            panelContenido.Controls.Add(tablePanel);
        }

        private void BtnReportes_Click(object? sender, EventArgs e)
        {
            MostrarMenuReportes();
        }

        private void MostrarMenuReportes()
        {
            LimpiarPanelContenido();
            lblTitulo.Text = "Reportes";

            var tablePanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 2,
                Padding = new Padding(20)
            };
            tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            tablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            tablePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            tablePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

            // The same grid pattern as the Inventario menu. Three cards open dialogs, and Ventas
            // del Día shows a message box instead.
            CrearTarjetaRapida(tablePanel, "Ventas y Rectificativos", "Listado de tickets de venta y rectificativos", 
                Color.FromArgb(46, 204, 113), 0, 0, (s, e) => {
                    using (var formReporte = new FormReporteVentas())
                    {
                        formReporte.ShowDialog(this);
                    }
                });

            CrearTarjetaRapida(tablePanel, "Rectificar Ticket", "Crear ticket rectificativo (serie R)", 
                Color.FromArgb(192, 57, 43), 1, 0, (s, e) => {
                    using (var formRectificar = new FormRectificarTicket())
                    {
                        formRectificar.ShowDialog(this);
                    }
                });

            CrearTarjetaRapida(tablePanel, "Ventas del Día", "Resumen de ventas de hoy", 
                Color.FromArgb(52, 152, 219), 2, 0, (s, e) => {
                    MostrarVentasDelDia();
                });

            CrearTarjetaRapida(tablePanel, "Cierre de Caja", "Cuadre de caja diario", 
                Color.FromArgb(155, 89, 182), 0, 1, (s, e) => {
                    using (var formCierre = new POS_Sistema.Forms.FormCierreCaja())
                    {
                        formCierre.ShowDialog(this);
                    }
                });

            panelContenido.Controls.Add(tablePanel);
        }

        /// <summary>
        /// Asks VentaRepository for today's summary and shows it in a single message box. Nothing
        /// is added to the content panel.
        /// </summary>
        private void MostrarVentasDelDia()
        {
            var ventaRepo = new VentaRepository();
            // DateTime.Today is passed as both the start and end of the range so the summary
            // covers only the current day. The result is deconstructed into two totals and two
            // ticket counts.
            var (ventas, rectificativos, numVentas, numRect) = ventaRepo.ObtenerResumenPorFechas(DateTime.Today, DateTime.Today);
            
            // Amounts use the N2 format, so they show two decimals with the current culture's
            // group separators, followed by a € sign.
            MessageBox.Show($"VENTAS DEL DÍA - {DateTime.Today:dd/MM/yyyy}\n\n" +
                $"Tickets de venta: {numVentas}\nTotal ventas: {ventas:N2} €\n\n" +
                $"Tickets rectificativos: {numRect}\nTotal rectificativos: {rectificativos:N2} €\n\n" +
                $"TOTAL NETO: {ventas:N2} €",
                "Resumen del Día", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void BtnConfiguracion_Click(object? sender, EventArgs e)
        {
            using (var formConfig = new FormConfiguracion())
            {
                formConfig.ShowDialog(this);
            }
        }

        private void BtnEnvioAEAT_Click(object? sender, EventArgs e)
        {
            using (var formEnvio = new POS_Sistema.Forms.FormEnvioAEAT())
            {
                formEnvio.ShowDialog(this);
            }
        }

        private void BtnAcercaDe_Click(object? sender, EventArgs e)
        {
            // The Acerca de button opens FormActivacion modally, not a separate about form.
            using (var formAcercaDe = new POS_Sistema.Forms.FormActivacion())
            {
                formAcercaDe.ShowDialog(this);
            }
        }

        private void BtnSalir_Click(object? sender, EventArgs e)
        {
            // Application.Exit asks every open form to close and then ends the message loop, so
            // this window's FormClosing override still runs.
            Application.Exit();
        }

        private void MostrarModulo(string nombre, Color color)
        {
            LimpiarPanelContenido();
            lblTitulo.Text = nombre;

            Label lblModulo = new Label
            {
                Text = $"Módulo de {nombre}\n\n[En desarrollo...]",
                Font = new Font("Segoe UI", 16),
                ForeColor = Color.FromArgb(100, 100, 110),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };

            panelContenido.Controls.Add(lblModulo);
        }

        #endregion

        #region Ciclo de vida del formulario

        /// <summary>
        /// Only calls the base method, which raises the FormClosing event for any subscribers.
        /// Closing can be cancelled by setting e.Cancel.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
        }

        #endregion
    }
}
