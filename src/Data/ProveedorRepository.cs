/*
 * Manages the SQLite Proveedores table: listing, search by name or tax id, insert, update, and
 * deactivation in place of deletion. Each method opens and disposes its own connection, and every
 * read goes through MapearProveedor, which finds columns by name, so column order does not matter.
 * The class writes timestamps as local "yyyy-MM-dd HH:mm:ss" strings, and ParsearFecha reads them
 * back, substituting the current time when a value is missing or unreadable. Deactivated suppliers
 * remain in the table and are filtered out only by ObtenerActivos.
 */
using Microsoft.Data.Sqlite;
using POS_Sistema.Models;

namespace POS_Sistema.Data
{
    /// <summary>
    /// Repositorio para acceso a datos de proveedores en SQLite
    /// </summary>
    public class ProveedorRepository
    {
        /// <summary>
        /// Obtiene todos los proveedores
        /// </summary>
        public List<Proveedor> ObtenerTodos()
        {
            // Returns suppliers in Nombre order, deactivated ones included.
            var proveedores = new List<Proveedor>();
            try
            {
                using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
                connection.Open();

                using var command = new SqliteCommand(
                    "SELECT * FROM Proveedores ORDER BY Nombre", connection);
                using var reader = command.ExecuteReader();

                while (reader.Read())
                {
                    // A row that fails to map is skipped silently, so the list can hold fewer
                    // suppliers than the table.
                    try
                    {
                        proveedores.Add(MapearProveedor(reader));
                    }
                    catch (Exception)
                    {
                        // Error mapeando proveedor, continuar con siguiente
                    }
                }
            }
            catch (Exception)
            {
                // Connection and query errors are rethrown unchanged; only per-row mapping errors
                // are swallowed.
                throw;
            }
            return proveedores;
        }

        /// <summary>
        /// Obtiene proveedores activos
        /// </summary>
        public List<Proveedor> ObtenerActivos()
        {
            // Unlike ObtenerTodos, this has no per-row catch, so one unmappable row makes the
            // whole call throw.
            var proveedores = new List<Proveedor>();
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            using var command = new SqliteCommand(
                "SELECT * FROM Proveedores WHERE Activo = 1 ORDER BY Nombre", connection);
            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                proveedores.Add(MapearProveedor(reader));
            }

            return proveedores;
        }

        /// <summary>
        /// Obtiene un proveedor por su ID
        /// </summary>
        public Proveedor? ObtenerPorId(int id)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            using var command = new SqliteCommand(
                "SELECT * FROM Proveedores WHERE Id = @Id", connection);
            command.Parameters.AddWithValue("@Id", id);
            using var reader = command.ExecuteReader();

