using System.Windows.Forms;

/// <summary>
/// Configuración global de la aplicación
/// </summary>
static class ApplicationConfiguration
{
    /// <summary>
    /// Inicializa la configuración de la aplicación
    /// </summary>
    public static void Initialize()
    {
        // Habilitar estilos visuales modernos
        Application.EnableVisualStyles();
        
        // Mejorar renderizado de texto
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
