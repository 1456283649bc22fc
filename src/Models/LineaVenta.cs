namespace POS_Sistema.Models
{
    /// <summary>
    /// Línea de venta (artículo vendido en un ticket)
    /// </summary>
    public class LineaVenta
    {
        public int Id { get; set; }
        public int VentaId { get; set; }
        public int ArticuloId { get; set; }
        public string CodigoArticulo { get; set; } = "";
        public string DescripcionArticulo { get; set; } = "";
        public decimal Cantidad { get; set; } = 1;
        public decimal PrecioUnitario { get; set; }
        /// <summary>
        /// TipoIva only drives the description text. All arithmetic uses PorcentajeIva, and the two
        /// are not cross-checked.
        /// </summary>
        public int TipoIva { get; set; }
        public decimal PorcentajeIva { get; set; }
        /// <summary>
        /// This is a percentage: 10 means 10% off the line base.
        /// </summary>
        public decimal Descuento { get; set; }

        // === PROPIEDADES CALCULADAS ===

        /// <summary>
        /// Texto descriptivo del tipo de IVA (ej: "21%")
        /// </summary>
        public string TipoIvaDescripcion => TipoIva switch
        {
            0 => "0%",
            1 => "4%",
            2 => "10%",
            3 => "21%",
            _ => $"{TipoIva}%"
        };

        /// <summary>
        /// Precio CON IVA del artículo (al asignarlo se recalcula el precio sin IVA)
        /// </summary>
        public decimal PrecioConIva
        {
            get => Math.Round(PrecioUnitario * (1 + PorcentajeIva / 100), 2);
            // Reads are rounded to 2 decimals and writes store 4. For example, 12.10 at 21% stores
            // 10.0000, which reads back as 12.10.
            set => PrecioUnitario = Math.Round(value / (1 + PorcentajeIva / 100), 4);
        }

        /// <summary>
        /// Importe base de la línea (precio sin IVA × cantidad × (1 - descuento%))
        /// </summary>
        public decimal ImporteBase => Math.Round(Cantidad * PrecioUnitario * (1 - Descuento / 100), 2);

        /// <summary>
        /// Importe del IVA de la línea
        /// </summary>
        public decimal ImporteIva => Math.Round(ImporteBase * PorcentajeIva / 100, 2);

        /// <summary>
        /// Importe total de la línea (base + IVA)
        /// </summary>
        public decimal ImporteTotal => ImporteBase + ImporteIva;

        /// <summary>
        /// Crear una línea de venta a partir de un artículo
        /// </summary>
        public static LineaVenta DesdeArticulo(Articulo articulo, decimal cantidad = 1)
        {
            // Price and VAT are copied from the article at this moment. Descuento starts at 0.
            return new LineaVenta
            {
                ArticuloId = articulo.Id,
                CodigoArticulo = articulo.Codigo,
                DescripcionArticulo = articulo.Descripcion,
                Cantidad = cantidad,
                PrecioUnitario = (decimal)articulo.Precio, // Precio sin IVA
                TipoIva = articulo.TipoIva,
                PorcentajeIva = (decimal)articulo.PorcentajeIva
            };
        }
    }
}
