using System.Globalization;
using System.Text;
using ExcelDataReader;
using POS_Sistema.Models;

namespace POS_Sistema.Services
{
    /// <summary>
    /// Lee artículos de un CSV o de un libro Excel con las columnas CODIGO, DESCRIPCION, TIPO_IVA
    /// (0 a 3, como Articulo.TipoIva), PRECIO (sin IVA) y, si la fila la trae, una quinta columna
    /// con el Id de la familia. La cabecera y las filas no válidas se saltan; no escribe nada en la
    /// base de datos.
    /// </summary>
    public class ImportadorArticulos
    {
        public List<Articulo> ImportarDesdeCSV(string rutaArchivo, char separador)
        {
            var bytes = File.ReadAllBytes(rutaArchivo);
            string texto;
            try
            {
                texto = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
            }
            catch (DecoderFallbackException)
            {
                // Excel en español guarda los CSV en Windows-1252.
                texto = Encoding.GetEncoding(1252).GetString(bytes);
            }
            var lineas = texto.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            return Convertir(lineas.Select(l => ParsearLineaCSV(l, separador)));
        }

        /// <summary>
        /// Lee la primera hoja del libro (.xlsx, y también .xls).
        /// </summary>
        public List<Articulo> ImportarDesdeExcel(string rutaArchivo)
        {
            var filas = new List<string[]>();
            using (var stream = File.Open(rutaArchivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                while (reader.Read())
                {
                    filas.Add(Enumerable.Range(0, reader.FieldCount)
                        .Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture) ?? "")
                        .ToArray());
                }
            }
            return Convertir(filas);
        }

        public void GenerarPlantillaCSV(string rutaArchivo)
        {
            File.WriteAllText(rutaArchivo,
                "CODIGO;DESCRIPCION;TIPO_IVA;PRECIO\r\nART001;Producto ejemplo;3;10.50\r\n",
                new UTF8Encoding(true));
        }

        private static List<Articulo> Convertir(IEnumerable<IList<string>> filas)
        {
            var articulos = new List<Articulo>();
            foreach (var campos in filas)
            {
                if (campos.Count < 4) continue;
                string codigo = campos[0].Trim();
                string descripcion = campos[1].Trim();
                if (codigo == "" || descripcion == "" || codigo.Equals("CODIGO", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!int.TryParse(campos[2].Trim(), out int tipoIva) || tipoIva < 0 || tipoIva > 3)
                    continue;
                if (!double.TryParse(NormalizarNumero(campos[3]), NumberStyles.Float, CultureInfo.InvariantCulture, out double precio) || precio < 0)
                    continue;

                var articulo = new Articulo { Codigo = codigo, Descripcion = descripcion, TipoIva = tipoIva, Precio = precio };
                if (campos.Count > 4 && int.TryParse(campos[4].Trim(), out int familiaId))
                    articulo.FamiliaId = familiaId;
                articulos.Add(articulo);
            }
            return articulos;
        }

        /// <summary>
        /// Acepta "10.50" y también la coma decimal española: "10,50" y "1.234,56".
        /// </summary>
        private static string NormalizarNumero(string valor)
        {
            valor = valor.Trim();
            return valor.Contains(',') ? valor.Replace(".", "").Replace(',', '.') : valor;
        }

        /// <summary>
        /// Separa una línea respetando los campos entre comillas ("a;b" es un solo campo y ""
        /// dentro de comillas es una comilla).
        /// </summary>
        private static List<string> ParsearLineaCSV(string linea, char separador)
        {
            var campos = new List<string>();
            var actual = new StringBuilder();
            bool enComillas = false;
            for (int i = 0; i < linea.Length; i++)
            {
                char c = linea[i];
                if (c == '"')
                {
                    if (enComillas && i + 1 < linea.Length && linea[i + 1] == '"') { actual.Append('"'); i++; }
                    else enComillas = !enComillas;
                }
                else if (c == separador && !enComillas)
                {
                    campos.Add(actual.ToString());
                    actual.Clear();
                }
                else actual.Append(c);
            }
            campos.Add(actual.ToString());
            return campos;
        }
    }
}
