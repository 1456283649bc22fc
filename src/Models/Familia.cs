using Microsoft.Data.Sqlite;
using POS_Sistema.Data;
using System.Drawing;

namespace POS_Sistema.Models
{
    /// <summary>
    /// Familia de artículos - agrupación para cajas del TPV
    /// </summary>
    public class Familia
    {
        public int Id { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        /// <summary>
        /// This must be text that ColorTranslator.FromHtml accepts. The Color property parses it on
        /// every read, and an unparseable value makes that read fail.
        /// </summary>
        public string ColorHex { get; set; } = "#3498DB"; // Color azul por defecto
        public int Orden { get; set; } = 0;
        public bool Activa { get; set; } = true;
        public DateTime FechaCreacion { get; set; }
        public DateTime FechaModificacion { get; set; }

        /// <summary>
        /// El color como objeto System.Drawing.Color (para WinForms)
        /// </summary>
        public Color Color => ColorTranslator.FromHtml(ColorHex);
    }
}
