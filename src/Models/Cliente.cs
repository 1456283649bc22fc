namespace POS_Sistema.Models
{
    /// <summary>
    /// Cliente (el de código CONTADO es el cliente de contado por defecto)
    /// </summary>
    public class Cliente
    {
        public int Id { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string? NIF { get; set; }
        public string? Direccion { get; set; }
        public string? Poblacion { get; set; }
        public string? CodigoPostal { get; set; }
        public string? Provincia { get; set; }
        public string? Telefono { get; set; }
        public string? Email { get; set; }
        public string? Observaciones { get; set; }
        public bool Activo { get; set; } = true;
    }
}
