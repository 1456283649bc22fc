using System.Reflection;
using POS_Sistema.Forms;
using POS_Sistema.Helpers;

namespace POS_Sistema.Tests;

/// <summary>
/// Closes the message boxes an action shows (Mono's MessageBox.Show would otherwise wait forever)
/// and returns their captions.
/// </summary>
internal static class Mensajes
{
    public static List<string> Cerrar(Action accion)
    {
        var titulos = new List<string>();
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                titulos.Add(f.Text);
                f.Close();
            }
        };
        timer.Start();
        accion();
        return titulos;
    }
}

public class FormActivacionTests : BaseDatosTemporal
{
    [Fact]
    public void Activar_ClaveVaciaOErronea_AvisaYNoEscribeLicencia()
    {
        // The trial file the form may create is removed again so the machine's trial is untouched.
        string licencia = (string)typeof(LicenciaHelper).GetField("RutaLicencia", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        string carpeta = Path.GetDirectoryName(licencia)!, prueba = Path.Combine(carpeta, "trial.dat");
        bool habiaCarpeta = Directory.Exists(carpeta), habiaPrueba = File.Exists(prueba), habiaLicencia = File.Exists(licencia);
        try
        {
            using var form = new FormActivacion();
            form.Show();
            var activar = FormConfiguracionTests.C<Button>(form, "btnActivar");
            var avisos = Mensajes.Cerrar(activar.PerformClick);
            FormConfiguracionTests.C<TextBox>(form, "txtClave").Text = "0123456789ABCDEF";
            avisos.AddRange(Mensajes.Cerrar(activar.PerformClick));

            Assert.Equal(new[] { "Clave requerida", "Clave incorrecta" }, avisos);
            Assert.NotEqual(DialogResult.OK, form.DialogResult);
            Assert.Equal(habiaLicencia, File.Exists(licencia));
            Assert.False(LicenciaHelper.EstaActivado());
        }
        finally
        {
            if (!habiaPrueba) File.Delete(prueba);
            if (!habiaCarpeta && Directory.Exists(carpeta) && !Directory.EnumerateFileSystemEntries(carpeta).Any())
                Directory.Delete(carpeta);
        }
    }
}
