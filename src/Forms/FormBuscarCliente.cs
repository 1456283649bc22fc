using POS_Sistema.Data;
using POS_Sistema.Models;

namespace POS_Sistema.Forms
{
    /// <summary>
    /// Busca clientes activos por código, nombre o NIF; ClienteSeleccionado queda puesto al aceptar.
    /// </summary>
    public class FormBuscarCliente : FormBuscar<Cliente>
    {
        public FormBuscarCliente()
            : base("Buscar Cliente", new ClienteRepository().Buscar,
                ("Codigo", "Código", 50, null),
                ("Nombre", "Nombre", 150, null),
                ("NIF", "NIF", 60, null),
                ("Poblacion", "Población", 80, null),
                ("Telefono", "Teléfono", 60, null))
        {
        }

        public Cliente? ClienteSeleccionado => Elegido;
    }
}
