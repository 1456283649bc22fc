/*
 * Tests ImportadorArticulos, which reads articles from CSV and .xlsx files, together with
 * ArticuloRepository.ImportarArticulos, which stores them. Each instance creates its own temporary
 * folder in the constructor and deletes it in Dispose, and Fichero writes input files there. The
 * cases cover both delimiters, quoted fields and decimal formats, skipping of bad rows, the
 * template round trip, updating an existing code and a small workbook built by hand.
 */
using System.IO.Compression;
using System.Text;
using POS_Sistema.Data;
using POS_Sistema.Services;

namespace POS_Sistema.Tests;

public class ImportadorArticulosTests : BaseDatosTemporal
{
    /// <summary>
    /// A new GUID per instance keeps the folders of different tests apart.
    /// </summary>
    private readonly string _carpeta = Path.Combine(Path.GetTempPath(), $"pos_import_{Guid.NewGuid():N}");

    public ImportadorArticulosTests() => Directory.CreateDirectory(_carpeta);

    public override void Dispose()
    {
        // Base cleanup runs first, and a failure to delete the folder is ignored so that it cannot
        // fail the test.
        base.Dispose();
        try { Directory.Delete(_carpeta, true); } catch { }
    }

    private string Fichero(string nombre, string contenido, Encoding? codificacion = null)
    {
        string ruta = Path.Combine(_carpeta, nombre);
        // Without an explicit encoding the file is written as UTF-8 without a byte order mark.
        File.WriteAllText(ruta, contenido, codificacion ?? new UTF8Encoding(false));
        return ruta;
    }

    [Fact]
    public void ImportarDesdeCSV_LeeConPuntoYComaYConComa()
    {
        var importador = new ImportadorArticulos();

        var conPuntoYComa = importador.ImportarDesdeCSV(Fichero("pc.csv",
            "CODIGO;DESCRIPCION;TIPO_IVA;PRECIO;FAMILIA\r\nL1;Leche 1L;1;0,95;4\r\nA1;\"Aceite; oliva\";2;1.234,50\r\n"), ';');
        var conComa = importador.ImportarDesdeCSV(Fichero("c.csv",
            "CODIGO,DESCRIPCION,TIPO_IVA,PRECIO\nT1,\"Tomate, pera\",3,\"1,99\"\n"), ',');

        Assert.Equal(new[] { ("L1", "Leche 1L", 1, 0.95, (int?)4), ("A1", "Aceite; oliva", 2, 1234.5, null) },
            conPuntoYComa.Select(a => (a.Codigo, a.Descripcion, a.TipoIva, a.Precio, a.FamiliaId)));
        var tomate = Assert.Single(conComa);
        Assert.Equal(("T1", "Tomate, pera", 3, 1.99), (tomate.Codigo, tomate.Descripcion, tomate.TipoIva, tomate.Precio));
    }

    [Fact]
    public void ImportarDesdeCSV_SaltaLasFilasNoValidas()
    {
        // Each row before OK1 breaks one rule: a non-numeric price, an empty code, an empty
        // description, IVA type 7, a negative price, too few columns, or a blank line. Only OK1,
        // with IVA type 0, survives.
        string ruta = Fichero("malas.csv",
            "CODIGO;DESCRIPCION;TIPO_IVA;PRECIO\n" +
            "B1;Sin precio;3;abc\n" +
            ";Sin código;3;1\n" +
            "B2;;3;1\n" +
            "B3;IVA inexistente;7;1\n" +
            "B4;Precio negativo;3;-2\n" +
            "B5;Pocas columnas;3\n" +
            "\n" +
            "OK1;Galletas ñandú;0;2\n", Encoding.GetEncoding(1252));

        var articulos = new ImportadorArticulos().ImportarDesdeCSV(ruta, ';');

        var valido = Assert.Single(articulos);
        Assert.Equal(("OK1", "Galletas ñandú"), (valido.Codigo, valido.Descripcion));
    }

    [Fact]
    public void GenerarPlantillaCSV_SeImportaComoElArticuloDeEjemplo()
    {
        string ruta = Path.Combine(_carpeta, "plantilla.csv");
        var importador = new ImportadorArticulos();

        importador.GenerarPlantillaCSV(ruta);

        Assert.StartsWith("CODIGO;DESCRIPCION;TIPO_IVA;PRECIO", File.ReadAllLines(ruta)[0]);
        // The template holds the header and one example row, ART001 with IVA type 3 and price
        // 10.5, which imports cleanly.
        var ejemplo = Assert.Single(importador.ImportarDesdeCSV(ruta, ';'));
        Assert.Equal(("ART001", 3, 10.5), (ejemplo.Codigo, ejemplo.TipoIva, ejemplo.Precio));
    }

