/*
 * Shows a dialog that creates or edits one supplier. The constructor chooses the mode from whether
 * a supplier was passed and fills the fields from it. Saving requires both CIF/NIF and name,
 * copies the trimmed values onto the same object, and inserts or updates it through a repository
 * created only at save time. An error keeps the dialog open, and success closes it with OK.
 */
using POS_Sistema.Data;
using POS_Sistema.Helpers;
using POS_Sistema.Models;

namespace POS_Sistema.Forms
{
    /// <summary>
    /// Alta (proveedor null) o modificación de un proveedor. Devuelve OK después de guardar.
    /// </summary>
    public class FormProveedorDetalle : Form
    {
        private TextBox txtCifNif = null!, txtNombre = null!, txtDireccion = null!, txtLocalidad = null!, txtProvincia = null!,
            txtCodigoPostal = null!, txtTelefono = null!, txtEmail = null!, txtPersonaContacto = null!, txtObservaciones = null!;
        private CheckBox chkActivo = null!;

        private readonly Proveedor _proveedor;
        private readonly bool _esNuevo;

        public FormProveedorDetalle(Proveedor? proveedor)
        {
            _esNuevo = proveedor == null;
            // A new supplier starts from a default Proveedor; unlike clients, no code is assigned
            // here.
            _proveedor = proveedor ?? new Proveedor();
            InitializeComponent();

            txtCifNif.Text = _proveedor.CifNif;
            txtNombre.Text = _proveedor.Nombre;
            txtDireccion.Text = _proveedor.Direccion;
            txtLocalidad.Text = _proveedor.Localidad;
            txtProvincia.Text = _proveedor.Provincia;
            txtCodigoPostal.Text = _proveedor.CodigoPostal;
            txtTelefono.Text = _proveedor.Telefono;
            txtEmail.Text = _proveedor.Email;
            txtPersonaContacto.Text = _proveedor.PersonaContacto;
            txtObservaciones.Text = _proveedor.Observaciones;
            chkActivo.Checked = _proveedor.Activo;
        }

        private void InitializeComponent()
        {
            var btnGuardar = EstiloHelper.PrepararDialogo(this, _esNuevo ? "Nuevo Proveedor" : "Editar Proveedor", 520);
            btnGuardar.Click += BtnGuardar_Click;

            int y = 20;
            txtCifNif = EstiloHelper.Campo(this, "CIF/NIF:", new TextBox { Name = "txtCifNif" }, ref y, 150);
            txtNombre = EstiloHelper.Campo(this, "Nombre:", new TextBox { Name = "txtNombre" }, ref y);
            txtDireccion = EstiloHelper.Campo(this, "Dirección:", new TextBox { Name = "txtDireccion" }, ref y);
            txtLocalidad = EstiloHelper.Campo(this, "Localidad:", new TextBox { Name = "txtLocalidad" }, ref y);
            txtProvincia = EstiloHelper.Campo(this, "Provincia:", new TextBox { Name = "txtProvincia" }, ref y);
            txtCodigoPostal = EstiloHelper.Campo(this, "Código postal:", new TextBox { Name = "txtCodigoPostal" }, ref y, 100);
            txtTelefono = EstiloHelper.Campo(this, "Teléfono:", new TextBox { Name = "txtTelefono" }, ref y, 150);
            txtEmail = EstiloHelper.Campo(this, "Email:", new TextBox { Name = "txtEmail" }, ref y);
            txtPersonaContacto = EstiloHelper.Campo(this, "Persona de contacto:", new TextBox { Name = "txtPersonaContacto" }, ref y);
            txtObservaciones = EstiloHelper.Campo(this, "Observaciones:", new TextBox { Name = "txtObservaciones", Multiline = true, Height = 60 }, ref y);
            chkActivo = EstiloHelper.Campo(this, "", new CheckBox { Name = "chkActivo", Text = "Activo" }, ref y);
        }

        private void BtnGuardar_Click(object? sender, EventArgs e)
        {
            // Both fields are required, and text made only of spaces counts as empty.
            if (txtCifNif.Text.Trim() == "" || txtNombre.Text.Trim() == "")
            {
                // Focus goes to CIF/NIF when it is empty, otherwise to the name, so with both
                // empty the user lands on the first field.
                MessageBox.Show("El CIF/NIF y el nombre son obligatorios.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                (txtCifNif.Text.Trim() == "" ? txtCifNif : txtNombre).Focus();
                return;
            }

            // The CIF/NIF is upper-cased with the invariant culture, so it is stored the same way
            // whatever case was typed.
            _proveedor.CifNif = txtCifNif.Text.Trim().ToUpperInvariant();
            _proveedor.Nombre = txtNombre.Text.Trim();
            _proveedor.Direccion = txtDireccion.Text.Trim();
            _proveedor.Localidad = txtLocalidad.Text.Trim();
            _proveedor.Provincia = txtProvincia.Text.Trim();
            _proveedor.CodigoPostal = txtCodigoPostal.Text.Trim();
            _proveedor.Telefono = txtTelefono.Text.Trim();
            _proveedor.Email = txtEmail.Text.Trim();
            _proveedor.PersonaContacto = txtPersonaContacto.Text.Trim();
            _proveedor.Observaciones = txtObservaciones.Text.Trim();
            _proveedor.Activo = chkActivo.Checked;

            try
            {
                var repository = new ProveedorRepository();
                // The return value of Insertar, if any, is not used here.
                if (_esNuevo)
                    repository.Insertar(_proveedor);
                else
                    repository.Actualizar(_proveedor);

                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // DialogResult stays unset, so the dialog remains open with the user's input.
                MessageBox.Show($"Error al guardar el proveedor: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
