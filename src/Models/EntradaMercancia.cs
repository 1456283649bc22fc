/*
 * Holds one goods receipt from a supplier: numbering, the supplier's delivery note, money totals,
 * a state, timestamps and its item lines in Lineas.
 */
using System;
using System.Collections.Generic;

namespace POS_Sistema.Models
{
    public class EntradaMercancia
    {
        public int Id { get; set; }
        public string NumeroEntrada { get; set; } = string.Empty;
        public DateTime Fecha { get; set; } = DateTime.Now;
        public int ProveedorId { get; set; }
        public string ProveedorNombre { get; set; } = string.Empty;
        public string NumeroAlbaran { get; set; } = string.Empty;
        /// <summary>
        /// These three totals are plain stored values; this class does not derive them from Lineas.
        /// </summary>
        public decimal BaseImponible { get; set; }
        public decimal TotalIva { get; set; }
        public decimal Total { get; set; }
        public string Observaciones { get; set; } = string.Empty;
        public EstadoEntrada Estado { get; set; }
        public DateTime FechaCreacion { get; set; } = DateTime.Now;
        public DateTime FechaModificacion { get; set; } = DateTime.Now;

        /// <summary>
        /// Starts as an empty list so lines can be added without a null check.
        /// </summary>
        public List<LineaEntradaMercancia> Lineas { get; set; } = new List<LineaEntradaMercancia>();
    }
}