    [Fact]
    public void ImportarArticulos_SobreUnCodigoExistente_ConservaExistenciasMinimoYFamilia()
    {
        var familia = new Models.Familia { Codigo = "LAC", Nombre = "Lácteos" };
        familia.Id = new FamiliaRepository().Insertar(familia);
        var existente = CrearArticulo("MART01", 2, 10);
        existente.StockMinimo = 3;
        existente.FamiliaId = familia.Id;
        // The minimum and the family are stored before the import, so the checks below can show
        // that they survive it.
        new ArticuloRepository().Actualizar(existente);

        var filas = new ImportadorArticulos().ImportarDesdeCSV(Fichero("precios.csv",
            "CODIGO;DESCRIPCION;TIPO_IVA;PRECIO\nMART01;Martillo grande;3;2,75\n"), ';');
        var resultado = new ArticuloRepository().ImportarArticulos(filas);

        // The row updates the existing code and is counted in the second place; nothing is counted
        // as new.
        Assert.Equal((0, 1, 0), resultado);
        var guardado = new ArticuloRepository().ObtenerPorCodigo("MART01")!;
        Assert.Equal(("Martillo grande", 2.75), (guardado.Descripcion, guardado.Precio));
        Assert.Equal((10d, 3d, (int?)familia.Id), (guardado.Existencias, guardado.StockMinimo, guardado.FamiliaId));
    }

    [Fact]
    public void ImportarDesdeExcel_LeeLaPrimeraHojaYSeGuardaConImportarArticulos()
    {
        // Un .xlsx mínimo: libro con una hoja de celdas numéricas y de texto en línea.
        string Celda(string r, object v) => v is string s
            ? $"<c r=\"{r}\" t=\"inlineStr\"><is><t>{s}</t></is></c>"
            : $"<c r=\"{r}\"><v>{Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)}</v></c>";
        var filas = new[]
        {
            new object[] { "CODIGO", "DESCRIPCION", "TIPO_IVA", "PRECIO" },
            new object[] { "X1", "Queso curado", 1, 12.5 },
            new object[] { "X2", "Fila mala", "x", 1 }
        };
        // Each row gets r = index + 1, and each cell gets a reference such as B2 built from
        // "ABCD"[j], which allows at most four columns per row.
        string hoja = string.Concat(filas.Select((f, i) => $"<row r=\"{i + 1}\">" +
            string.Concat(f.Select((v, j) => Celda($"{"ABCD"[j]}{i + 1}", v))) + "</row>"));
        const string ns = "http://schemas.openxmlformats.org/";
        string dir = Path.Combine(_carpeta, "xlsx");
        Directory.CreateDirectory(Path.Combine(dir, "_rels"));
        Directory.CreateDirectory(Path.Combine(dir, "xl", "_rels"));
        Directory.CreateDirectory(Path.Combine(dir, "xl", "worksheets"));
        // The package is written as five parts: content types, root relationships pointing to
        // workbook.xml, the workbook listing one sheet, its relationships to sheet1.xml, and the
        // sheet data.
        File.WriteAllText(Path.Combine(dir, "[Content_Types].xml"), $"<Types xmlns=\"{ns}package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
        File.WriteAllText(Path.Combine(dir, "_rels", ".rels"), $"<Relationships xmlns=\"{ns}package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{ns}officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
        File.WriteAllText(Path.Combine(dir, "xl", "workbook.xml"), $"<workbook xmlns=\"{ns}spreadsheetml/2006/main\" xmlns:r=\"{ns}officeDocument/2006/relationships\"><sheets><sheet name=\"Articulos\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        File.WriteAllText(Path.Combine(dir, "xl", "_rels", "workbook.xml.rels"), $"<Relationships xmlns=\"{ns}package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{ns}officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
        File.WriteAllText(Path.Combine(dir, "xl", "worksheets", "sheet1.xml"), $"<worksheet xmlns=\"{ns}spreadsheetml/2006/main\"><sheetData>{hoja}</sheetData></worksheet>");
        string libro = Path.Combine(_carpeta, "articulos.xlsx");
        // Zipping the folder gives entry names relative to dir, matching the part paths declared
        // above.
        ZipFile.CreateFromDirectory(dir, libro);

        var articulos = new ImportadorArticulos().ImportarDesdeExcel(libro);
        var resultado = new ArticuloRepository().ImportarArticulos(articulos);

        // Only X1 is imported as new; the X2 row, with "x" as its IVA type, adds to no count.
        Assert.Equal((1, 0, 0), resultado);
        var queso = new ArticuloRepository().ObtenerPorCodigo("X1")!;
        Assert.Equal(("Queso curado", 1, 12.5), (queso.Descripcion, queso.TipoIva, queso.Precio));
    }
}
