/*
 * Builds window titles of the form "Form *** Company". The company name is read once from
 * EmpresaRepository and cached in static fields. Recargar clears the flag so the next read goes
 * back to the repository.
 */
using System.Windows.Forms;
using POS_Sistema.Data;

namespace POS_Sistema.Helpers
{
    public static class TituloHelper
    {
        private static string? _nombreEmpresa;
        private static bool _cargado = false;

        public static string NombreEmpresa
        {
            get
            {
                // A missing company or a repository error caches "POS Sistema", and that value
                // stays until Recargar is called.
                if (!_cargado)
                {
                    try
                    {
                        var empresaRepo = new EmpresaRepository();
                        var empresa = empresaRepo.Obtener();
                        _nombreEmpresa = empresa?.Nombre ?? "POS Sistema";
                    }
                    catch
                    {
                        _nombreEmpresa = "POS Sistema";
                    }
                    _cargado = true;
                }
                return _nombreEmpresa ?? "POS Sistema";
            }
        }

        public static string ObtenerTitulo(string nombreFormulario)
        {
            return $"{nombreFormulario} *** {NombreEmpresa}";
        }

        /// <summary>
        /// Recarga el nombre de la empresa (llamar después de guardar datos de empresa)
        /// </summary>
        public static void Recargar()
        {
            // Only resets the flag; the name is reloaded lazily on the next access to
            // NombreEmpresa.
            _cargado = false;
        }
    }
}
