/*
 * Creates and upgrades the local SQLite database for the point-of-sale program, which covers
 * company settings, product families, articles, customers, sales tickets and their lines, stock
 * tables and electronic-invoicing records. InicializarBaseDatos ensures the folder exists, opens
 * one connection and passes it to every table-creation helper, then to EsquemaMigraciones-style
 * column additions in EjecutarMigraciones. Every statement is written to be re-runnable: tables
 * and indexes use IF NOT EXISTS, columns are added only when absent or inside try/catch, and the
 * default customer uses INSERT OR IGNORE. The only shared state is the static database path, which
 * all connection strings and the existence check read.
 */
using Microsoft.Data.Sqlite;

namespace POS_Sistema.Data
{
    /// <summary>
    /// Static holder for the database location plus the schema setup; it keeps no open connection,
    /// so each call to InicializarBaseDatos opens and disposes its own.
    /// </summary>
    public class DatabaseConfig
    {
        /// <summary>
        /// Defaults to the per-user local application data folder, e.g.
        /// &lt;LocalAppData&gt;/POS_Sistema/pos_database.db; the POS_Sistema subfolder may not
        /// exist yet, which is why initialisation creates it.
        /// </summary>
        private static string _rutaBaseDatos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "POS_Sistema", "pos_database.db");

        /// <summary>
        /// Writable so the location can be redirected; set it before InicializarBaseDatos, because
        /// the connection string and ExisteBaseDatos read the field at call time and an earlier
        /// database is not moved.
        /// </summary>
        public static string RutaBaseDatos
        {
            get => _rutaBaseDatos;
            set => _rutaBaseDatos = value;
        }

        /// <summary>
        /// Recomputed on every read, so it always reflects the current path, e.g. "Data
        /// Source=C:\Users\x\AppData\Local\POS_Sistema\pos_database.db".
        /// </summary>
        public static string ConnectionString => $"Data Source={_rutaBaseDatos}";

        /// <summary>
        /// Safe to call at every start-up: on a new file it builds the full schema, on an existing
        /// one the IF NOT EXISTS statements do nothing and only missing columns are added.
        /// </summary>
        public static void InicializarBaseDatos()
        {
            // Crear directorio si no existe
            var directorio = Path.GetDirectoryName(_rutaBaseDatos);
            // SQLite can create the database file but not its parent folders, so the directory
            // must exist before Open; a bare file name gives an empty directory and is skipped.
            if (!string.IsNullOrEmpty(directorio) && !Directory.Exists(directorio))
            {
                Directory.CreateDirectory(directorio);
            }

            // Opening with a plain Data Source creates the file when it is missing, so after this
            // line ExisteBaseDatos returns true for this path.
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();

            // Crear tablas
            CrearTablaEmpresa(connection);
            // Familias is created before Articulos and Clientes before Ventas, matching the order
            // in which the foreign keys point at them.
            CrearTablaFamilias(connection);
            CrearTablaArticulos(connection);
            CrearTablaClientes(connection);
            CrearTablaVentas(connection);
            CrearTablaLineasVenta(connection);
            CrearTablasInventarioSiNoExisten(connection);
            
            // Tablas VeriFactu
            CrearTablaConfiguracionVeriFactu(connection);
            // Migrations run last because they ALTER tables that the calls above must already have
            // created; on a missing table the ALTER would fail and be silently skipped.
            CrearTablaRegistrosFacturacion(connection);
            
            // Ejecutar migraciones para bases de datos existentes
            EjecutarMigraciones(connection);
        }

