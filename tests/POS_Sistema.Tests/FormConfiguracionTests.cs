using Microsoft.Data.Sqlite;
using POS_Sistema.Data;
using POS_Sistema.Helpers;

namespace POS_Sistema.Tests;

public class FormConfiguracionTests : BaseDatosTemporal
{
    internal static T C<T>(Control raiz, string nombre) where T : Control => (T)raiz.Controls.Find(nombre, true).Single();

    [Fact]
    public void Guardar_PrimerArranque_GuardaYSeLeeAlReabrir()
    {
        using (var conn = new SqliteConnection(DatabaseConfig.ConnectionString))
        {
            conn.Open();
            new SqliteCommand("DELETE FROM Empresa", conn).ExecuteNonQuery();
        }
        object? impresora;
        using (var form = new FormConfiguracion())
        {
            form.Show();
            C<TextBox>(form, "txtCIF").Text = "b87654321";
            C<TextBox>(form, "txtNombre").Text = "Tienda Nueva SL";
            C<TextBox>(form, "txtLocalidad").Text = "Zaragoza";
            C<TextBox>(form, "txtCorreo").Text = "tienda@example.com";
            C<NumericUpDown>(form, "nudTerminal").Value = 3;
            var cbo = C<ComboBox>(form, "cboImpresoraTickets");
            cbo.SelectedIndex = cbo.Items.Count - 1;
            impresora = cbo.SelectedItem;
            C<CheckBox>(form, "chkBackupActivo").Checked = true;
            C<TextBox>(form, "txtFtpServidor").Text = "127.0.0.1";
            C<NumericUpDown>(form, "nudFtpPuerto").Value = 2121;
            C<TextBox>(form, "txtFtpUsuario").Text = "tpv";
            C<TextBox>(form, "txtFtpPassword").Text = "secreta";
            C<TextBox>(form, "txtFtpRuta").Text = "/copias";
            C<TextBox>(form, "txtBackupHora").Text = "22:30";
            C<Button>(form, "btnGuardar").PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }

        var e = new EmpresaRepository().Obtener()!;
        Assert.Equal(("B87654321", "Tienda Nueva SL", "Zaragoza", 3), (e.CIF, e.Nombre, e.Localidad, e.NumeroTerminal));
        Assert.Equal((true, "127.0.0.1", 2121, "tpv", "secreta", "/copias", "22:30"),
            (e.BackupActivo, e.FtpServidor, e.FtpPuerto, e.FtpUsuario, e.FtpPassword, e.FtpRutaRemota, e.BackupHora));
        Assert.Equal("Tienda Nueva SL", TituloHelper.NombreEmpresa);

        using var otra = new FormConfiguracion();
        Assert.Equal("tienda@example.com", C<TextBox>(otra, "txtCorreo").Text);
        Assert.Equal(impresora, C<ComboBox>(otra, "cboImpresoraTickets").SelectedItem);
        Assert.Equal("22:30", C<TextBox>(otra, "txtBackupHora").Text);
        Assert.Equal("Nunca", C<Label>(otra, "lblUltimoBackup").Text);
    }

    [Fact]
    public void Guardar_SinCifONombre_AvisaYNoGuardaNada()
    {
        using var form = new FormConfiguracion();
        form.Show();
        var guardar = C<Button>(form, "btnGuardar");
        C<TextBox>(form, "txtCIF").Text = "  ";
        C<TextBox>(form, "txtNombre").Text = "Otro Nombre";
        var avisos = Mensajes.Cerrar(guardar.PerformClick);
        C<TextBox>(form, "txtCIF").Text = "B11111111";
        C<TextBox>(form, "txtNombre").Text = "";
        avisos.AddRange(Mensajes.Cerrar(guardar.PerformClick));

        Assert.Equal(new[] { "Datos incompletos", "Datos incompletos" }, avisos);
        Assert.NotEqual(DialogResult.OK, form.DialogResult);
        var e = new EmpresaRepository().Obtener()!;
        Assert.Equal(("B12345674", "Comercio de Prueba SL"), (e.CIF, e.Nombre));
    }

    [Fact]
    public void Guardar_VeriFactu_SeActivaConFechaYSeDesactiva()
    {
        using (var form = new FormConfiguracion())
        {
            form.Show();
            C<CheckBox>(form, "chkVfActivo").Checked = true;
            C<ComboBox>(form, "cboVfModo").SelectedIndex = 1;
            C<TextBox>(form, "txtVfNifProductor").Text = "b99999999";
            C<TextBox>(form, "txtVfNombreProductor").Text = "Software TPV SL";
            C<TextBox>(form, "txtVfInstalacion").Text = "002";
            C<TextBox>(form, "txtVfUrl").Text = "http://127.0.0.1:8080/verifactu";
            C<CheckBox>(form, "chkVfPruebas").Checked = false;
            C<TextBox>(form, "txtVfCertificado").Text = "cert/empresa.pfx";
            C<TextBox>(form, "txtVfPassword").Text = "clave-cert";
            C<Button>(form, "btnGuardar").PerformClick();
        }

        var cfg = new RegistroFacturacionRepository().ObtenerConfiguracion()!;
        Assert.True(cfg.Activo);
        Assert.NotNull(cfg.FechaActivacion);
        Assert.Equal((false, "B99999999", "Software TPV SL", "002", "http://127.0.0.1:8080/verifactu", false, "cert/empresa.pfx", "clave-cert"),
            (cfg.ModoVeriFactu, cfg.NifProductor, cfg.NombreProductor, cfg.NumeroInstalacion, cfg.UrlServicioAEAT, cfg.EntornoPruebas, cfg.RutaCertificado, cfg.PasswordCertificado));

        using (var form = new FormConfiguracion())
        {
            form.Show();
            Assert.True(C<CheckBox>(form, "chkVfActivo").Checked);
            C<CheckBox>(form, "chkVfActivo").Checked = false;
            C<Button>(form, "btnGuardar").PerformClick();
        }
        cfg = new RegistroFacturacionRepository().ObtenerConfiguracion()!;
        Assert.False(cfg.Activo);
        Assert.Equal("Software TPV SL", cfg.NombreProductor);
    }
}
