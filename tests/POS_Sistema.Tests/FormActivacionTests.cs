/*
 * Drives FormActivacion with an empty key and then a wrong one, expecting two warning boxes and no
 * activation. It snapshots the license folder and files first and removes only what the run added.
 */
using System.Reflection;
using POS_Sistema.Forms;
using POS_Sistema.Helpers;

namespace POS_Sistema.Tests;

public class FormActivacionTests : BaseDatosTemporal
{
    [Fact]
    public void Activar_ClaveVaciaOErronea_AvisaYNoEscribeLicencia()
    {
        // The trial file the form may create is removed again so the machine's trial is untouched.
        string licencia = (string)typeof(LicenciaHelper).GetField("RutaLicencia", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        string carpeta = Path.GetDirectoryName(licencia)!, prueba = Path.Combine(carpeta, "trial.dat");
        // Records what existed before, so the finally block deletes only what this test created.
        bool habiaCarpeta = Directory.Exists(carpeta), habiaPrueba = File.Exists(prueba), habiaLicencia = File.Exists(licencia);
        try
        {
            using var form = new FormActivacion();
            form.Show();
            var activar = DialogosPrueba.Control<Button>(form, "btnActivar");
            // First click with the key box still empty.
            var avisos = DialogosPrueba.ContestandoMensajes(activar.PerformClick, DialogResult.OK);
            DialogosPrueba.Control<TextBox>(form, "txtClave").Text = "0123456789ABCDEF";
            avisos.AddRange(DialogosPrueba.ContestandoMensajes(activar.PerformClick, DialogResult.OK));

            Assert.Equal(new[] { "Clave requerida", "Clave incorrecta" }, avisos);
            Assert.NotEqual(DialogResult.OK, form.DialogResult);
            // The license file exists afterwards only if it already existed before the test.
            Assert.Equal(habiaLicencia, File.Exists(licencia));
            Assert.False(LicenciaHelper.EstaActivado());
        }
        finally
        {
            if (!habiaPrueba) File.Delete(prueba);
            // The folder is removed only if the test created it and it is now empty.
            if (!habiaCarpeta && Directory.Exists(carpeta) && !Directory.EnumerateFileSystemEntries(carpeta).Any())
                Directory.Delete(carpeta);
        }
    }
}
