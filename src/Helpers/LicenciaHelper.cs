using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace POS_Sistema.Helpers;

/// <summary>
/// Sistema de activación de licencia con contraclave basada en CPU + MAC
/// - La contraclave cambia según el equipo (no se puede compartir)
/// - La licencia se guarda cifrada en la carpeta local de datos de aplicación
/// - La fecha de inicio de la prueba se guarda cifrada junto a la licencia
/// </summary>
public static partial class LicenciaHelper
{
    /// <summary>
    /// Its ASCII bytes are cycled over the 8 code bytes in GenerarContraclave, so changing it
    /// changes every counter-key already handed out.
    /// </summary>
    private const string CLAVE_SECRETA = "<CLAVE_SECRETA>";
    
    // Carpeta local de datos de aplicación del usuario
    private static readonly string RutaLicencia = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "POS_Sistema",
        "licencia.dat"
    );
    
    /// <summary>
    /// Obtiene el código único del equipo (CPU + MAC + hostname)
    /// </summary>
    public static string ObtenerCodigoEquipo()
    {
        // Any exception while reading the hardware data returns the fixed all-zero code instead of
        // throwing.
        try
        {
            string cpuId = ObtenerCpuId();
            string macAddress = ObtenerMacAddress();
            string hostname = Environment.MachineName;
            
            // The pipe separates the three parts so that different splits of the same characters
            // hash differently.
            string combinado = $"{cpuId}|{macAddress}|{hostname}";
            
            using var sha256 = SHA256.Create();
            byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(combinado));
            // Keeps the first 8 of the 32 hash bytes as 16 uppercase hex characters, which is the
            // exact length GenerarContraclave accepts; bytes 0A-1B-… become "0A1B…".
            return BitConverter.ToString(hash, 0, 8).Replace("-", "").ToUpper();
        }
        catch
        {
            // The fallback is also 16 characters, so GenerarContraclave still produces a key for
            // it.
            return "0000000000000000";
        }
    }
    
    private static string ObtenerMacAddress()
    {
        try
        {
            // Takes the first adapter that is up and is not loopback, in the order the system
            // lists them, so a change in adapters can change the machine code.
            var nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up 
                                  && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback);
            
            if (nic != null)
            {
                // PhysicalAddress.ToString gives the hex digits with no separators.
                return nic.GetPhysicalAddress().ToString();
            }
        }
        catch { }
        // Used both when no adapter matches and when enumeration throws.
        return "000000000000";
    }
    
    /// <summary>
    /// Genera la contraclave para un equipo específico
    /// </summary>
    public static string GenerarContraclave(string codigoEquipo)
    {
        // Any input that is not exactly 16 characters returns "", which ValidarContraclave never
        // accepts because it rejects empty input.
        if (string.IsNullOrEmpty(codigoEquipo) || codigoEquipo.Length != 16)
            return "";
        
        try
        {
            // Parses the code two hex characters at a time into 8 bytes; a non-hex character
            // throws FormatException and ends in the catch, which returns "".
            byte[] datos = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                datos[i] = Convert.ToByte(codigoEquipo.Substring(i * 2, 2), 16);
            }
            
            byte[] clave = Encoding.ASCII.GetBytes(CLAVE_SECRETA);
            for (int i = 0; i < 8; i++)
            {
                // XOR with the secret's bytes, wrapping around if the secret is shorter than 8
                // bytes.
                datos[i] ^= clave[i % clave.Length];
            }
            
            for (int i = 0; i < 8; i++)
            {
                // Adds 7 modulo 256, so 0xFB becomes 0x02.
                datos[i] = (byte)((datos[i] + 7) % 256);
            }
            
            // The reversed bytes are printed as 16 uppercase hex characters, the same form
            // ValidarContraclave compares against.
            Array.Reverse(datos);
            return BitConverter.ToString(datos).Replace("-", "").ToUpper();
        }
        catch
        {
            return "";
        }
    }
    
    /// <summary>
    /// Rebuilds the expected key from this machine's code. Trimming and uppercasing the input lets
    /// keys typed in lowercase or with surrounding spaces match.
    /// </summary>
    public static bool ValidarContraclave(string contraclave)
    {
        if (string.IsNullOrEmpty(contraclave))
            return false;
        
        string codigoEquipo = ObtenerCodigoEquipo();
        string contrclaveCorrecta = GenerarContraclave(codigoEquipo);
        return contraclave.Trim().ToUpper() == contrclaveCorrecta;
    }
    
    /// <summary>
    /// Verifica la licencia completa (contraclave + hash de verificación)
    /// </summary>
    public static bool EstaActivado()
    {
        try
        {
            // No license file simply means not activated.
            if (!File.Exists(RutaLicencia))
                return false;
            
            string contenidoCifrado = File.ReadAllText(RutaLicencia);
            string contenidoCompleto = DescifrarLicencia(contenidoCifrado);
            
            // Activar writes exactly two lines, the key and then the hash.
            var lineas = contenidoCompleto.Split('\n');
            if (lineas.Length < 2)
                return false;
            
            string contraclaveAlmacenada = lineas[0].Trim();
            string hashAlmacenado = lineas[1].Trim();
            // The hash includes the current machine code, so a file copied from another machine
            // fails here before the key itself is checked.
            string hashActual = CalcularHashVerificacion(contraclaveAlmacenada);
            
            if (hashAlmacenado != hashActual)
                return false;
            
            return ValidarContraclave(contraclaveAlmacenada);
        }
        catch
        {
            // Read errors, bad Base64 and damaged content all count as not activated.
            return false;
        }
    }
    
    /// <summary>
    /// Devuelve días restantes de prueba para control de activación
    /// </summary>
    public static int ObtenerDiasRestantesPrueba()
    {
        // -1 marks an activated copy, kept apart from 0, which means the trial is over.
        if (EstaActivado())
            return -1;
        
        try
        {
            string rutaTrial = Path.Combine(Path.GetDirectoryName(RutaLicencia)!, "trial.dat");
            DateTime fechaInicioPrueba;
            
            if (File.Exists(rutaTrial))
            {
                string fechaCifrada = File.ReadAllText(rutaTrial);
                // A date that cannot be parsed throws and ends in the catch, which returns 0.
                fechaInicioPrueba = DateTime.Parse(DescifrarFecha(fechaCifrada));
            }
            else
            {
                // The first call creates the file with today's date, so the trial starts at the
                // first query.
                fechaInicioPrueba = DateTime.Today;
                Directory.CreateDirectory(Path.GetDirectoryName(rutaTrial)!);
                File.WriteAllText(rutaTrial, CifrarFecha(fechaInicioPrueba.ToString("yyyy-MM-dd")));
            }
            
            int diasUsados = (DateTime.Today - fechaInicioPrueba).Days;
            // A trial that started 9 days ago gives 15 - 9 = 6 days. From day 15 onwards Math.Max
            // holds the result at 0.
            int diasRestantes = 15 - diasUsados;
            
            return Math.Max(0, diasRestantes);
        }
        catch
        {
            return 0;
        }
    }
    
    /// <summary>
    /// Activa el sistema con la contraclave (contraclave y hash separados por salto de línea)
    /// </summary>
    public static bool Activar(string contraclave)
    {
        // An invalid key returns false before anything is written.
        if (!ValidarContraclave(contraclave))
            return false;
        
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RutaLicencia)!);
            // Stores the normalized form, matching what ValidarContraclave compares.
            string contraclEquipo = contraclave.Trim().ToUpper();
            string hash = CalcularHashVerificacion(contraclEquipo);
            string contenidoCompleto = contraclEquipo + "\n" + hash;
            File.WriteAllText(RutaLicencia, CifrarLicencia(contenidoCompleto));
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ==========================================
    // MÉTODOS PRIVADOS
    // ==========================================
    
    private static string CalcularHashVerificacion(string contraclave)
    {
        // Combines the key, this machine's code and a fixed salt; EstaActivado recomputes the hash
        // and compares it exactly.
        string datos = contraclave + "|" + ObtenerCodigoEquipo() + "|<SAL_VERIFICACION>";
        using var sha256 = SHA256.Create();
        byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(datos));
        return BitConverter.ToString(hash, 0, 8).Replace("-", "");
    }
    
    /// <summary>
    /// XOR with a repeating key, then Base64. Because XOR undoes itself, DescifrarFecha is the
    /// exact inverse.
    /// </summary>
    private static string CifrarFecha(string fecha)
    {
        byte[] datos = Encoding.UTF8.GetBytes(fecha);
        byte[] clave = Encoding.UTF8.GetBytes("<CLAVE_FECHA>");
        for (int i = 0; i < datos.Length; i++)
            datos[i] ^= clave[i % clave.Length];
        return Convert.ToBase64String(datos);
    }
    
    private static string DescifrarFecha(string cifrado)
    {
        byte[] datos = Convert.FromBase64String(cifrado);
        byte[] clave = Encoding.UTF8.GetBytes("<CLAVE_FECHA>");
        for (int i = 0; i < datos.Length; i++)
            datos[i] ^= clave[i % clave.Length];
        return Encoding.UTF8.GetString(datos);
    }
    
    /// <summary>
    /// Each byte is XORed and then shifted by 13 modulo 256; after the XOR, 0xF8 becomes 0x105,
    /// which wraps to 0x05.
    /// </summary>
    private static string CifrarLicencia(string contenido)
    {
        byte[] datos = Encoding.UTF8.GetBytes(contenido);
        byte[] clave = Encoding.UTF8.GetBytes("<CLAVE_LICENCIA>");
        for (int i = 0; i < datos.Length; i++)
        {
            datos[i] ^= clave[i % clave.Length];
            datos[i] = (byte)((datos[i] + 13) % 256);
        }
        return Convert.ToBase64String(datos);
    }
    
    private static string DescifrarLicencia(string cifrado)
    {
        byte[] datos = Convert.FromBase64String(cifrado);
        byte[] clave = Encoding.UTF8.GetBytes("<CLAVE_LICENCIA>");
        for (int i = 0; i < datos.Length; i++)
        {
            // Undoes the steps in reverse order: 0x05 - 13 + 256 = 248 = 0xF8, then the XOR.
            // Adding 256 keeps the value non-negative before the modulo.
            datos[i] = (byte)((datos[i] - 13 + 256) % 256);
            datos[i] ^= clave[i % clave.Length];
        }
        return Encoding.UTF8.GetString(datos);
    }
}
