namespace POS_Sistema.Models;

/// <summary>
/// Enum de tipo de ajuste de inventario.
/// </summary>
public enum TipoAjusteInventario
{
    /// <summary>
    /// Stored by number, so existing values must not be renumbered.
    /// </summary>
    Inventario = 0,   // Conteo físico de inventario
    Merma = 1,        // Pérdidas / Robo / Caducidad
    Devolucion = 2,   // Devolución de mercancía
    Correccion = 3,   // Corrección manual
    Inicial = 4       // Stock inicial al crear artículo
}
