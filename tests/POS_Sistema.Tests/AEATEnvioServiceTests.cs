/*
 * Runs AEATEnvioService and two forms that send records against a local Python stub of the AEAT
 * service. Each test gets a fresh database from the base class, a stub process on its own loopback
 * port, and a configuration that points at that stub and at one shared test certificate. Tests
 * build sales through the repositories and generate their records with VeriFactuService. They then
 * send them and check what the sending step persisted: flags, CSV, response code, error message
 * and both XML documents. ContextoDeEsteHilo lets the async form test run continuations on the
 * test thread.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using POS_Sistema.Data;
using POS_Sistema.Forms;
using POS_Sistema.Models;
using POS_Sistema.Services;

namespace POS_Sistema.Tests;

/// <summary>
/// AEATEnvioService contra el sustituto de la AEAT (stubs/aeat_stub.py), arrancado por cada test
/// en un puerto libre de 127.0.0.1, con un certificado de prueba hecho con openssl.
/// </summary>
public class AEATEnvioServiceTests : BaseDatosTemporal
{
    /// <summary>
    /// Static and lazy, so openssl runs at most once per test run, on the first Value access, and
    /// every test in the class shares the same .p12 file.
    /// </summary>
    private static readonly Lazy<string> Certificado = new(CrearCertificado);
    private readonly Process _stub;
    private readonly int _puerto;

    public AEATEnvioServiceTests()
    {
        // The port comes from PuertoLibre, which releases it before returning, so the stub binds a
        // port that was free a moment earlier.
        _puerto = PuertoLibre();
        _stub = Process.Start(new ProcessStartInfo("python3", $"\"{RutaStub()}\" {_puerto}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // Standard error is read asynchronously and discarded, so the redirected pipe keeps
        // draining while the stub writes to it.
        _stub.ErrorDataReceived += (s, e) => { };
        _stub.BeginErrorReadLine();
        // Blocks on the stub's first output line and requires it to contain "escuchando". The
        // constructor does not return until the stub has printed that line.
        Assert.Contains("escuchando", _stub.StandardOutput.ReadLine());
        // The base constructor has already created this test's database, so the configuration is
        // written into that fresh file.
        Configurar(Certificado.Value, Url);
    }

    private string Url => $"http://127.0.0.1:{_puerto}/";

    public override void Dispose()
    {
        // Kill may throw if the stub has already exited, and that is ignored. The wait is capped
        // at 5 seconds before the base class deletes the database.
        try { _stub.Kill(); _stub.WaitForExit(5000); } catch { }
        _stub.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Reuses the stored configuration if one exists, otherwise starts an active one with producer
    /// data, then overwrites only the URL, certificate path and password. The default password
    /// matches the one given to openssl in CrearCertificado.
    /// </summary>
    private static void Configurar(string rutaCertificado, string url, string password = "prueba")
    {
        var repo = new RegistroFacturacionRepository();
        var config = repo.ObtenerConfiguracion() ?? new ConfiguracionVeriFactu
        {
            Activo = true,
            NifProductor = "A58818501",
            NombreProductor = "Productor de Prueba SA"
        };
        config.UrlServicioAEAT = url;
        config.RutaCertificado = rutaCertificado;
        config.PasswordCertificado = password;
        repo.GuardarConfiguracion(config);
    }

    private RegistroFacturacion RegistrarVenta()
    {
        // A random six-hex-digit suffix gives each call its own article code, so one test can
        // register several sales; each sale is two units at 12.5.
        var venta = new Venta { Lineas = { LineaVenta.DesdeArticulo(CrearArticulo("A" + Guid.NewGuid().ToString("N").Substring(0, 6), 12.5, 10), 2) } };
        new VentaRepository().Guardar(venta, 1);
        var registro = new VeriFactuService().GenerarRegistroAlta(venta);
        // The returned object is the in-memory record, which still holds whatever
        // GenerarRegistroAlta filled in, unlike a copy read back with Leer.
        new RegistroFacturacionRepository().Insertar(registro);
        return registro;
    }

    /// <summary>
    /// Writes straight to the table, skipping the repository, so the stored total (99) no longer
    /// matches the values the record was generated from; the tests that use it expect the stub to
    /// reject the record with a "huella" message.
    /// </summary>
    private static void AlterarImporte(int id)
    {
        using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
        conn.Open();
        using var cmd = new SqliteCommand("UPDATE RegistrosFacturacion SET ImporteTotal = 99 WHERE Id = @Id", conn);
        cmd.Parameters.AddWithValue("@Id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The null-forgiving operator assumes the id exists; a missing record surfaces later as a
    /// NullReferenceException.
    /// </summary>
    private static RegistroFacturacion Leer(int id) => new RegistroFacturacionRepository().ObtenerPorId(id)!;

    [Fact]
    public async Task EnviarRegistroAsync_PrimeroYEncadenado_AceptadosConCSVYRemitidos()
    {
        var primero = RegistrarVenta();
        var segundo = RegistrarVenta();
        var servicio = new AEATEnvioService();

        var r1 = await servicio.EnviarRegistroAsync(primero);
        // Leído de la base, sin DesgloseIvaList en memoria: el desglose sale del JSON.
        var r2 = await servicio.EnviarRegistroAsync(Leer(segundo.Id));

        Assert.True(r1.Exito, r1.MensajeError);
        Assert.True(r2.Exito, r2.MensajeError);
        Assert.StartsWith("A-", r1.CSV);
        // Read back from the database to check what the service persisted, not what it returned.
        var guardado = Leer(segundo.Id);
        Assert.True(guardado.RemitidoAEAT);
        Assert.Equal(r2.CSV, guardado.CodigoCSV);
        // The second record is chained to the first, so its generated XML must carry the
        // previous-record block.
        Assert.Contains("<sum1:RegistroAnterior>", guardado.XmlGenerado);
        Assert.Contains("<tikR:EstadoEnvio>Correcto</tikR:EstadoEnvio>", guardado.XmlRespuestaAEAT);
        Assert.Empty(new RegistroFacturacionRepository().ObtenerPendientesRemision());
    }

    [Fact]
    public void FormEnvioAEAT_EnviarPendientes_EnviaEnOrdenYDejaPendienteElRechazado()
    {
        var aceptado = RegistrarVenta();
        var rechazado = RegistrarVenta();
        // Only the second record is altered, so one send should succeed and the other should fail.
        AlterarImporte(rechazado.Id);
        using var form = new FormEnvioAEAT();
        form.Show();
        var grid = DialogosPrueba.Todos<DataGridView>(form).Single();
        // Before sending, the grid lists both pending records.
        Assert.Equal(2, grid.Rows.Count);

        // El envío es async: su continuación ha de volver a este hilo, como en la aplicación.
        var contexto = new ContextoDeEsteHilo();
        SynchronizationContext.SetSynchronizationContext(contexto);
        var enviar = DialogosPrueba.Todos<Button>(form).Single(b => b.Text.Contains("Enviar pendientes"));
        var titulos = DialogosPrueba.ContestandoMensajes(() =>
        {
            enviar.PerformClick();
            // The button comes back on in the last continuation, just before the summary box.
            for (var limite = DateTime.Now.AddSeconds(30); !enviar.Enabled && DateTime.Now < limite; Thread.Sleep(20))
            {
                Application.DoEvents();
                contexto.Ejecutar();
            }
        }, DialogResult.OK);

        // The only message box is the summary, so a rejected record produces no separate dialog.
        Assert.Equal(new[] { "Envío AEAT" }, titulos);
        Assert.True(Leer(aceptado.Id).RemitidoAEAT);
        // After the run the grid is refreshed and keeps just the rejected record, with its Estado
        // containing "Error" and its Error cell equal to the message stored in the database.
        var fila = Assert.Single(grid.Rows.Cast<DataGridViewRow>());
        Assert.Equal(rechazado.Id, fila.Cells["Id"].Value);
        Assert.Contains("Error", (string)fila.Cells["Estado"].Value);
        Assert.Equal(Leer(rechazado.Id).MensajeError, fila.Cells["Error"].Value);
    }

    [Fact]
    public void FormRectificarTicket_EnModoVeriFactu_EnviaElRegistroR5AlRectificar()
    {
        // Reloaded from the repository so that NumeroTicket holds the value assigned when the sale
        // was saved.
        var venta = new VentaRepository().ObtenerPorId(RegistrarVenta().VentaId)!;
        using var principal = new Form();
        principal.Show();
        using var form = new FormRectificarTicket();
        form.Show(principal);
        FormRectificarTicketTests.SeleccionarTicket(form, venta.NumeroTicket, out _);

        Assert.True(form.GuardarRectificativo());
        form.Close();

        // The rectifying sale is stored under the original ticket number prefixed with "R".
        var rectificativo = new VentaRepository().ObtenerPorNumeroTicket("R" + venta.NumeroTicket)!;
        var registro = new RegistroFacturacionRepository().ObtenerPorVenta(rectificativo.Id)!;
        Assert.Equal((TipoFacturaVeriFactu.R5, "R01", "01000001"), (registro.TipoFactura, registro.SerieFactura, registro.NumSerieFacturaRectificada));
        // Sending happens after GuardarRectificativo has returned, so the test pumps messages for
        // up to 30 seconds until the record is marked as sent; on timeout the stored error becomes
        // the assertion message.
        for (var limite = DateTime.Now.AddSeconds(30); !Leer(registro.Id).RemitidoAEAT && DateTime.Now < limite; Thread.Sleep(20))
            Application.DoEvents();
        Assert.True(Leer(registro.Id).RemitidoAEAT, Leer(registro.Id).MensajeError);
    }

    [Fact]
    public async Task EnviarRegistroAsync_ImporteAlteradoTrasLaHuella_RechazadoYPendienteConXmls()
    {
        var registro = RegistrarVenta();
        AlterarImporte(registro.Id);

        // The record is read after the update, so the XML is built from the altered amount, which
        // is why 99.00 appears in it.
        var resultado = await new AEATEnvioService().EnviarRegistroAsync(Leer(registro.Id));

        Assert.False(resultado.Exito);
        Assert.Contains("huella", resultado.MensajeError);
        var guardado = Leer(registro.Id);
        Assert.False(guardado.RemitidoAEAT);
        Assert.Null(guardado.CodigoCSV);
        Assert.Equal("2000", guardado.CodigoRespuestaAEAT);
        Assert.Equal(resultado.MensajeError, guardado.MensajeError);
        Assert.Contains("<sum1:ImporteTotal>99.00</sum1:ImporteTotal>", guardado.XmlGenerado);
        Assert.Contains("<tikR:EstadoEnvio>Incorrecto</tikR:EstadoEnvio>", guardado.XmlRespuestaAEAT);
        // A rejected record stays among those pending remission.
        Assert.Single(new RegistroFacturacionRepository().ObtenerPendientesRemision());
    }

    [Fact]
    public async Task EnviarRegistroAsync_MismoRegistroDosVeces_DuplicadoSinPerderElCSV()
    {
        var registro = RegistrarVenta();
        var servicio = new AEATEnvioService();
        var primero = await servicio.EnviarRegistroAsync(registro);

        // The same record is sent again, read from the database after the first send stored its
        // CSV.
        var segundo = await servicio.EnviarRegistroAsync(Leer(registro.Id));

        Assert.True(primero.Exito, primero.MensajeError);
        Assert.False(segundo.Exito);
        Assert.Contains("duplicado", segundo.MensajeError);
        var guardado = Leer(registro.Id);
        // The duplicate answer updates the response code to "3000" but keeps the sent flag and the
        // first CSV.
        Assert.True(guardado.RemitidoAEAT);
        Assert.Equal(primero.CSV, guardado.CodigoCSV);
        Assert.Equal("3000", guardado.CodigoRespuestaAEAT);
    }

    [Fact]
    public async Task EnviarRegistroAsync_SinServicio_DevuelveErrorYQuedaPendiente()
    {
        var registro = RegistrarVenta();
        // Points the configuration at a second free port where nothing listens, so the connection
        // itself fails.
        Configurar(Certificado.Value, $"http://127.0.0.1:{PuertoLibre()}/");

        var resultado = await new AEATEnvioService().EnviarRegistroAsync(registro);

        Assert.False(resultado.Exito);
        Assert.Contains("No se pudo conectar", resultado.MensajeError);
        var guardado = Leer(registro.Id);
        Assert.False(guardado.RemitidoAEAT);
        // The request XML is stored even though no response arrived.
        Assert.NotNull(guardado.XmlGenerado);
        Assert.Null(guardado.XmlRespuestaAEAT);
    }

    [Fact]
    public void ValidarConfiguracion_RechazaCertificadoInexistenteYContrasenaErronea()
    {
        // Four cases are checked in order: a certificate path that does not exist, the wrong
        // password "otra", an empty URL, and finally the valid combination.
        Configurar(Path.Combine(Path.GetTempPath(), "no_existe_" + Guid.NewGuid().ToString("N") + ".p12"), Url);
        var (valido, mensaje) = new AEATEnvioService().ValidarConfiguracion();
        Assert.False(valido);
        Assert.Contains("No se encuentra", mensaje);

        Configurar(Certificado.Value, Url, "otra");
        Assert.False(new AEATEnvioService().ValidarConfiguracion().valido);
        Configurar(Certificado.Value, "");
        Assert.False(new AEATEnvioService().ValidarConfiguracion().valido);
        Configurar(Certificado.Value, Url);
        Assert.True(new AEATEnvioService().ValidarConfiguracion().valido);
    }

    private static int PuertoLibre()
    {
        // Port 0 makes the operating system choose a free loopback port. Stopping the listener
        // releases it, so another process could still take it before it is used.
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        var puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();
        return puerto;
    }

    private static string RutaStub()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        // Walks up from the test binaries' folder until some ancestor contains stubs/aeat_stub.py.
        // If none does, dir ends as null and the return line throws.
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "aeat_stub.py")))
            dir = dir.Parent;
        return Path.Combine(dir!.FullName, "stubs", "aeat_stub.py");
    }

    private static string CrearCertificado()
    {
        // A unique temporary folder per run keeps the key, certificate and .p12 files apart.
        var dir = Path.Combine(Path.GetTempPath(), "pos_cert_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // Creates a self-signed RSA 2048 certificate and an unencrypted key, both written into
        // dir.
        Openssl(dir, "req -x509 -newkey rsa:2048 -nodes -keyout clave.pem -out cert.pem -days 3650 -subj /CN=Prueba");
        // Cifrado PKCS#12 clásico, el que lee X509Certificate2 en Mono.
        Openssl(dir, "pkcs12 -export -in cert.pem -inkey clave.pem -out cert.p12 -passout pass:prueba -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
        return Path.Combine(dir, "cert.p12");
    }

    private static void Openssl(string dir, string argumentos)
    {
        // Runs openssl with dir as the working folder, so the relative file names in the arguments
        // resolve there.
        using var p = Process.Start(new ProcessStartInfo("openssl", argumentos) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true })!;
        // Standard error is read to the end before WaitForExit; otherwise a full pipe could leave
        // both processes waiting on each other.
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // A non-zero exit fails the test, with openssl's error output as the message.
        Assert.True(p.ExitCode == 0, error);
    }
}

/// <summary>
/// Runs posted continuations on the test's own thread when Ejecutar is called (Mono's
/// WindowsFormsSynchronizationContext posts to the thread of the first form the run created).
/// </summary>
internal class ContextoDeEsteHilo : SynchronizationContext
{
    /// <summary>
    /// Concurrent queue, because Post can be called from thread-pool threads while the test thread
    /// drains it.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> _cola = new();

    /// <summary>
    /// Post only queues the callback; nothing runs until Ejecutar is called on the test thread.
    /// </summary>
    public override void Post(SendOrPostCallback d, object? state) => _cola.Enqueue((d, state));

    public void Ejecutar()
    {
        // Drains until the queue is empty, so callbacks posted by a callback that is running are
        // executed in the same call.
        while (_cola.TryDequeue(out var trabajo))
            trabajo.Item1(trabajo.Item2);
    }
}
