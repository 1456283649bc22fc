using POS_Sistema.Data;
using POS_Sistema.Helpers;
using POS_Sistema.Models;

namespace POS_Sistema
{
    /// <summary>
    /// Alta (familia null) o modificación de una familia. Devuelve OK después de guardar.
    /// </summary>
    public class FormFamiliaDetalle : Form
    {
        private TextBox txtCodigo = null!, txtNombre = null!, txtDescripcion = null!;
        private NumericUpDown nudOrden = null!;
        private Panel pnlColor = null!;
        private CheckBox chkActiva = null!;

        private readonly FamiliaRepository _repository = new FamiliaRepository();
        private readonly Familia _familia;
        private readonly bool _esNueva;

        public FormFamiliaDetalle(Familia? familia)
        {
            _esNueva = familia == null;
            _familia = familia ?? new Familia { Orden = _repository.ObtenerSiguienteOrden() };
            InitializeComponent();

            txtCodigo.Text = _familia.Codigo;
            txtNombre.Text = _familia.Nombre;
            txtDescripcion.Text = _familia.Descripcion;
            nudOrden.Value = Math.Max(nudOrden.Minimum, Math.Min(nudOrden.Maximum, _familia.Orden));
            pnlColor.BackColor = _familia.Color;
            chkActiva.Checked = _familia.Activa;
        }

        private void InitializeComponent()
        {
            var btnGuardar = EstiloHelper.PrepararDialogo(this, _esNueva ? "Nueva Familia" : "Editar Familia", 360);
            btnGuardar.Click += BtnGuardar_Click;

            int y = 20;
            txtCodigo = EstiloHelper.Campo(this, "Código:", new TextBox { Name = "txtCodigo" }, ref y, 150);
            txtNombre = EstiloHelper.Campo(this, "Nombre:", new TextBox { Name = "txtNombre" }, ref y);
            txtDescripcion = EstiloHelper.Campo(this, "Descripción:", new TextBox { Name = "txtDescripcion", Multiline = true, Height = 60 }, ref y);
            nudOrden = EstiloHelper.Campo(this, "Orden:", new NumericUpDown { Name = "nudOrden", Maximum = 9999 }, ref y, 100);
            pnlColor = EstiloHelper.Campo(this, "Color:", new Panel { Name = "pnlColor", Height = 30, BorderStyle = BorderStyle.FixedSingle }, ref y, 100);
            var btnColor = EstiloHelper.Boton("🎨 Elegir", EstiloHelper.Azul, 280, pnlColor.Top - 3, 110);
            btnColor.Click += BtnColor_Click;
            Controls.Add(btnColor);
            chkActiva = EstiloHelper.Campo(this, "", new CheckBox { Name = "chkActiva", Text = "Activa (se muestra en ventas)" }, ref y);
        }

        private void BtnColor_Click(object? sender, EventArgs e)
        {
            using var dlg = new ColorDialog { Color = pnlColor.BackColor, FullOpen = true };
            if (dlg.ShowDialog(this) == DialogResult.OK)
                pnlColor.BackColor = dlg.Color;
        }

        private void BtnGuardar_Click(object? sender, EventArgs e)
        {
            string codigo = txtCodigo.Text.Trim();
            string nombre = txtNombre.Text.Trim();
            if (codigo == "" || nombre == "")
            {
                MessageBox.Show("El código y el nombre son obligatorios.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                (codigo == "" ? txtCodigo : txtNombre).Focus();
                return;
            }

            try
            {
                var otra = _repository.ObtenerPorCodigo(codigo);
                if (otra != null && otra.Id != _familia.Id)
                {
                    MessageBox.Show($"El código '{codigo}' ya lo usa la familia '{otra.Nombre}'.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtCodigo.Focus();
                    return;
                }

                var color = pnlColor.BackColor;
                _familia.Codigo = codigo;
                _familia.Nombre = nombre;
                _familia.Descripcion = txtDescripcion.Text.Trim();
                _familia.Orden = (int)nudOrden.Value;
                _familia.ColorHex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
                _familia.Activa = chkActiva.Checked;

                if (_esNueva)
                    _familia.Id = _repository.Insertar(_familia);
                else
                    _repository.Actualizar(_familia);

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al guardar la familia: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
