namespace POS_Sistema.Models;

/// <summary>
/// Tipo de factura VeriFactu según la AEAT.
/// </summary>
public enum TipoFacturaVeriFactu
{
    /// <summary>
    /// Values are stored by number; keep the order fixed.
    /// </summary>
    F1 = 0,
    F2 = 1,
    F3 = 2,
    R1 = 3,
    R2 = 4,
    R3 = 5,
    R4 = 6,
    R5 = 7
}
