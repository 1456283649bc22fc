/*
 * Shows a fixed-size dialog that creates or edits one client. The constructor picks the mode from
 * whether a client was passed and fills every field from that object. The save handler then copies
 * the trimmed field values back onto the same object and inserts or updates it through the
 * repository. On a validation or save error the dialog stays open with the user's input, so they
 * can correct it and try again.
 */
using POS_Sistema.Data;
using POS_Sistema.Helpers;
using POS_Sistema.Models;

namespace POS_Sistema.Forms
{
    /// <summary>
    /// Alta (cliente null, con el siguiente código libre) o modificación de un cliente. Devuelve OK
    /// después de guardar.
    /// </summary>
    public class FormClienteDetalle : Form
    {
        private TextBox txtCodigo = null!, txtNombre = null!, txtNIF = null!, txtDireccion = null!, txtPoblacion = null!,
            txtCodigoPostal = null!, txtProvincia = null!, txtTelefono = null!, txtEmail = null!, txtObservaciones = null!;
        private CheckBox chkActivo = null!;

        private readonly ClienteRepository _repository = new ClienteRepository();
        private readonly Cliente _cliente;
        private readonly bool _esNuevo;

        public FormClienteDetalle(Cliente? cliente)
        {
            _esNuevo = cliente == null;
            // The next code is requested here, before InitializeComponent, so the read-only code
            // box can show it. A new code is therefore fetched even if the user later cancels; an
            // existing client keeps its stored code.
            _cliente = cliente ?? new Cliente { Codigo = _repository.ObtenerSiguienteCodigo() };
            InitializeComponent();

            txtCodigo.Text = _cliente.Codigo;
            txtNombre.Text = _cliente.Nombre;
            txtNIF.Text = _cliente.NIF;
            txtDireccion.Text = _cliente.Direccion;
            txtPoblacion.Text = _cliente.Poblacion;
            txtCodigoPostal.Text = _cliente.CodigoPostal;
            txtProvincia.Text = _cliente.Provincia;
            txtTelefono.Text = _cliente.Telefono;
            txtEmail.Text = _cliente.Email;
            txtObservaciones.Text = _cliente.Observaciones;
            chkActivo.Checked = _cliente.Activo;
        }

        private void InitializeComponent()
        {
            var btnGuardar = EstiloHelper.PrepararDialogo(this, _esNuevo ? "Nuevo Cliente" : "Editar Cliente", 520);
            btnGuardar.Click += BtnGuardar_Click;

            int y = 20;
            // El código lo da el programa y no se cambia (el del cliente de contado es fijo).
            txtCodigo = EstiloHelper.Campo(this, "Código:", new TextBox { Name = "txtCodigo", ReadOnly = true, BackColor = Color.FromArgb(230, 230, 230) }, ref y, 150);
            txtNombre = EstiloHelper.Campo(this, "Nombre:", new TextBox { Name = "txtNombre" }, ref y);
            txtNIF = EstiloHelper.Campo(this, "NIF:", new TextBox { Name = "txtNIF" }, ref y, 150);
            txtDireccion = EstiloHelper.Campo(this, "Dirección:", new TextBox { Name = "txtDireccion" }, ref y);
            txtPoblacion = EstiloHelper.Campo(this, "Población:", new TextBox { Name = "txtPoblacion" }, ref y);
            txtCodigoPostal = EstiloHelper.Campo(this, "Código postal:", new TextBox { Name = "txtCodigoPostal" }, ref y, 100);
            txtProvincia = EstiloHelper.Campo(this, "Provincia:", new TextBox { Name = "txtProvincia" }, ref y);
            txtTelefono = EstiloHelper.Campo(this, "Teléfono:", new TextBox { Name = "txtTelefono" }, ref y, 150);
            txtEmail = EstiloHelper.Campo(this, "Email:", new TextBox { Name = "txtEmail" }, ref y);
            txtObservaciones = EstiloHelper.Campo(this, "Observaciones:", new TextBox { Name = "txtObservaciones", Multiline = true, Height = 60 }, ref y);
            chkActivo = EstiloHelper.Campo(this, "", new CheckBox { Name = "chkActivo", Text = "Activo" }, ref y);
        }

        private void BtnGuardar_Click(object? sender, EventArgs e)
        {
            // Only the name is required, and a name made only of spaces counts as empty.
            if (txtNombre.Text.Trim() == "")
            {
                MessageBox.Show("El nombre es obligatorio.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtNombre.Focus();
                return;
            }

            _cliente.Nombre = txtNombre.Text.Trim();
            // The NIF is upper-cased with the invariant culture, so a NIF typed in lower case is
            // stored in the same form as one typed in capitals.
            _cliente.NIF = txtNIF.Text.Trim().ToUpperInvariant();
            _cliente.Direccion = txtDireccion.Text.Trim();
            _cliente.Poblacion = txtPoblacion.Text.Trim();
            _cliente.CodigoPostal = txtCodigoPostal.Text.Trim();
            _cliente.Provincia = txtProvincia.Text.Trim();
            _cliente.Telefono = txtTelefono.Text.Trim();
            _cliente.Email = txtEmail.Text.Trim();
            _cliente.Observaciones = txtObservaciones.Text.Trim();
            _cliente.Activo = chkActivo.Checked;

            try
            {
                if (_esNuevo)
                    _cliente.Id = _repository.Insertar(_cliente);
                else
                    _repository.Actualizar(_cliente);

                // Setting OK is what makes the calling list reload; Cancel or an error leaves the
                // list as it was.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // DialogResult is left unset here, so the dialog stays open with the entered
                // values intact.
                MessageBox.Show($"Error al guardar el cliente: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
