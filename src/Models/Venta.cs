/*
 * Model of a sale ticket and its lines. Totals are worked out from the lines unless a value has
 * been assigned. CrearCopiaParaRectificacion builds a new, unsaved ticket that points back to the
 * original for a rectification.
 */
namespace POS_Sistema.Models
{
    /// <summary>
    /// Venta / Ticket de caja
    /// </summary>
    public class Venta
    {
        public int Id { get; set; }
        public string NumeroTicket { get; set; } = "";
        public DateTime Fecha { get; set; } = DateTime.Now;

        // Cliente
        public int ClienteId { get; set; }
        public string ClienteNombre { get; set; } = "Cliente de Contado";
        public string? ClienteNIF { get; set; }

        // Totales (calculados)
        private decimal? _totalBase;
        private decimal? _totalIva;
        private decimal? _total;

        /// <summary>
        /// A null backing field means the total is summed from Lineas. Once a value is assigned
        /// (for example Total = 10), that value is returned even if lines are added later, and the
        /// setter cannot set it back to null.
        /// </summary>
        public decimal TotalBase 
        { 
            get => _totalBase ?? Lineas.Sum(l => l.ImporteBase);
            set => _totalBase = value;
        }
        public decimal TotalIva 
        { 
            get => _totalIva ?? Lineas.Sum(l => l.ImporteIva);
            set => _totalIva = value;
        }
        public decimal Total 
        { 
            get => _total ?? Lineas.Sum(l => l.ImporteTotal);
            set => _total = value;
        }

        // Información adicional
        public int NumeroArticulos => Lineas.Count;
        public decimal TotalUnidades => Lineas.Sum(l => l.Cantidad);

        // Líneas de venta
        public List<LineaVenta> Lineas { get; set; } = new();

        // Forma de pago
        public string FormaPago { get; set; } = "Efectivo";
        public decimal ImporteRecibido { get; set; }
        /// <summary>
        /// Is negative when the amount received is below Total; 20 received against 23.50 gives
        /// -3.50.
        /// </summary>
        public decimal Cambio => ImporteRecibido - Total;

        // Estado
        public bool EsFactura { get; set; } = false;
        
        // Campos para rectificativas
        public bool EsRectificativo { get; set; } = false;
        public int? TicketOriginalId { get; set; }
        public string? NumeroTicketOriginal { get; set; }
        /// <summary>
        /// Rectificado, RectificadoPor and Anulado mark the original ticket; EsRectificativo and
        /// TicketOriginal* mark the new one.
        /// </summary>
        public bool Rectificado { get; set; } = false;
        public string? RectificadoPor { get; set; }  // Número del ticket rectificativo
        public bool Anulado { get; set; } = false;   // Anulado con factura rectificativa AN

        // Solo para rectificativas: número de factura rectificativa independiente
        [Obsolete("Las facturas usan NumeroTicket. Este campo no se genera.")]
        public string? NumeroFactura { get; set; }

        /// <summary>
        /// Has no default, unlike Fecha, so it stays DateTime.MinValue until it is set.
        /// </summary>
        public DateTime FechaCreacion { get; set; }

        /// <summary>
        /// Crea una copia de este ticket para rectificación
        /// </summary>
        public Venta CrearCopiaParaRectificacion()
        {
            // Id, NumeroTicket, EsFactura, ImporteRecibido and any assigned totals are not copied,
            // so the copy's totals are summed from its own lines.
            var copia = new Venta
            {
                ClienteId = this.ClienteId,
                ClienteNombre = this.ClienteNombre,
                ClienteNIF = this.ClienteNIF,
                FormaPago = this.FormaPago,
                
                // Datos de rectificación
                EsRectificativo = true,
                TicketOriginalId = this.Id,
                NumeroTicketOriginal = this.NumeroTicket,
                
                // El nuevo ticket rectificativo
                Fecha = DateTime.Now
            };

            // Copiar líneas sin borrar las originales
            foreach (var linea in this.Lineas)
            {
                // New LineaVenta objects keep edits to the copy from changing the original; Id and
                // VentaId stay 0 and Cantidad keeps its original sign.
                copia.Lineas.Add(new LineaVenta
                {
                    ArticuloId = linea.ArticuloId,
                    CodigoArticulo = linea.CodigoArticulo,
                    DescripcionArticulo = linea.DescripcionArticulo,
                    Cantidad = linea.Cantidad,
                    PrecioUnitario = linea.PrecioUnitario,
                    TipoIva = linea.TipoIva,
                    PorcentajeIva = linea.PorcentajeIva,
                    Descuento = linea.Descuento
                });
            }

            return copia;
        }
    }
}
