/*
 * Tests BackupService against a real FTP server: each test starts python3 -m pyftpdlib on a free
 * loopback port, rooted in a fresh temporary folder with a "copias" subfolder. Company settings
 * are changed through EmpresaRepository before each check. The tests then verify the uploaded
 * SQLite copy, the last-backup timestamp, the error on bad credentials, and the rules that decide
 * when a backup is due. Dispose stops the server and removes the folder before the base class
 * deletes the database.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using POS_Sistema.Data;
using POS_Sistema.Services;

namespace POS_Sistema.Tests;

/// <summary>
/// Each test gets its own python3-pyftpdlib server on a free 127.0.0.1 port.
/// </summary>
public class BackupServiceTests : BaseDatosTemporal
{
    private readonly string _raizFtp = Path.Combine(Path.GetTempPath(), $"ftp_{Guid.NewGuid():N}");
    private readonly Process _servidor;
    private readonly int _puerto;

    public BackupServiceTests()
    {
        // The remote path "/copias" used by ConfigurarFtp must already exist under the server
        // root.
        Directory.CreateDirectory(Path.Combine(_raizFtp, "copias"));
        var libre = new TcpListener(IPAddress.Loopback, 0);
        libre.Start();
        _puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
        libre.Stop();
        // -w enables writes, -d sets the served root, and -u/-P define the only account, whose
        // password "secreta" is what the passing tests configure.
        _servidor = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            $"-m pyftpdlib -i 127.0.0.1 -p {_puerto} -w -d \"{_raizFtp}\" -u tpv -P secreta")
            { UseShellExecute = false, RedirectStandardError = true })!;
        // Standard error is drained asynchronously so the redirected pipe keeps being read.
        _servidor.ErrorDataReceived += (s, e) => { };
        _servidor.BeginErrorReadLine();
        // Tries to connect up to 100 times, 100 ms apart (about 10 seconds). If the server never
        // answers, the loop just ends and the test proceeds.
        for (int i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", _puerto); break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Reads the company row created by the base class, applies the change, and saves it back.
    /// </summary>
    private static void Configurar(Action<Models.Empresa> cambio)
    {
        var repo = new EmpresaRepository();
        var e = repo.Obtener()!;
        cambio(e);
        repo.Guardar(e);
    }

    private void ConfigurarFtp(string password) => Configurar(e =>
    {
        (e.BackupActivo, e.FtpServidor, e.FtpPuerto, e.FtpUsuario, e.FtpPassword) = (true, "127.0.0.1", _puerto, "tpv", password);
        (e.FtpRutaRemota, e.BackupHora) = ("/copias", "00:00");
    });

    [Fact]
    public async Task RealizarBackup_SubeUnaCopiaCoherenteYAnotaLaHora()
    {
        ConfigurarFtp("secreta");
        var servicio = new BackupService();
        Assert.True(servicio.EsMomentoDeBackup());

        var (exito, mensaje) = await servicio.RealizarBackupAsync();

        Assert.True(exito, mensaje);
        string copia = Assert.Single(Directory.GetFiles(Path.Combine(_raizFtp, "copias")));
        Assert.Matches(@"_\d{8}_\d{6}\.db$", copia);
        // Pooling is off, so closing the connection releases the file and Dispose can delete the
        // folder.
        using (var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = copia, Pooling = false }.ToString()))
        {
            conn.Open();
            // The CIF is the one the base class stored, which shows the uploaded file is a
            // readable copy of this test's database.
            Assert.Equal("B12345674", new SqliteCommand("SELECT CIF FROM Empresa", conn).ExecuteScalar());
        }
        Assert.NotNull(new EmpresaRepository().Obtener()!.UltimoBackup);
        // Once UltimoBackup is recorded, the same day's slot no longer counts as due.
        Assert.False(servicio.EsMomentoDeBackup());
    }

    [Fact]
    public async Task RealizarBackup_ContrasenaErronea_DevuelveElMotivoYNoAnota()
    {
        ConfigurarFtp("mala");

        var (exito, mensaje) = await new BackupService().RealizarBackupAsync();

        Assert.False(exito);
        // "530" is the FTP reply for a failed login, and the service is expected to pass it
        // through in its message.
        Assert.Contains("530", mensaje);
        Assert.Null(new EmpresaRepository().Obtener()!.UltimoBackup);
        Assert.Empty(Directory.GetFiles(Path.Combine(_raizFtp, "copias")));
    }

    [Fact]
    public void EsMomentoDeBackup_SegunActivacionServidorHoraYUltimaCopia()
    {
        var servicio = new BackupService();
        ConfigurarFtp("secreta");
        // A last backup one minute before today's 00:00 slot leaves the slot due; one 30 seconds
        // after it means today's copy is already done.
        Configurar(e => e.UltimoBackup = DateTime.Today.AddMinutes(-1));
        Assert.True(servicio.EsMomentoDeBackup());
        Configurar(e => e.UltimoBackup = DateTime.Today.AddSeconds(30));
        Assert.False(servicio.EsMomentoDeBackup());

        Configurar(e => (e.UltimoBackup, e.BackupActivo) = (null, false));
        Assert.False(servicio.EsMomentoDeBackup());
        // Re-enabling the backup but clearing the server still leaves it not due.
        Configurar(e => (e.BackupActivo, e.FtpServidor) = (true, ""));
        Assert.False(servicio.EsMomentoDeBackup());

        // Only checked while the clock is before 23:59, since after that the 23:59 slot would
        // already have been reached.
        if (DateTime.Now.TimeOfDay < new TimeSpan(23, 59, 0))
        {
            Configurar(e => (e.FtpServidor, e.BackupHora) = ("127.0.0.1", "23:59"));
            Assert.False(servicio.EsMomentoDeBackup());
        }
    }

    public override void Dispose()
    {
        try { _servidor.Kill(); _servidor.WaitForExit(5000); } catch { }
        _servidor.Dispose();
        // Folder deletion errors are ignored.
        try { Directory.Delete(_raizFtp, true); } catch { }
        base.Dispose();
    }
}
