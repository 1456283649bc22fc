namespace POS_Sistema.Tests;

/// <summary>
/// Manejo de formularios en los tests: buscar controles por nombre o texto y contestar los
/// MessageBox que aparezcan (bajo Mono son formularios modales que, sin respuesta, bloquean).
/// </summary>
internal static class DialogosPrueba
{
    public static T Control<T>(Control raiz, string nombre) where T : Control =>
        Todos<T>(raiz).Single(c => c.Name == nombre);

    public static IEnumerable<T> Todos<T>(Control raiz) where T : Control => Todos(raiz).OfType<T>();

    public static Button Boton(Control raiz, string texto) =>
        Todos(raiz).OfType<Button>().Single(b => b.Text.Contains(texto));

    public static IEnumerable<Control> Todos(Control raiz) =>
        raiz.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Todos(c)));

    /// <summary>
    /// Ejecuta la acción contestando con <paramref name="respuesta"/> cada MessageBox que abra, y
    /// devuelve los títulos de esos mensajes en orden.
    /// </summary>
    public static List<string> ContestandoMensajes(Action accion, DialogResult respuesta = DialogResult.Yes)
    {
        var titulos = new List<string>();
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            foreach (var caja in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                titulos.Add(caja.Text);
                caja.DialogResult = respuesta;
            }
        };
        timer.Start();
        accion();
        timer.Stop();
        return titulos;
    }
}
