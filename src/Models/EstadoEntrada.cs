namespace POS_Sistema.Models;

/// <summary>
/// Estado de una entrada de stock/mercancía.
/// </summary>
public enum EstadoEntrada
{
    /// <summary>
    /// Stored by number; keep the values fixed.
    /// </summary>
    Pendiente = 0,
    Confirmada = 1,
    Anulada = 2
}
