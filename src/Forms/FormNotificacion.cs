/*
 * Shows a borderless, always-on-top, slightly transparent window with a colored background, an
 * icon and a message, and closes it on its own after a given time. The public static helpers each
 * pick a type and a default duration and pass them to MostrarNotificacion. That method builds the
 * form and shows it without blocking the caller; when called off the UI thread, it marshals the
 * work through the first open form. Once the form is shown, a 100 ms timer counts down the
 * remaining time, fades the form out over the last 300 ms, then stops, closes and disposes it. A
 * click anywhere on the form ends it at once in the same way.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace POS_Sistema.Forms
{
    /// <summary>
    /// Formulario de notificación - Toast notification que desaparece solo
    /// </summary>
    public class FormNotificacion : Form
    {
        public enum TipoNotificacion
        {
            Exito,      // Verde - Acción completada
            Informacion, // Azul - Mensaje informativo
            Aviso,      // Naranja - Advertencia
            Error       // Rojo - Error
        }

        private readonly System.Windows.Forms.Timer _timer;
        private readonly Label _lblMensaje;
        private readonly Label _lblIcono;
        /// <summary>
        /// Remaining lifetime in ms, lowered by 100 on each tick. A duration that is not a multiple
        /// of 100 ends on the first tick at or below zero: for example, 2550 ends after 26 ticks.
        /// </summary>
        private int _milisegundosRestantes;

        /// <summary>
        /// The constructor is private, so forms are only made through MostrarNotificacion. The
        /// timer is created here but not started; OnShown starts it.
        /// </summary>
        private FormNotificacion(string mensaje, TipoNotificacion tipo, int duracionMs)
        {
            _milisegundosRestantes = duracionMs;
            
            // Configuración del formulario
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(450, 120);
            // The form and the panel get the same type color; the docked panel covers the form, so
            // the panel's color is what shows.
            BackColor = ObtenerColorFondo(tipo);
            TopMost = true;
            ShowInTaskbar = false;
            // The fade formula in Timer_Tick also multiplies by 0.95, so the fade starts at this
            // opacity without a jump.
            Opacity = 0.95;

            // Panel principal
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ObtenerColorFondo(tipo),
                Padding = new Padding(3)
            };
            Controls.Add(panel);

            // Icono de tipo
            _lblIcono = new Label
            {
                Text = ObtenerIcono(tipo),
                Font = new Font("Segoe UI Emoji", 32),
                Location = new Point(15, 25),
                Size = new Size(60, 60),
                ForeColor = Color.White
            };
            panel.Controls.Add(_lblIcono);

            // Mensaje
            _lblMensaje = new Label
            {
                Text = mensaje,
                Font = new Font("Segoe UI", 12, FontStyle.Bold),
                Location = new Point(80, 20),
                Size = new Size(350, 70),
                ForeColor = Color.White,
                TextAlign = ContentAlignment.MiddleLeft
            };
            panel.Controls.Add(_lblMensaje);

            // The panel and its labels cover the whole form, so their clicks close it too.
            panel.Click += (s, e) => OnClick(e);
            _lblIcono.Click += (s, e) => OnClick(e);
            _lblMensaje.Click += (s, e) => OnClick(e);

            // Timer para el efecto fade-out
            _timer = new System.Windows.Forms.Timer
            {
                Interval = 100
            };
            _timer.Tick += Timer_Tick;
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            _milisegundosRestantes -= 100;

            // Fade out en los últimos 300ms
            if (_milisegundosRestantes <= 300 && _milisegundosRestantes > 0)
            {
                // Worked values: 300 ms left gives 0.95, 200 gives about 0.63 and 100 gives about
                // 0.32. A duration of 300 or less starts fading on the first tick.
                Opacity = (_milisegundosRestantes / 300.0) * 0.95;
            }

            if (_milisegundosRestantes <= 0)
            {
                _timer.Stop();
                Close();
                // Mono ignores Close while another form is shown modally (the till), so the
                // toast would stay on screen for good; Dispose removes it.
                if (!IsDisposed) Dispose();
            }
        }

        /// <summary>
        /// Starting the countdown here means time spent before the form is displayed is not
        /// counted.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _timer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Releases the timer whichever way the form ends, by timeout or by click.
            _timer.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// The base call comes first, so any Click subscribers run before the form goes away.
        /// </summary>
        protected override void OnClick(EventArgs e)
        {
            // Cerrar al hacer clic
            base.OnClick(e);
            _timer.Stop();
            Close();
            // As in Timer_Tick, Mono may ignore Close while the till is modal.
            if (!IsDisposed) Dispose();
        }

        /// <summary>
        /// A value outside the enum falls back to dark gray here and to a bullet in ObtenerIcono.
        /// </summary>
        private static Color ObtenerColorFondo(TipoNotificacion tipo)
        {
            return tipo switch
            {
                TipoNotificacion.Exito => Color.FromArgb(39, 174, 96),      // Verde
                TipoNotificacion.Informacion => Color.FromArgb(52, 152, 219), // Azul
                TipoNotificacion.Aviso => Color.FromArgb(243, 156, 18),     // Naranja
                TipoNotificacion.Error => Color.FromArgb(231, 76, 60),      // Rojo
                _ => Color.FromArgb(52, 73, 94) // Gris oscuro
            };
        }

        private static string ObtenerIcono(TipoNotificacion tipo)
        {
            return tipo switch
            {
                TipoNotificacion.Exito => "✓",
                TipoNotificacion.Informacion => "ℹ",
                TipoNotificacion.Aviso => "⚠",
                TipoNotificacion.Error => "✕",
                _ => "•"
            };
        }

        /// <summary>
        /// Muestra una notificación tipo toast que desaparece sola
        /// </summary>
        public static void MostrarExito(string mensaje, int duracionMs = 2500)
        {
            MostrarNotificacion(mensaje, TipoNotificacion.Exito, duracionMs);
        }

        /// <summary>
        /// Default durations rise with severity: 2500 ms for success and info, 3000 for a warning
        /// and 3500 for an error.
        /// </summary>
        public static void MostrarInfo(string mensaje, int duracionMs = 2500)
        {
            MostrarNotificacion(mensaje, TipoNotificacion.Informacion, duracionMs);
        }

        public static void MostrarAviso(string mensaje, int duracionMs = 3000)
        {
            MostrarNotificacion(mensaje, TipoNotificacion.Aviso, duracionMs);
        }

        public static void MostrarError(string mensaje, int duracionMs = 3500)
        {
            MostrarNotificacion(mensaje, TipoNotificacion.Error, duracionMs);
        }

        private static void MostrarNotificacion(string mensaje, TipoNotificacion tipo, int duracionMs)
        {
            // Si hay formulario principal, mostrar sobre él
            if (Application.OpenForms.Count > 0)
            {
                // Only the first open form is used to check the thread; the toast is not given an
                // owner.
                var mainForm = Application.OpenForms[0];
                // If that entry is null, the ?? false makes the code create the form on the
                // current thread.
                if (mainForm?.InvokeRequired ?? false)
                {
                    // BeginInvoke queues creation and Show on the UI thread without making the
                    // caller wait for them.
                    mainForm.BeginInvoke(() =>
                    {
                        var frm = new FormNotificacion(mensaje, tipo, duracionMs);
                        frm.Show();
                    });
                }
                else
                {
                    var frm = new FormNotificacion(mensaje, tipo, duracionMs);
                    frm.Show();
                }
            }
            else
            {
                var frm = new FormNotificacion(mensaje, tipo, duracionMs);
                frm.Show();
            }
        }
    }
}