        /// <summary>
        /// Adds columns that newer code expects to tables that may have been created by an older
        /// schema; columns already in a CREATE statement are found by the check and left alone,
        /// while the rest are added on new databases too.
        /// </summary>
        private static void EjecutarMigraciones(SqliteConnection connection)
        {
            // Migración: Añadir campos VeriFactu si no existen
            AgregarColumnaSiNoExiste(connection, "ConfiguracionVeriFactu", "PasswordCertificado", "TEXT");
            
            // Migración: Añadir campos adicionales a RegistrosFacturacion
            AgregarColumnaSiNoExiste(connection, "RegistrosFacturacion", "FechaRemision", "TEXT");
            // These response and XML columns already appear in the CREATE of RegistrosFacturacion,
            // so they are only added for databases created before they were part of that
            // statement.
            AgregarColumnaSiNoExiste(connection, "RegistrosFacturacion", "CodigoRespuestaAEAT", "TEXT");
            AgregarColumnaSiNoExiste(connection, "RegistrosFacturacion", "CodigoCSV", "TEXT");
            AgregarColumnaSiNoExiste(connection, "RegistrosFacturacion", "MensajeError", "TEXT");
            AgregarColumnaSiNoExiste(connection, "RegistrosFacturacion", "XmlRespuestaAEAT", "TEXT");
            AgregarColumnaSiNoExiste(connection, "RegistrosFacturacion", "XmlGenerado", "TEXT");
            
            // Migración: Añadir campos de rectificativas VeriFactu v1.0 a RegistrosFacturacion
            AgregarColumnaSiNoExiste(connection, "RegistrosFacturacion", "TipoRectificativa", "TEXT");
            // The rectified-invoice fields and DesgloseIvaJson are not in the CREATE statement, so
            // even a fresh database gets them only through these calls.
            AgregarColumnaSiNoExiste(connection, "RegistrosFacturacion", "NifFacturaRectificada", "TEXT");
            AgregarColumnaSiNoExiste(connection, "RegistrosFacturacion", "NumSerieFacturaRectificada", "TEXT");
            AgregarColumnaSiNoExiste(connection, "RegistrosFacturacion", "FechaFacturaRectificada", "TEXT");
            AgregarColumnaSiNoExiste(connection, "RegistrosFacturacion", "DesgloseIvaJson", "TEXT");
            
            // Migración: Añadir campos de control de inventario a Articulos
            AgregarColumnaSiNoExiste(connection, "Articulos", "Existencias", "REAL DEFAULT 0");
            // With ADD COLUMN plus DEFAULT 0, SQLite gives every existing article a stock and
            // minimum of 0 rather than NULL.
            AgregarColumnaSiNoExiste(connection, "Articulos", "StockMinimo", "REAL DEFAULT 0");
            
            // Crear nuevas tablas de inventario si no existen
            CrearTablasInventarioSiNoExisten(connection);
            
            // Migración: Añadir campos de configuración FTP y Backup a Empresa
            AgregarColumnaSiNoExiste(connection, "Empresa", "FtpServidor", "TEXT");
            // The FTP and backup settings live only in these migrations; existing company rows
            // receive the defaults, e.g. port 21, remote path '/', hour '03:00' and backup off
            // (0).
            AgregarColumnaSiNoExiste(connection, "Empresa", "FtpPuerto", "INTEGER DEFAULT 21");
            AgregarColumnaSiNoExiste(connection, "Empresa", "FtpUsuario", "TEXT");
            AgregarColumnaSiNoExiste(connection, "Empresa", "FtpPassword", "TEXT");
            AgregarColumnaSiNoExiste(connection, "Empresa", "FtpRutaRemota", "TEXT DEFAULT '/'");
            AgregarColumnaSiNoExiste(connection, "Empresa", "BackupHora", "TEXT DEFAULT '03:00'");
            AgregarColumnaSiNoExiste(connection, "Empresa", "BackupActivo", "INTEGER DEFAULT 0");
            AgregarColumnaSiNoExiste(connection, "Empresa", "UltimoBackup", "TEXT");
        }

