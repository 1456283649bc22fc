using POS_Sistema.Data;
using POS_Sistema.Helpers;
using POS_Sistema.Models;

namespace POS_Sistema
{
    /// <summary>
    /// Alta (articulo null) o modificación de un artículo. Devuelve OK después de guardar.
    /// </summary>
    public class FormArticuloDetalle : Form
    {
        private TextBox txtCodigo = null!, txtDescripcion = null!;
        private ComboBox cboFamilia = null!, cboTipoIva = null!;
        private NumericUpDown nudPrecio = null!, nudExistencias = null!, nudStockMinimo = null!;
        private Label lblPrecioConIva = null!;

        private readonly ArticuloRepository _repository = new ArticuloRepository();
        private readonly Articulo _articulo;
        private readonly bool _esNuevo;

        public FormArticuloDetalle(Articulo? articulo)
        {
            _esNuevo = articulo == null;
            _articulo = articulo ?? new Articulo { TipoIva = 3 };
            InitializeComponent();
            CargarDatos();
        }

        private void InitializeComponent()
        {
            var btnGuardar = EstiloHelper.PrepararDialogo(this, _esNuevo ? "Nuevo Artículo" : "Editar Artículo", 390);
            btnGuardar.Click += BtnGuardar_Click;

            int y = 20;
            txtCodigo = EstiloHelper.Campo(this, "Código:", new TextBox { Name = "txtCodigo" }, ref y, 200);
            txtDescripcion = EstiloHelper.Campo(this, "Descripción:", new TextBox { Name = "txtDescripcion" }, ref y);
            cboFamilia = EstiloHelper.Campo(this, "Familia:", new ComboBox { Name = "cboFamilia", DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Nombre" }, ref y);
            cboTipoIva = EstiloHelper.Campo(this, "Tipo de IVA:", new ComboBox { Name = "cboTipoIva", DropDownStyle = ComboBoxStyle.DropDownList }, ref y, 200);
            // Los textos salen del propio modelo, en el orden de su código (0 a 3).
            for (int tipo = 0; tipo <= 3; tipo++)
                cboTipoIva.Items.Add(new Articulo { TipoIva = tipo }.TipoIvaDescripcion);
            nudPrecio = EstiloHelper.Campo(this, "Precio (sin IVA):", new NumericUpDown { Name = "nudPrecio", DecimalPlaces = 4, Maximum = 9999999 }, ref y, 150);
            lblPrecioConIva = EstiloHelper.Campo(this, "Precio con IVA:", new Label { Name = "lblPrecioConIva", Font = new Font("Segoe UI", 11, FontStyle.Bold), ForeColor = Color.FromArgb(39, 174, 96) }, ref y, 150);
            nudExistencias = EstiloHelper.Campo(this, "Existencias:", new NumericUpDown { Name = "nudExistencias", DecimalPlaces = 2, Minimum = -9999999, Maximum = 9999999 }, ref y, 150);
            nudStockMinimo = EstiloHelper.Campo(this, "Stock mínimo:", new NumericUpDown { Name = "nudStockMinimo", DecimalPlaces = 2, Maximum = 9999999 }, ref y, 150);

            nudPrecio.ValueChanged += (s, e) => ActualizarPrecioConIva();
            cboTipoIva.SelectedIndexChanged += (s, e) => ActualizarPrecioConIva();
        }

        private void CargarDatos()
        {
            var familias = new FamiliaRepository().ObtenerActivas();
            // Una familia ya desactivada sigue apareciendo en el artículo que la tiene, para no
            // quitársela al guardar.
            if (_articulo.FamiliaId.HasValue && familias.All(f => f.Id != _articulo.FamiliaId))
            {
                var actual = new FamiliaRepository().ObtenerPorId(_articulo.FamiliaId.Value);
                if (actual != null) familias.Add(actual);
            }
            cboFamilia.Items.Add(new Familia { Nombre = "(Sin familia)" });
            cboFamilia.Items.AddRange(familias.ToArray());
            cboFamilia.SelectedIndex = Math.Max(0, familias.FindIndex(f => f.Id == _articulo.FamiliaId) + 1);

            txtCodigo.Text = _articulo.Codigo;
            txtDescripcion.Text = _articulo.Descripcion;
            cboTipoIva.SelectedIndex = _articulo.TipoIva is >= 0 and <= 3 ? _articulo.TipoIva : 3;
            nudPrecio.Value = (decimal)_articulo.Precio;
            nudExistencias.Value = (decimal)_articulo.Existencias;
            nudStockMinimo.Value = (decimal)_articulo.StockMinimo;
            ActualizarPrecioConIva();
        }

        private void ActualizarPrecioConIva()
        {
            var calculo = new Articulo { TipoIva = cboTipoIva.SelectedIndex, Precio = (double)nudPrecio.Value };
            lblPrecioConIva.Text = $"{calculo.PrecioConIva:N2} €";
        }

        private void BtnGuardar_Click(object? sender, EventArgs e)
        {
            string codigo = txtCodigo.Text.Trim();
            string descripcion = txtDescripcion.Text.Trim();
            if (codigo == "" || descripcion == "")
            {
                MessageBox.Show("El código y la descripción son obligatorios.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                (codigo == "" ? txtCodigo : txtDescripcion).Focus();
                return;
            }

            try
            {
                var otro = _repository.ObtenerPorCodigo(codigo);
                if (otro != null && otro.Id != _articulo.Id)
                {
                    MessageBox.Show($"El código '{codigo}' ya lo usa el artículo '{otro.Descripcion}'.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtCodigo.Focus();
                    return;
                }

                _articulo.Codigo = codigo;
                _articulo.Descripcion = descripcion;
                _articulo.FamiliaId = cboFamilia.SelectedItem is Familia { Id: > 0 } familia ? familia.Id : null;
                _articulo.TipoIva = cboTipoIva.SelectedIndex;
                _articulo.Precio = (double)nudPrecio.Value;
                _articulo.Existencias = (double)nudExistencias.Value;
                _articulo.StockMinimo = (double)nudStockMinimo.Value;

                if (_esNuevo)
                    _articulo.Id = _repository.Insertar(_articulo);
                else
                    _repository.Actualizar(_articulo);

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al guardar el artículo: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
