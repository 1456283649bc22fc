/*
 * Returns a text that identifies the processor. It uses selected fields from the first block of
 * /proc/cpuinfo joined with "|", or else the PROCESSOR_IDENTIFIER variable, or else a fixed string
 * of zeros; any exception also yields the zeros.
 */
using System.IO;

namespace POS_Sistema.Helpers;

public static partial class LicenciaHelper
{
    /// <summary>
    /// Identificador del procesador leído del sistema (en Linux, /proc/cpuinfo)
    /// </summary>
    private static string ObtenerCpuId()
    {
        try
        {
            if (File.Exists("/proc/cpuinfo"))
            {
                var campos = new[] { "vendor_id", "cpu family", "model", "stepping", "model name", "Serial", "CPU implementer", "CPU part" };
                // TakeWhile stops at the first blank line, so only the first processor's block is
                // read, and splitting at the first colon keeps any colons inside a value.
                var valores = File.ReadLines("/proc/cpuinfo")
                    .TakeWhile(l => l.Trim().Length > 0)
                    .Select(l => l.Split(new[] { ':' }, 2))
                    .Where(p => p.Length == 2 && campos.Contains(p[0].Trim()))
                    .Select(p => p[1].Trim());
                string id = string.Join("|", valores);
                if (id.Length > 0)
                    return id;
            }

            string? identificador = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
            if (!string.IsNullOrEmpty(identificador))
                return identificador!;
        }
        catch { }
        return "0000000000000000";
    }
}
