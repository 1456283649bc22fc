/*
 * Records one stock correction for an article: the quantity before and after, the kind of
 * correction, a free-text reason, who made it and when. The signed change and a readable label for
 * the kind are computed on each read rather than stored.
 */
using System;

namespace POS_Sistema.Models
{
    public class AjusteInventario
    {
        public int Id { get; set; }
        public int ArticuloId { get; set; }
        public string ArticuloCodigo { get; set; } = string.Empty;
        public string ArticuloDescripcion { get; set; } = string.Empty;
        public double CantidadAnterior { get; set; }
        public double CantidadNueva { get; set; }
        /// <summary>
        /// Positive means stock went up; going from 10 to 7 gives -3.
        /// </summary>
        public double Diferencia => CantidadNueva - CantidadAnterior;
        public TipoAjusteInventario TipoAjuste { get; set; }
        public string TipoAjusteDescripcion
        {
            get
            {
                // Any enum value not listed here falls through to "Otro".
                return TipoAjuste switch
                {
                    TipoAjusteInventario.Inventario => "Inventario físico",
                    TipoAjusteInventario.Merma => "Merma/Pérdida",
                    TipoAjusteInventario.Devolucion => "Devolución",
                    TipoAjusteInventario.Correccion => "Corrección",
                    TipoAjusteInventario.Inicial => "Stock inicial",
                    _ => "Otro"
                };
            }
        }
        public string Motivo { get; set; } = string.Empty;
        public string Usuario { get; set; } = "Sistema";
        /// <summary>
        /// Stamped with local time when the object is built, unless a loader overwrites it.
        /// </summary>
        public DateTime FechaAjuste { get; set; } = DateTime.Now;
    }
}
