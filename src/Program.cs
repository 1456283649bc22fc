/*
 * Starts the point-of-sale desktop app: it installs global error handlers, prepares the database,
 * then runs two checks before the main form opens. A missing company record, or one with a blank
 * CIF, forces the configuration dialog, and the program exits if the CIF is still blank
 * afterwards. If the program is not activated, an expired trial forces the activation dialog and
 * exits unless activation succeeds. With five or fewer trial days left it only warns. Any
 * exception thrown during this startup sequence is shown in an error box and ends Main.
 */
using POS_Sistema.Data;
using POS_Sistema.Models;

namespace POS_Sistema
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms and its dialogs require a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Configurar manejo global de excepciones antes de que cualquier Form se inicialice
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            // Manejador para excepciones de threads de UI
            Application.ThreadException += (s, e) =>
            {
                // Guardar log de error
                string logPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error_log.txt");
                // Each entry holds a timestamp, the message, the stack trace and the inner
                // exception's message and trace, which are empty when there is none thanks to ?.
                // It ends with an 80-character separator so entries stay apart in the shared file.
                string mensaje = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]\n" +
                               $"Error: {e.Exception.Message}\n\nStackTrace:\n{e.Exception.StackTrace}\n\n" +
                               $"InnerException: {e.Exception.InnerException?.Message}\n{e.Exception.InnerException?.StackTrace}\n\n" +
                               new string('=', 80) + "\n\n";

                // Creates the file on the first error and appends to it after that.
                System.IO.File.AppendAllText(logPath, mensaje);

                MessageBox.Show($"Error de aplicación:\n\n{e.Exception.Message}\n\nDetalles guardados en: {logPath}",
                              "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            // Manejador para excepciones de dominio no manejadas
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                // ExceptionObject is typed as object, so the cast uses as and the message uses ?.
                // to avoid throwing inside the handler.
                var ex = e.ExceptionObject as Exception;
                MessageBox.Show($"Error crítico:\n\n{ex?.Message}\n\n{ex?.StackTrace}",
                              "Error Crítico", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            try
            {
                // Applies the project's default Windows Forms settings, and must run before any
                // form is created.
                ApplicationConfiguration.Initialize();

                // Inicializar base de datos
                DatabaseConfig.InicializarBaseDatos();

                // Verificar si la empresa está configurada
                var empresaRepo = new EmpresaRepository();
                // Both a null result and a blank CIF count as an unconfigured company.
                Empresa empresa = empresaRepo.Obtener();

                if (empresa == null || string.IsNullOrWhiteSpace(empresa.CIF))
                {
                    MessageBox.Show(
                        "Bienvenido al Sistema de Punto de Venta.\n\nAntes de comenzar, debe configurar los datos de su empresa.\n\nSe abrirá la pantalla de configuración.",
                        "Configuración Inicial",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);

                    // Abrir formulario de configuración
                    using (var formConfig = new FormConfiguracion())
                    {
                        // Blocks until the dialog closes. Success is judged by re-reading the
                        // stored company, not by the dialog result.
                        formConfig.ShowDialog();

                        // Verificar de nuevo si se configuró
                        empresa = empresaRepo.Obtener();
                        if (empresa == null || string.IsNullOrWhiteSpace(empresa.CIF))
                        {
                            MessageBox.Show(
                                "No se ha configurado la empresa.\n\nEl programa no puede funcionar sin los datos de la empresa.\nLa aplicación se cerrará.",
                                "Configuración Requerida",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                            // Returning before Application.Run closes the program without opening
                            // the main form.
                            return; // Cerrar el programa si no se configuró
                        }
                    }
                }

                // ========== VERIFICACIÓN DE LICENCIA ==========
                if (!Helpers.LicenciaHelper.EstaActivado())
                {
                    // For example, 3 days left gives only the warning, while 0 or a negative
                    // number requires activation.
                    int diasRestantes = Helpers.LicenciaHelper.ObtenerDiasRestantesPrueba();

                    if (diasRestantes <= 0)
                    {
                        MessageBox.Show(
                            "El período de prueba de 15 días ha expirado.\n\nDebe activar el programa para continuar usándolo.\n\nContacte con soporte-tpv.example para obtener su clave de activación.",
                            "Activación Requerida",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);

                        // Mostrar formulario de activación
                        using (var formActivacion = new Forms.FormActivacion())
                        {
                            formActivacion.ShowDialog();

                            // Activation status is re-read after the dialog, as with the company
                            // check.
                            if (!Helpers.LicenciaHelper.EstaActivado())
                            {
                                MessageBox.Show(
                                    "El programa no se ha activado.\n\nLa aplicación se cerrará.",
                                    "Programa No Activado",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information);
                                return;
                            }
                        }
                    }
                    else if (diasRestantes <= 5)
                    {
                        // Avisar cuando queden 5 días o menos
                        MessageBox.Show(
                            $"Período de prueba: {diasRestantes} días restantes.\n\nContacte con soporte-tpv.example para activar el programa.",
                            "Aviso de Prueba",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }
                }

                // Runs the message loop until FormPrincipal closes, and that ends the application.
                Application.Run(new FormPrincipal());
            }
            catch (Exception ex)
            {
                // Catches failures from database setup, repository reads, the licence checks and
                // form construction. Unlike the ThreadException handler, nothing is written to the
                // log file here.
                MessageBox.Show($"Error al iniciar:\n\n{ex.Message}\n\n{ex.StackTrace}",
                              "Error de Inicio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