            // Returns null when no row has this Id. Deactivated suppliers are still returned.
            return reader.Read() ? MapearProveedor(reader) : null;
        }

        /// <summary>
        /// Busca proveedores por nombre o NIF
        /// </summary>
        public List<Proveedor> Buscar(string termino)
        {
            var proveedores = new List<Proveedor>();
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            using var command = new SqliteCommand(@"
                SELECT * FROM Proveedores 
                WHERE Nombre LIKE @Termino OR CifNif LIKE @Termino
                ORDER BY Nombre", connection);
            // The term is wrapped in % for a substring match, and any % or _ inside it also act as
            // wildcards. An empty term becomes "%%", which matches every row whose Nombre or
            // CifNif is non-null.
            command.Parameters.AddWithValue("@Termino", $"%{termino}%");
            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                proveedores.Add(MapearProveedor(reader));
            }

            return proveedores;
        }

        /// <summary>
        /// Inserta un nuevo proveedor
        /// </summary>
        public int Insertar(Proveedor proveedor)
        {
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            using var command = new SqliteCommand(@"INSERT INTO Proveedores (
                CifNif, Nombre, Direccion, Localidad, Provincia, CodigoPostal,
                Telefono, Email, PersonaContacto, Observaciones, Activo,
                FechaCreacion, FechaModificacion
            ) VALUES (
                @CifNif, @Nombre, @Direccion, @Localidad, @Provincia, @CodigoPostal,
                @Telefono, @Email, @PersonaContacto, @Observaciones, @Activo,
                @FechaCreacion, @FechaModificacion
            );
            SELECT last_insert_rowid();", connection);

            command.Parameters.AddWithValue("@CifNif", proveedor.CifNif);
            command.Parameters.AddWithValue("@Nombre", proveedor.Nombre);
            command.Parameters.AddWithValue("@Direccion", proveedor.Direccion);
            command.Parameters.AddWithValue("@Localidad", proveedor.Localidad);
            command.Parameters.AddWithValue("@Provincia", proveedor.Provincia);
            command.Parameters.AddWithValue("@CodigoPostal", proveedor.CodigoPostal);
            command.Parameters.AddWithValue("@Telefono", proveedor.Telefono);
            command.Parameters.AddWithValue("@Email", proveedor.Email);
            command.Parameters.AddWithValue("@PersonaContacto", proveedor.PersonaContacto);
            command.Parameters.AddWithValue("@Observaciones", proveedor.Observaciones);
            command.Parameters.AddWithValue("@Activo", proveedor.Activo ? 1 : 0);
            // Both timestamps use this text format, which ParsearFecha can read back with
            // DateTime.TryParse.
            command.Parameters.AddWithValue("@FechaCreacion", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            command.Parameters.AddWithValue("@FechaModificacion", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // Writes the new rowid back into the passed object and also returns it. It is read on
            // the same connection because last_insert_rowid() is tracked per connection.
            proveedor.Id = Convert.ToInt32(command.ExecuteScalar());
            return proveedor.Id;
        }

        /// <summary>
        /// Actualiza un proveedor existente
        /// </summary>
        public void Actualizar(Proveedor proveedor)
        {
            // Rewrites every column except FechaCreacion. An Id with no row updates nothing and
            // the zero row count is ignored.
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            using var command = new SqliteCommand(@"UPDATE Proveedores SET
                CifNif = @CifNif,
                Nombre = @Nombre,
                Direccion = @Direccion,
                Localidad = @Localidad,
                Provincia = @Provincia,
                CodigoPostal = @CodigoPostal,
                Telefono = @Telefono,
                Email = @Email,
                PersonaContacto = @PersonaContacto,
                Observaciones = @Observaciones,
                Activo = @Activo,
                FechaModificacion = @FechaModificacion
            WHERE Id = @Id", connection);

            command.Parameters.AddWithValue("@Id", proveedor.Id);
            command.Parameters.AddWithValue("@CifNif", proveedor.CifNif);
            command.Parameters.AddWithValue("@Nombre", proveedor.Nombre);
            command.Parameters.AddWithValue("@Direccion", proveedor.Direccion);
            command.Parameters.AddWithValue("@Localidad", proveedor.Localidad);
            command.Parameters.AddWithValue("@Provincia", proveedor.Provincia);
            command.Parameters.AddWithValue("@CodigoPostal", proveedor.CodigoPostal);
            command.Parameters.AddWithValue("@Telefono", proveedor.Telefono);
            command.Parameters.AddWithValue("@Email", proveedor.Email);
            command.Parameters.AddWithValue("@PersonaContacto", proveedor.PersonaContacto);
            command.Parameters.AddWithValue("@Observaciones", proveedor.Observaciones);
            command.Parameters.AddWithValue("@Activo", proveedor.Activo ? 1 : 0);
            // The modification time comes from the local clock in the same format Insertar uses.
            command.Parameters.AddWithValue("@FechaModificacion", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Elimina (desactiva) un proveedor
        /// </summary>
        public void Eliminar(int id)
        {
            // Sets Activo to 0 instead of deleting. The row still appears in ObtenerTodos,
            // ObtenerPorId and Buscar.
            using var connection = new SqliteConnection(DatabaseConfig.ConnectionString);
            connection.Open();

            using var command = new SqliteCommand(
                "UPDATE Proveedores SET Activo = 0, FechaModificacion = @Fecha WHERE Id = @Id", connection);
            command.Parameters.AddWithValue("@Id", id);
            command.Parameters.AddWithValue("@Fecha", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Mapea un reader a un objeto Proveedor
        /// </summary>
        private static Proveedor MapearProveedor(SqliteDataReader reader)
        {
            // Each column is found by name, and NULL text becomes "". For Activo, NULL counts as
            // active, 1 is active, and any other integer such as 0 or 2 is inactive.
            return new Proveedor
            {
                Id = reader.GetInt32(reader.GetOrdinal("Id")),
                CifNif = reader.IsDBNull(reader.GetOrdinal("CifNif")) ? "" : reader.GetString(reader.GetOrdinal("CifNif")),
                Nombre = reader.IsDBNull(reader.GetOrdinal("Nombre")) ? "" : reader.GetString(reader.GetOrdinal("Nombre")),
                Direccion = reader.IsDBNull(reader.GetOrdinal("Direccion")) ? "" : reader.GetString(reader.GetOrdinal("Direccion")),
                Localidad = reader.IsDBNull(reader.GetOrdinal("Localidad")) ? "" : reader.GetString(reader.GetOrdinal("Localidad")),
                Provincia = reader.IsDBNull(reader.GetOrdinal("Provincia")) ? "" : reader.GetString(reader.GetOrdinal("Provincia")),
                CodigoPostal = reader.IsDBNull(reader.GetOrdinal("CodigoPostal")) ? "" : reader.GetString(reader.GetOrdinal("CodigoPostal")),
                Telefono = reader.IsDBNull(reader.GetOrdinal("Telefono")) ? "" : reader.GetString(reader.GetOrdinal("Telefono")),
                Email = reader.IsDBNull(reader.GetOrdinal("Email")) ? "" : reader.GetString(reader.GetOrdinal("Email")),
                PersonaContacto = reader.IsDBNull(reader.GetOrdinal("PersonaContacto")) ? "" : reader.GetString(reader.GetOrdinal("PersonaContacto")),
                Observaciones = reader.IsDBNull(reader.GetOrdinal("Observaciones")) ? "" : reader.GetString(reader.GetOrdinal("Observaciones")),
                Activo = reader.IsDBNull(reader.GetOrdinal("Activo")) || reader.GetInt32(reader.GetOrdinal("Activo")) == 1,
                FechaCreacion = ParsearFecha(reader, "FechaCreacion"),
                FechaModificacion = ParsearFecha(reader, "FechaModificacion")
            };
        }

        /// <summary>
        /// Parsea una fecha de forma segura (puede ser string, TEXT de SQLite, o ya un DateTime)
        /// </summary>
        private static DateTime ParsearFecha(SqliteDataReader reader, string columna)
        {
            // Every failure path returns DateTime.Now, including a missing column, which makes
            // GetOrdinal throw into the catch. A stored value that cannot be read therefore looks
            // like the current time.
            try
            {
                int ordinal = reader.GetOrdinal(columna);
                if (reader.IsDBNull(ordinal))
                    return DateTime.Now;

                // SQLite devuelve TEXT, necesitamos parsearlo manualmente
                string valor = reader.GetString(ordinal);
                
                // Empty or whitespace-only text is handled like NULL.
                if (string.IsNullOrWhiteSpace(valor))
                    return DateTime.Now;
                
                // Intentar parsear como DateTime
                if (DateTime.TryParse(valor, out DateTime fecha))
                    return fecha;
                
                // Si falla, devolver fecha actual
                return DateTime.Now;
            }
            catch
            {
                // Catches exceptions thrown while reading the column, such as a non-text value or
                // a missing column, and returns the current time instead.
                return DateTime.Now;
            }
        }
    }
}
