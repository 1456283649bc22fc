/*
 * Ties the generic search window to articles: `ArticuloRepository.Buscar` supplies the results and
 * five columns show them, three formatted as N2.
 */
using POS_Sistema.Data;
using POS_Sistema.Models;

namespace POS_Sistema.Forms
{
    /// <summary>
    /// Busca artículos por código o descripción; ArticuloSeleccionado queda puesto al aceptar.
    /// </summary>
    public class FormBuscarArticulo : FormBuscar<Articulo>
    {
        public FormBuscarArticulo()
            : base("Buscar Artículo", new ArticuloRepository().Buscar,
                ("Codigo", "Código", 60, null),
                ("Descripcion", "Descripción", 150, null),
                ("Precio", "Precio", 50, "N2"),
                ("PrecioConIva", "Precio + IVA", 50, "N2"),
                ("Existencias", "Existencias", 50, "N2"))
        {
        }

        /// <summary>
        /// Null after Cancel; set only when a row is accepted.
        /// </summary>
        public Articulo? ArticuloSeleccionado => Elegido;
    }
}
