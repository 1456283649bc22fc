/*
 * Tests for FormConfiguracion, which saves company, backup and VeriFactu settings. Each test types
 * into the named controls and presses btnGuardar. It then checks the rows read back through
 * EmpresaRepository and RegistroFacturacionRepository and, where relevant, what a freshly opened
 * form loads. The first test starts as a first run, the second checks that incomplete data leaves
 * the stored company untouched, and the third turns VeriFactu on and then off across two form
 * instances.
 */
using Microsoft.Data.Sqlite;
using POS_Sistema.Data;
using POS_Sistema.Helpers;

namespace POS_Sistema.Tests;

public class FormConfiguracionTests : BaseDatosTemporal
{
    [Fact]
    public void Guardar_PrimerArranque_GuardaYSeLeeAlReabrir()
    {
        using (var conn = new SqliteConnection(DatabaseConfig.ConnectionString))
        {
            conn.Open();
            // Deleting every Empresa row makes the form start as on a first run, with no company
            // to load.
            new SqliteCommand("DELETE FROM Empresa", conn).ExecuteNonQuery();
        }
        object? impresora;
        using (var form = new FormConfiguracion())
        {
            form.Show();
            DialogosPrueba.Control<TextBox>(form, "txtCIF").Text = "b87654321";
            DialogosPrueba.Control<TextBox>(form, "txtNombre").Text = "Tienda Nueva SL";
            DialogosPrueba.Control<TextBox>(form, "txtLocalidad").Text = "Zaragoza";
            DialogosPrueba.Control<TextBox>(form, "txtCorreo").Text = "tienda@example.com";
            DialogosPrueba.Control<NumericUpDown>(form, "nudTerminal").Value = 3;
            var cbo = DialogosPrueba.Control<ComboBox>(form, "cboImpresoraTickets");
            // Picks the last printer offered, whatever it is on this machine, and remembers it so
            // the reopened form can be compared with it.
            cbo.SelectedIndex = cbo.Items.Count - 1;
            impresora = cbo.SelectedItem;
            DialogosPrueba.Control<CheckBox>(form, "chkBackupActivo").Checked = true;
            DialogosPrueba.Control<TextBox>(form, "txtFtpServidor").Text = "127.0.0.1";
            DialogosPrueba.Control<NumericUpDown>(form, "nudFtpPuerto").Value = 2121;
            DialogosPrueba.Control<TextBox>(form, "txtFtpUsuario").Text = "tpv";
            DialogosPrueba.Control<TextBox>(form, "txtFtpPassword").Text = "secreta";
            DialogosPrueba.Control<TextBox>(form, "txtFtpRuta").Text = "/copias";
            DialogosPrueba.Control<TextBox>(form, "txtBackupHora").Text = "22:30";
            DialogosPrueba.Control<Button>(form, "btnGuardar").PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }

        var e = new EmpresaRepository().Obtener()!;
        // The CIF typed in lower case is stored in upper case; the other fields are stored as
        // typed.
        Assert.Equal(("B87654321", "Tienda Nueva SL", "Zaragoza", 3), (e.CIF, e.Nombre, e.Localidad, e.NumeroTerminal));
        Assert.Equal((true, "127.0.0.1", 2121, "tpv", "secreta", "/copias", "22:30"),
            (e.BackupActivo, e.FtpServidor, e.FtpPuerto, e.FtpUsuario, e.FtpPassword, e.FtpRutaRemota, e.BackupHora));
        // Saving also updates the company name held by TituloHelper.
        Assert.Equal("Tienda Nueva SL", TituloHelper.NombreEmpresa);

        // A new form instance must load the saved values, including the e-mail and printer, which
        // are not checked on the entity above.
        using var otra = new FormConfiguracion();
        Assert.Equal("tienda@example.com", DialogosPrueba.Control<TextBox>(otra, "txtCorreo").Text);
        Assert.Equal(impresora, DialogosPrueba.Control<ComboBox>(otra, "cboImpresoraTickets").SelectedItem);
        Assert.Equal("22:30", DialogosPrueba.Control<TextBox>(otra, "txtBackupHora").Text);
        // No backup has run, so the last-backup label reads "Nunca".
        Assert.Equal("Nunca", DialogosPrueba.Control<Label>(otra, "lblUltimoBackup").Text);
    }

