using System.Drawing.Printing;

namespace POS_Sistema.Services;

/// <summary>
/// Ajustes para imprimir con Mono, que en Linux imprime a través de CUPS.
/// </summary>
internal static class ImpresionMono
{
    public static bool Activo => Type.GetType("Mono.Runtime") != null;

    /// <summary>
    /// En la página de impresora de Mono las líneas y las imágenes van en centésimas de pulgada,
    /// pero el texto se coloca y se dibuja como si fueran puntos (más grande y desplazado). En
    /// puntos escalados a 0,72 todo queda en las centésimas de pulgada con que dibujan los servicios.
    /// </summary>
    public static void AjustarUnidades(PrintDocument documento)
    {
        if (!Activo) return;
        documento.PrintPage += (s, e) =>
        {
            e.Graphics.PageUnit = GraphicsUnit.Point;
            // Mono reutiliza el Graphics en cada página: sin reiniciarla la escala se acumularía.
            e.Graphics.ResetTransform();
            e.Graphics.ScaleTransform(0.72f, 0.72f);
        };
    }
}
