using System;

namespace POS_Sistema.Models
{
    public class Articulo
    {
        public int Id { get; set; }

        public string Codigo { get; set; } = string.Empty;

        public string Descripcion { get; set; } = string.Empty;

        public int? FamiliaId { get; set; }

        // Nombre de la familia (para mostrar)
        public string FamiliaNombre { get; set; } = string.Empty;

        // Tipo de IVA: 0=Exento, 1=Superreducido(4%), 2=Reducido(10%), 3=General(21%)
        public int TipoIva { get; set; }

        public double Precio { get; set; }

        public double Existencias { get; set; }

        public double StockMinimo { get; set; }

        public DateTime FechaCreacion { get; set; }

        public DateTime FechaModificacion { get; set; }

        // Propiedad calculada: Descripción del tipo IVA
        public string TipoIvaDescripcion => TipoIva switch
        {
            0 => "Exento (0%)",
            1 => "Superreducido (4%)",
            2 => "Reducido (10%)",
            3 => "General (21%)",
            _ => "Desconocido"
        };

        // Propiedad calculada: Porcentaje de IVA
        public double PorcentajeIva => TipoIva switch
        {
            0 => 0,
            1 => 4,
            2 => 10,
            3 => 21,
            _ => 0
        };

        // Propiedad calculada: Precio con IVA
        public double PrecioConIva => Precio * (1 + PorcentajeIva / 100);
    }
}
