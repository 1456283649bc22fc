/*
 * Plain data model for a supplier record, with no behaviour. Text fields default to empty strings,
 * and new suppliers start active.
 */
namespace POS_Sistema.Models
{
    /// <summary>
    /// Proveedor/Fabricante de artículos
    /// </summary>
    public class Proveedor
    {
        public int Id { get; set; }
        public string CifNif { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Direccion { get; set; } = string.Empty;
        public string Localidad { get; set; } = string.Empty;
        public string Provincia { get; set; } = string.Empty;
        public string CodigoPostal { get; set; } = string.Empty;
        public string Telefono { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string PersonaContacto { get; set; } = string.Empty;
        public string Observaciones { get; set; } = string.Empty;
        public bool Activo { get; set; } = true;
        /// <summary>
        /// Both dates default to the moment the object is constructed, so an object built for
        /// loading keeps that time until it is overwritten.
        /// </summary>
        public DateTime FechaCreacion { get; set; } = DateTime.Now;
        public DateTime FechaModificacion { get; set; } = DateTime.Now;
    }
}
