/*
 * Describes one line of received goods and derives its base, VAT and total from quantity, unit
 * price, discount and VAT type.
 */
namespace POS_Sistema.Models
{
    /// <summary>
    /// Línea de una entrada de mercancía (artículo recibido del proveedor)
    /// </summary>
    public class LineaEntradaMercancia
    {
        public int Id { get; set; }
        public int EntradaId { get; set; }
        public int ArticuloId { get; set; }
        public string CodigoArticulo { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        public decimal Cantidad { get; set; }
        public decimal PrecioUnitario { get; set; }
        public decimal PorcentajeDescuento { get; set; }

        // Tipo de IVA: 0=Exento, 1=Superreducido(4%), 2=Reducido(10%), 3=General(21%)
        public int TipoIva { get; set; }

        // === PROPIEDADES CALCULADAS ===

        public decimal PorcentajeIva => TipoIva switch
        {
            1 => 4,
            2 => 10,
            3 => 21,
            _ => 0
        };

        /// <summary>
        /// The discount is applied before rounding to cents: 3 × 10.00 with a 15 % discount gives
        /// 25.50.
        /// </summary>
        public decimal ImporteBase => Math.Round(Cantidad * PrecioUnitario * (1 - PorcentajeDescuento / 100), 2);

        /// <summary>
        /// VAT is computed from the already rounded base: 25.50 at type 2 (10 %) gives 2.55.
        /// </summary>
        public decimal ImporteIva => Math.Round(ImporteBase * PorcentajeIva / 100, 2);

        /// <summary>
        /// No further rounding is applied, since both parts already have two decimals; the example
        /// above gives 28.05.
        /// </summary>
        public decimal ImporteTotal => ImporteBase + ImporteIva;
    }
}
