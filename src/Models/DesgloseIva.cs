namespace POS_Sistema.Models
{
    /// <summary>
    /// Representa un desglose de IVA por tipo impositivo.
    /// Una factura puede tener varios desgloses según los tipos de IVA de sus líneas.
    /// </summary>
    public class DesgloseIva
    {
        /// <summary>
        /// Clave del impuesto. Siempre "01" para IVA en España.
        /// </summary>
        public string CodigoImpuesto { get; set; } = "01";

        /// <summary>
        /// Clave de régimen. "01" = Régimen general del IVA.
        /// </summary>
        public string ClaveRegimen { get; set; } = "01";

        /// <summary>
        /// Calificación de la operación. "S1" = Sujeta y no exenta, con IVA repercutido.
        /// </summary>
        public string CalificacionOperacion { get; set; } = "S1";

        /// <summary>
        /// Tipo impositivo aplicable: 21%, 10%, 4% o 0%.
        /// </summary>
        public decimal TipoImpositivo { get; set; }

        /// <summary>
        /// Base imponible (importe sin IVA).
        /// </summary>
        public decimal BaseImponible { get; set; }

        /// <summary>
        /// Cuota del IVA repercutido (BaseImponible * TipoImpositivo / 100).
        /// </summary>
        public decimal CuotaRepercutida { get; set; }
    }
}