        /// <summary>
        /// Creates suppliers, goods receipts with their lines, and stock adjustments; being all IF
        /// NOT EXISTS it can run both from initialisation and again from the migrations without
        /// effect the second time.
        /// </summary>
        private static void CrearTablasInventarioSiNoExisten(SqliteConnection connection)
        {
            // Tabla de Proveedores
            using (var cmd = new SqliteCommand(@"
            CREATE TABLE IF NOT EXISTS Proveedores (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CifNif TEXT NOT NULL,
                Nombre TEXT NOT NULL,
                Direccion TEXT,
                Localidad TEXT,
                Provincia TEXT,
                CodigoPostal TEXT,
                Telefono TEXT,
                Email TEXT,
                PersonaContacto TEXT,
                Observaciones TEXT,
                Activo INTEGER DEFAULT 1,
                FechaCreacion TEXT DEFAULT CURRENT_TIMESTAMP,
                FechaModificacion TEXT DEFAULT CURRENT_TIMESTAMP
            )", connection))
            {
                // Suppliers must exist as a table for the receipts below to reference them by
                // ProveedorId.
                cmd.ExecuteNonQuery();
            }

            // Tabla de Entradas de Mercancía
            using (var cmd = new SqliteCommand(@"
            CREATE TABLE IF NOT EXISTS EntradasMercancia (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                NumeroEntrada TEXT NOT NULL UNIQUE,
                Fecha TEXT NOT NULL,
                ProveedorId INTEGER NOT NULL,
                ProveedorNombre TEXT,
                NumeroAlbaran TEXT,
                BaseImponible REAL DEFAULT 0,
                TotalIva REAL DEFAULT 0,
                Total REAL DEFAULT 0,
                Estado INTEGER DEFAULT 0,
                Observaciones TEXT,
                FechaCreacion TEXT DEFAULT CURRENT_TIMESTAMP,
                FechaModificacion TEXT DEFAULT CURRENT_TIMESTAMP,
                FOREIGN KEY (ProveedorId) REFERENCES Proveedores(Id)
            )", connection))
            {
                // NumeroEntrada is UNIQUE, so inserting two receipts with the same number fails
                // with a constraint error; ProveedorNombre is stored beside the id so the name
                // survives on the receipt itself.
                cmd.ExecuteNonQuery();
            }

            // Tabla de Líneas de Entrada de Mercancía
            using (var cmd = new SqliteCommand(@"
            CREATE TABLE IF NOT EXISTS LineasEntradaMercancia (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                EntradaId INTEGER NOT NULL,
                ArticuloId INTEGER NOT NULL,
                CodigoArticulo TEXT NOT NULL,
                Descripcion TEXT NOT NULL,
                Cantidad REAL DEFAULT 0,
                PrecioUnitario REAL DEFAULT 0,
                PorcentajeDescuento REAL DEFAULT 0,
                TipoIva INTEGER DEFAULT 3,
                FOREIGN KEY (EntradaId) REFERENCES EntradasMercancia(Id),
                FOREIGN KEY (ArticuloId) REFERENCES Articulos(Id)
            )", connection))
            {
                // Each line keeps the article code and description as copied text alongside
                // ArticuloId, and TipoIva defaults to 3 like Articulos and LineasVenta.
                cmd.ExecuteNonQuery();
            }

            // Tabla de Ajustes de Inventario
            using (var cmd = new SqliteCommand(@"
            CREATE TABLE IF NOT EXISTS AjustesInventario (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ArticuloId INTEGER NOT NULL,
                ArticuloCodigo TEXT NOT NULL,
                ArticuloDescripcion TEXT NOT NULL,
                CantidadAnterior REAL NOT NULL,
                CantidadNueva REAL NOT NULL,
                TipoAjuste INTEGER DEFAULT 0,
                Motivo TEXT,
                Usuario TEXT DEFAULT 'Sistema',
                FechaAjuste TEXT DEFAULT CURRENT_TIMESTAMP,
                FOREIGN KEY (ArticuloId) REFERENCES Articulos(Id)
            )", connection))
            {
                // An adjustment records both the quantity before and after, e.g. 10 to 7, and
                // defaults the user to 'Sistema' when none is given.
                cmd.ExecuteNonQuery();
            }
        }

        private static void AgregarColumnaSiNoExiste(SqliteConnection connection, string tabla, string columna, string tipo)
        {
            // Any exception is discarded here, so the caller goes on with the remaining migrations
            // whether or not this column was added.
            try
            {
                // Verificar si la columna existe
                using (var checkCmd = new SqliteCommand($@"
                    PRAGMA table_info({tabla})", connection))
                using (var reader = checkCmd.ExecuteReader())
                {
                    bool columnaExiste = false;
                    while (reader.Read())
                    {
                        // Compared case-insensitively because SQLite treats identifiers that way,
                        // e.g. "existencias" already counts as Existencias.
                        string nombreColumna = reader.GetString(1);
                        if (nombreColumna.Equals(columna, StringComparison.OrdinalIgnoreCase))
                        {
                            columnaExiste = true;
                            break;
                        }
                    }
                    reader.Close();

                    // Only reached after scanning, so at most one ALTER runs per call; a second
                    // call for the same column finds it and does nothing.
                    if (!columnaExiste)
                    {
                        using (var alterCmd = new SqliteCommand($@"
                            ALTER TABLE {tabla} ADD COLUMN {columna} {tipo}", connection))
                        {
                            alterCmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch
            {
                // Ignorar errores de migración (la columna probablemente ya existe)
            }
        }

        /// <summary>
        /// Holds the company record used for tickets, printers and the terminal number; later
        /// migrations add FTP and backup fields to this table.
        /// </summary>
        private static void CrearTablaEmpresa(SqliteConnection connection)
        {
            using var command = new SqliteCommand(@"
            CREATE TABLE IF NOT EXISTS Empresa (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CIF TEXT NOT NULL,
                Nombre TEXT NOT NULL,
                Direccion TEXT,
                Localidad TEXT,
                Provincia TEXT,
                CodigoPostal TEXT,
                Telefono TEXT,
                CorreoElectronico TEXT,
                ImpresoraTickets TEXT,
                ImpresoraInformes TEXT,
                NumeroTerminal INTEGER DEFAULT 1,
                FechaCreacion TEXT DEFAULT CURRENT_TIMESTAMP,
                FechaModificacion TEXT DEFAULT CURRENT_TIMESTAMP
            )", connection);
            // On a new file this creates the table with NumeroTerminal already present.
            command.ExecuteNonQuery();

            // Migración: Añadir campo NumeroTerminal si no existe
            try
            {
                // Always attempted: on tables that already have NumeroTerminal, including every
                // freshly created one, SQLite rejects the duplicate column and the empty catch
                // absorbs it; older tables receive it with value 1 on existing rows.
                using var alterCmd = new SqliteCommand(@"
                    ALTER TABLE Empresa ADD COLUMN NumeroTerminal INTEGER DEFAULT 1", connection);
                alterCmd.ExecuteNonQuery();
            }
            catch { }
        }

        /// <summary>
        /// Codigo is UNIQUE, so each family code can appear once; ColorHex defaults to a hex colour
        /// string and Activa to 1.
        /// </summary>
        private static void CrearTablaFamilias(SqliteConnection connection)
        {
            using var command = new SqliteCommand(@"
            CREATE TABLE IF NOT EXISTS Familias (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Codigo TEXT NOT NULL UNIQUE,
                Nombre TEXT NOT NULL,
                Descripcion TEXT,
                Orden INTEGER DEFAULT 1,
                ColorHex TEXT DEFAULT '#3498DB',
                Activa INTEGER DEFAULT 1,
                FechaCreacion TEXT DEFAULT CURRENT_TIMESTAMP,
                FechaModificacion TEXT DEFAULT CURRENT_TIMESTAMP
            )", connection);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Articles reference a family through FamiliaId; the Codigo UNIQUE constraint rejects a
        /// second article with the same code.
        /// </summary>
        private static void CrearTablaArticulos(SqliteConnection connection)
        {
            using var command = new SqliteCommand(@"
            CREATE TABLE IF NOT EXISTS Articulos (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Codigo TEXT NOT NULL UNIQUE,
                Descripcion TEXT NOT NULL,
                FamiliaId INTEGER,
                TipoIva INTEGER DEFAULT 3,
                Precio REAL DEFAULT 0,
                FechaCreacion TEXT DEFAULT CURRENT_TIMESTAMP,
                FechaModificacion TEXT DEFAULT CURRENT_TIMESTAMP,
                FOREIGN KEY (FamiliaId) REFERENCES Familias(Id)
            )", connection);
            command.ExecuteNonQuery();

            // Indexes use IF NOT EXISTS so repeated initialisation does not fail on an existing
            // index.
            using var indexCommand = new SqliteCommand(@"
            CREATE INDEX IF NOT EXISTS idx_articulos_codigo ON Articulos(Codigo)", connection);
            indexCommand.ExecuteNonQuery();

            // Añadir columna FamiliaId si no existe (para migración de BD existentes)
            try
            {
                // For articles tables created before FamiliaId existed; SQLite allows a REFERENCES
                // clause in ADD COLUMN here because the new column's default is NULL, and on
                // current tables the duplicate-column error is absorbed.
                using var alterCommand = new SqliteCommand(@"
                ALTER TABLE Articulos ADD COLUMN FamiliaId INTEGER REFERENCES Familias(Id)", connection);
                alterCommand.ExecuteNonQuery();
            }
            catch { /* La columna ya existe */ }

            // Created after the ALTER so the FamiliaId column is guaranteed to exist on older
            // databases before it is indexed.
            using var indexFamilia = new SqliteCommand(@"
            CREATE INDEX IF NOT EXISTS idx_articulos_familia ON Articulos(FamiliaId)", connection);
            indexFamilia.ExecuteNonQuery();
        }

        /// <summary>
        /// Customers keyed by a unique Codigo; sales point at them through ClienteId.
        /// </summary>
        private static void CrearTablaClientes(SqliteConnection connection)
        {
            using var command = new SqliteCommand(@"
            CREATE TABLE IF NOT EXISTS Clientes (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Codigo TEXT NOT NULL UNIQUE,
                Nombre TEXT NOT NULL,
                NIF TEXT,
                Direccion TEXT,
                Poblacion TEXT,
                CodigoPostal TEXT,
                Provincia TEXT,
                Telefono TEXT,
                Email TEXT,
                Observaciones TEXT,
                Activo INTEGER DEFAULT 1,
                FechaCreacion TEXT DEFAULT CURRENT_TIMESTAMP,
                FechaModificacion TEXT DEFAULT CURRENT_TIMESTAMP
            )", connection);
            command.ExecuteNonQuery();

            using var indexCommand = new SqliteCommand(@"
            CREATE INDEX IF NOT EXISTS idx_clientes_codigo ON Clientes(Codigo)", connection);
            indexCommand.ExecuteNonQuery();

            // Insertar cliente CONTADO por defecto
            using var insertCommand = new SqliteCommand(@"
            INSERT OR IGNORE INTO Clientes (Codigo, Nombre, Activo)
            VALUES ('CONTADO', 'Cliente de Contado', 1)", connection);
            // INSERT OR IGNORE relies on the Codigo UNIQUE constraint: the first run inserts the
            // CONTADO row and every later run hits the conflict and inserts nothing, so exactly
            // one such row is kept.
            insertCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Sales tickets, each with a unique NumeroTicket and a terminal number; TicketOriginalId
        /// points back into Ventas itself so a rectifying ticket can reference the one it corrects.
        /// </summary>
        private static void CrearTablaVentas(SqliteConnection connection)
        {
            using var commandVentas = new SqliteCommand(@"
            CREATE TABLE IF NOT EXISTS Ventas (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                NumeroTicket TEXT NOT NULL UNIQUE,
                NumeroTerminal INTEGER NOT NULL DEFAULT 1,
                Fecha TEXT NOT NULL,
                ClienteId INTEGER,
                ClienteNombre TEXT,
                ClienteNIF TEXT,
                TotalBase REAL NOT NULL DEFAULT 0,
                TotalIva REAL NOT NULL DEFAULT 0,
                Total REAL NOT NULL DEFAULT 0,
                FormaPago TEXT DEFAULT 'Efectivo',
                ImporteRecibido REAL DEFAULT 0,
                Cambio REAL DEFAULT 0,
                Anulada INTEGER DEFAULT 0,
                -- Campos para tickets rectificativos (normativa española)
                EsRectificativo INTEGER DEFAULT 0,
                TicketOriginalId INTEGER,
                NumeroTicketOriginal TEXT,
                Rectificado INTEGER DEFAULT 0,
                RectificadoPor TEXT,
                FechaCreacion TEXT DEFAULT CURRENT_TIMESTAMP,
                FOREIGN KEY (ClienteId) REFERENCES Clientes(Id),
                FOREIGN KEY (TicketOriginalId) REFERENCES Ventas(Id)
            )", connection);
            // The CREATE already holds the rectifying-ticket columns, but older tables do not,
            // which is why the migration below runs before any index that needs them.
            commandVentas.ExecuteNonQuery();

            using var indexCommand = new SqliteCommand(@"
            CREATE INDEX IF NOT EXISTS idx_ventas_numero ON Ventas(NumeroTicket)", connection);
            indexCommand.ExecuteNonQuery();

            using var indexFecha = new SqliteCommand(@"
            CREATE INDEX IF NOT EXISTS idx_ventas_fecha ON Ventas(Fecha)", connection);
            indexFecha.ExecuteNonQuery();

            using var indexTerminal = new SqliteCommand(@"
            CREATE INDEX IF NOT EXISTS idx_ventas_terminal ON Ventas(NumeroTerminal)", connection);
            indexTerminal.ExecuteNonQuery();

            // Migración: Añadir campos de rectificativos a tabla existente
            MigrarColumnasRectificativos(connection);

            // Must follow MigrarColumnasRectificativos: on an older Ventas table EsRectificativo
            // exists only after the migration, and indexing a missing column would throw.
            using var indexRectificativo = new SqliteCommand(@"
            CREATE INDEX IF NOT EXISTS idx_ventas_rectificativo ON Ventas(EsRectificativo)", connection);
            indexRectificativo.ExecuteNonQuery();
        }

        /// <summary>
        /// Brings older Ventas tables up to the current column set; EsFactura and NumeroFactura are
        /// not in the CREATE statement, so they are added here on every database, new or old.
        /// </summary>
        private static void MigrarColumnasRectificativos(SqliteConnection connection)
        {
            // Añadir columnas si no existen (para compatibilidad con BD existentes)
            var columnas = new[]
            {
                ("EsRectificativo", "INTEGER DEFAULT 0"),
                ("TicketOriginalId", "INTEGER"),
                ("NumeroTicketOriginal", "TEXT"),
                ("Rectificado", "INTEGER DEFAULT 0"),
                ("RectificadoPor", "TEXT"),
                // Columnas para facturas (documentos tipo F1)
                ("EsFactura", "INTEGER DEFAULT 0"),
                ("NumeroFactura", "TEXT")
            };

            // Each ALTER runs in its own try so one existing column does not stop the rest; e.g.
            // on a new table the first five fail as duplicates and the last two succeed.
            foreach (var (nombre, tipo) in columnas)
            {
                try
                {
                    // Existing sales get the declared defaults, so EsRectificativo and Rectificado
                    // become 0 and the other added columns NULL.
                    using var cmd = new SqliteCommand($"ALTER TABLE Ventas ADD COLUMN {nombre} {tipo}", connection);
                    cmd.ExecuteNonQuery();
                }
                catch
                {
                    // La columna ya existe, ignorar error
                }
            }
        }

        /// <summary>
        /// Ticket lines store copied article code and description plus computed base, VAT and total
        /// amounts, so a line stays readable after the article changes.
        /// </summary>
        private static void CrearTablaLineasVenta(SqliteConnection connection)
        {
            using var command = new SqliteCommand(@"
            CREATE TABLE IF NOT EXISTS LineasVenta (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                VentaId INTEGER NOT NULL,
                ArticuloId INTEGER,
                CodigoArticulo TEXT NOT NULL,
                DescripcionArticulo TEXT NOT NULL,
                Cantidad REAL NOT NULL DEFAULT 1,
                PrecioUnitario REAL NOT NULL DEFAULT 0,
                TipoIva INTEGER DEFAULT 3,
                PorcentajeIva REAL DEFAULT 21,
                Descuento REAL DEFAULT 0,
                ImporteBase REAL NOT NULL DEFAULT 0,
                ImporteIva REAL NOT NULL DEFAULT 0,
                ImporteTotal REAL NOT NULL DEFAULT 0,
                FOREIGN KEY (VentaId) REFERENCES Ventas(Id) ON DELETE CASCADE,
                FOREIGN KEY (ArticuloId) REFERENCES Articulos(Id)
            )", connection);
            // ON DELETE CASCADE removes a ticket's lines together with the ticket when foreign key
            // enforcement is enabled on the connection.
            command.ExecuteNonQuery();

            using var indexCommand = new SqliteCommand(@"
            CREATE INDEX IF NOT EXISTS idx_lineasventa_venta ON LineasVenta(VentaId)", connection);
            indexCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Settings for the invoice-reporting integration; every NOT NULL column has a default, so
        /// a row can be inserted with no values at all.
        /// </summary>
        private static void CrearTablaConfiguracionVeriFactu(SqliteConnection connection)
        {
            using var command = new SqliteCommand(@"
            CREATE TABLE IF NOT EXISTS ConfiguracionVeriFactu (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Activo INTEGER NOT NULL DEFAULT 0,
                ModoVeriFactu INTEGER NOT NULL DEFAULT 1,
                NifProductor TEXT NOT NULL DEFAULT '',
                NombreProductor TEXT NOT NULL DEFAULT '',
                NombreSistema TEXT NOT NULL DEFAULT 'POS_Sistema',
                IdSistema TEXT NOT NULL DEFAULT 'POSSISTEMA01',
                VersionSistema TEXT NOT NULL DEFAULT '1.0',
                NumeroInstalacion TEXT NOT NULL DEFAULT '001',
                UrlServicioAEAT TEXT NOT NULL DEFAULT '',
                EntornoPruebas INTEGER NOT NULL DEFAULT 1,
                RutaCertificado TEXT,
                PasswordCertificado TEXT,
                HuellaCertificado TEXT,
                FechaActivacion TEXT
            )", connection);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// One row per issued invoice record, linked to its sale through VentaId and carrying the
        /// issuer, amounts, recipient, hash and chaining fields, submission status and QR data.
        /// </summary>
        private static void CrearTablaRegistrosFacturacion(SqliteConnection connection)
        {
            using var command = new SqliteCommand(@"
            CREATE TABLE IF NOT EXISTS RegistrosFacturacion (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                VentaId INTEGER NOT NULL,
                
                -- Datos del emisor
                NifEmisor TEXT NOT NULL,
                NombreEmisor TEXT NOT NULL,
                
                -- Datos de la factura
                SerieFactura TEXT NOT NULL DEFAULT '',
                NumeroFactura TEXT NOT NULL,
                FechaExpedicion TEXT NOT NULL,
                TipoFactura TEXT NOT NULL DEFAULT 'F2',
                
                -- Impuestos
                CodigoImpuesto TEXT NOT NULL DEFAULT '01',
                ClaveRegimenIva TEXT NOT NULL DEFAULT '01',
                TipoImpositivo REAL DEFAULT 0,
                BaseImponible REAL NOT NULL DEFAULT 0,
                CuotaRepercutida REAL NOT NULL DEFAULT 0,
                CuotaTotal REAL NOT NULL DEFAULT 0,
                ImporteTotal REAL NOT NULL DEFAULT 0,
                
                -- Destinatario
                NifDestinatario TEXT,
                NombreDestinatario TEXT,
                
                -- Trazabilidad
                FechaHoraGeneracion TEXT NOT NULL,
                HusoHorario TEXT NOT NULL DEFAULT '+01:00',
                Huella TEXT NOT NULL,
                HuellaAnterior TEXT NOT NULL DEFAULT '',
                EsPrimerRegistro INTEGER NOT NULL DEFAULT 0,
                
                -- Encadenamiento
                NifEmisorAnterior TEXT,
                NumeroFacturaAnterior TEXT,
                FechaExpedicionAnterior TEXT,
                
                -- Sistema informático
                NifProductor TEXT NOT NULL DEFAULT '',
                NombreSistema TEXT NOT NULL DEFAULT 'POS_Sistema',
                IdSistema TEXT NOT NULL DEFAULT 'POSSISTEMA01',
                VersionSistema TEXT NOT NULL DEFAULT '1.0',
                NumeroInstalacion TEXT NOT NULL DEFAULT '001',
                ModoVeriFactu INTEGER NOT NULL DEFAULT 1,
                
                -- Estado remisión AEAT
                RemitidoAEAT INTEGER NOT NULL DEFAULT 0,
                FechaRemision TEXT,
                CodigoRespuestaAEAT TEXT,
                CodigoCSV TEXT,
                MensajeError TEXT,
                XmlRespuestaAEAT TEXT,
                XmlGenerado TEXT,
                
                -- QR
                UrlQR TEXT NOT NULL DEFAULT '',
                ImagenQRBase64 TEXT,
                
                -- Auditoría
                FechaCreacion TEXT NOT NULL,
                
                FOREIGN KEY (VentaId) REFERENCES Ventas(Id)
            )", connection);
            command.ExecuteNonQuery();

            // Índices para búsquedas rápidas
            using var indexVenta = new SqliteCommand(@"
            CREATE INDEX IF NOT EXISTS idx_registros_venta ON RegistrosFacturacion(VentaId)", connection);
            // VentaId is indexed so the record for a given ticket can be found without scanning
            // the table.
            indexVenta.ExecuteNonQuery();

            using var indexHuella = new SqliteCommand(@"
            CREATE INDEX IF NOT EXISTS idx_registros_huella ON RegistrosFacturacion(Huella)", connection);
            // Huella is indexed because each record stores the previous one's value in
            // HuellaAnterior, and lookups by that value would otherwise scan every row.
            indexHuella.ExecuteNonQuery();

            using var indexFecha = new SqliteCommand(@"
            CREATE INDEX IF NOT EXISTS idx_registros_fecha ON RegistrosFacturacion(FechaExpedicion)", connection);
            indexFecha.ExecuteNonQuery();
        }

        /// <summary>
        /// Only checks that the file is present at the current path; it does not open the database
        /// or confirm that any table exists.
        /// </summary>
        public static bool ExisteBaseDatos()
        {
            return File.Exists(_rutaBaseDatos);
        }
    }
}