    [Fact]
    public void Guardar_SinCifONombre_AvisaYNoGuardaNada()
    {
        using var form = new FormConfiguracion();
        form.Show();
        var guardar = DialogosPrueba.Control<Button>(form, "btnGuardar");
        // A CIF made only of spaces counts as missing, just like the empty name in the second
        // attempt.
        DialogosPrueba.Control<TextBox>(form, "txtCIF").Text = "  ";
        DialogosPrueba.Control<TextBox>(form, "txtNombre").Text = "Otro Nombre";
        // ContestandoMensajes answers each message box with OK and returns one entry per box, and
        // each failed save raises exactly one.
        var avisos = DialogosPrueba.ContestandoMensajes(guardar.PerformClick, DialogResult.OK);
        DialogosPrueba.Control<TextBox>(form, "txtCIF").Text = "B11111111";
        DialogosPrueba.Control<TextBox>(form, "txtNombre").Text = "";
        avisos.AddRange(DialogosPrueba.ContestandoMensajes(guardar.PerformClick, DialogResult.OK));

        Assert.Equal(new[] { "Datos incompletos", "Datos incompletos" }, avisos);
        Assert.NotEqual(DialogResult.OK, form.DialogResult);
        var e = new EmpresaRepository().Obtener()!;
        // The company keeps the CIF and name it had before the test, so neither attempt wrote
        // anything.
        Assert.Equal(("B12345674", "Comercio de Prueba SL"), (e.CIF, e.Nombre));
    }

    [Fact]
    public void Guardar_VeriFactu_SeActivaConFechaYSeDesactiva()
    {
        using (var form = new FormConfiguracion())
        {
            form.Show();
            DialogosPrueba.Control<CheckBox>(form, "chkVfActivo").Checked = true;
            // Index 1 of the mode list is stored as ModoVeriFactu false.
            DialogosPrueba.Control<ComboBox>(form, "cboVfModo").SelectedIndex = 1;
            DialogosPrueba.Control<TextBox>(form, "txtVfNifProductor").Text = "b99999999";
            DialogosPrueba.Control<TextBox>(form, "txtVfNombreProductor").Text = "Software TPV SL";
            DialogosPrueba.Control<TextBox>(form, "txtVfInstalacion").Text = "002";
            DialogosPrueba.Control<TextBox>(form, "txtVfUrl").Text = "http://127.0.0.1:8080/verifactu";
            DialogosPrueba.Control<CheckBox>(form, "chkVfPruebas").Checked = false;
            DialogosPrueba.Control<TextBox>(form, "txtVfCertificado").Text = "cert/empresa.pfx";
            DialogosPrueba.Control<TextBox>(form, "txtVfPassword").Text = "clave-cert";
            DialogosPrueba.Control<Button>(form, "btnGuardar").PerformClick();
        }

        var cfg = new RegistroFacturacionRepository().ObtenerConfiguracion()!;
        Assert.True(cfg.Activo);
        // Turning the system on stores an activation date.
        Assert.NotNull(cfg.FechaActivacion);
        Assert.Equal((false, "B99999999", "Software TPV SL", "002", "http://127.0.0.1:8080/verifactu", false, "cert/empresa.pfx", "clave-cert"),
            (cfg.ModoVeriFactu, cfg.NifProductor, cfg.NombreProductor, cfg.NumeroInstalacion, cfg.UrlServicioAEAT, cfg.EntornoPruebas, cfg.RutaCertificado, cfg.PasswordCertificado));

        using (var form = new FormConfiguracion())
        {
            form.Show();
            Assert.True(DialogosPrueba.Control<CheckBox>(form, "chkVfActivo").Checked);
            // The second instance loads the active flag and then clears it; the checks below show
            // that Activo changes while the producer data stays.
            DialogosPrueba.Control<CheckBox>(form, "chkVfActivo").Checked = false;
            DialogosPrueba.Control<Button>(form, "btnGuardar").PerformClick();
        }
        cfg = new RegistroFacturacionRepository().ObtenerConfiguracion()!;
        Assert.False(cfg.Activo);
        Assert.Equal("Software TPV SL", cfg.NombreProductor);
    }
}
