/*
 * Manages customer rows in SQLite, opening a fresh connection per call and mapping each row by
 * column name through MapearCliente. The customer with code "CONTADO" is the walk-in customer:
 * ObtenerClienteContado creates it when it is missing, and Eliminar refuses to delete it. Insertar
 * and Actualizar store missing optional fields as empty strings and Activo as 1 or 0.
 * ObtenerSiguienteCodigo proposes the next zero-padded numeric code.
 */
using Microsoft.Data.Sqlite;
using POS_Sistema.Models;

namespace POS_Sistema.Data
{
    public class ClienteRepository
    {
        public List<Cliente> ObtenerTodos()
        {
            var clientes = new List<Cliente>();
            using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
            conn.Open();
            using var cmd = new SqliteCommand("SELECT * FROM Clientes ORDER BY Nombre", conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                clientes.Add(MapearCliente(reader));
            return clientes;
        }

        public List<Cliente> ObtenerActivos()
        {
            var clientes = new List<Cliente>();
            using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
            conn.Open();
            // Only rows with Activo exactly 1 are returned, which matches MapearCliente treating
            // only 1 as active.
            using var cmd = new SqliteCommand("SELECT * FROM Clientes WHERE Activo = 1 ORDER BY Nombre", conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                clientes.Add(MapearCliente(reader));
            return clientes;
        }

        public Cliente ObtenerClienteContado()
        {
            using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
            conn.Open();
            // Finding and creating are separate steps with no transaction, so a new walk-in
            // customer is inserted whenever no row has this code at the time of the call.
            using var cmd = new SqliteCommand("SELECT * FROM Clientes WHERE Codigo = 'CONTADO'", conn);
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
                return MapearCliente(reader);

            // Si no existe, crear el cliente de contado
            var clienteContado = new Cliente
            {
                Codigo = "CONTADO",
                Nombre = "Cliente de Contado",
                Activo = true
            };
            // The returned object gets its id from Insertar; its other fields are the ones set
            // just above.
            clienteContado.Id = Insertar(clienteContado);
            return clienteContado;
        }

        public Cliente? ObtenerPorId(int id)
        {
            using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
            conn.Open();
            using var cmd = new SqliteCommand("SELECT * FROM Clientes WHERE Id = @Id", conn);
            cmd.Parameters.AddWithValue("@Id", id);
            using var reader = cmd.ExecuteReader();
            return reader.Read() ? MapearCliente(reader) : null;
        }

        public Cliente? ObtenerPorCodigo(string codigo)
        {
            using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
            conn.Open();
            using var cmd = new SqliteCommand("SELECT * FROM Clientes WHERE Codigo = @Codigo", conn);
            cmd.Parameters.AddWithValue("@Codigo", codigo);
            using var reader = cmd.ExecuteReader();
            return reader.Read() ? MapearCliente(reader) : null;
        }

        public List<Cliente> Buscar(string termino)
        {
            var clientes = new List<Cliente>();
            using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
            conn.Open();
            // Inactive customers are excluded, the term can match anywhere in the code, name or
            // NIF, and at most 50 rows come back, sorted by name. An empty term becomes "%%" and
            // so returns up to 50 active customers with a non-NULL value in any of those fields.
            using var cmd = new SqliteCommand(@"
            SELECT * FROM Clientes
            WHERE Activo = 1
              AND (Codigo LIKE @Termino OR Nombre LIKE @Termino OR NIF LIKE @Termino)
            ORDER BY Nombre
            LIMIT 50", conn);
            cmd.Parameters.AddWithValue("@Termino", $"%{termino}%");
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                clientes.Add(MapearCliente(reader));
            return clientes;
        }

        /// <summary>
        /// Null optional fields are stored as "", so reading them back gives "" rather than null.
        /// </summary>
        public int Insertar(Cliente cliente)
        {
            using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
            conn.Open();
            // ExecuteScalar returns last_insert_rowid from the same connection, which is the new
            // customer's id. Activo is bound as 1 or 0 to match the Activo = 1 filters used
            // elsewhere.
            using var cmd = new SqliteCommand(@"
            INSERT INTO Clientes (Codigo, Nombre, NIF, Direccion, Poblacion, CodigoPostal, Provincia, Telefono, Email, Observaciones, Activo)
            VALUES (@Codigo, @Nombre, @NIF, @Direccion, @Poblacion, @CodigoPostal, @Provincia, @Telefono, @Email, @Observaciones, @Activo);
            SELECT last_insert_rowid();", conn);
            cmd.Parameters.AddWithValue("@Codigo", cliente.Codigo);
            cmd.Parameters.AddWithValue("@Nombre", cliente.Nombre);
            cmd.Parameters.AddWithValue("@NIF", cliente.NIF ?? "");
            cmd.Parameters.AddWithValue("@Direccion", cliente.Direccion ?? "");
            cmd.Parameters.AddWithValue("@Poblacion", cliente.Poblacion ?? "");
            cmd.Parameters.AddWithValue("@CodigoPostal", cliente.CodigoPostal ?? "");
            cmd.Parameters.AddWithValue("@Provincia", cliente.Provincia ?? "");
            cmd.Parameters.AddWithValue("@Telefono", cliente.Telefono ?? "");
            cmd.Parameters.AddWithValue("@Email", cliente.Email ?? "");
            cmd.Parameters.AddWithValue("@Observaciones", cliente.Observaciones ?? "");
            cmd.Parameters.AddWithValue("@Activo", cliente.Activo ? 1 : 0);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        public void Actualizar(Cliente cliente)
        {
            using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
            conn.Open();
            // Every column is rewritten from the object, so an optional field left null is stored
            // as "" instead of keeping its old value. If no row has this Id, no rows are updated.
            using var cmd = new SqliteCommand(@"
            UPDATE Clientes SET
                Codigo = @Codigo,
                Nombre = @Nombre,
                NIF = @NIF,
                Direccion = @Direccion,
                Poblacion = @Poblacion,
                CodigoPostal = @CodigoPostal,
                Provincia = @Provincia,
                Telefono = @Telefono,
                Email = @Email,
                Observaciones = @Observaciones,
                Activo = @Activo,
                FechaModificacion = CURRENT_TIMESTAMP
            WHERE Id = @Id", conn);
            cmd.Parameters.AddWithValue("@Id", cliente.Id);
            cmd.Parameters.AddWithValue("@Codigo", cliente.Codigo);
            cmd.Parameters.AddWithValue("@Nombre", cliente.Nombre);
            cmd.Parameters.AddWithValue("@NIF", cliente.NIF ?? "");
            cmd.Parameters.AddWithValue("@Direccion", cliente.Direccion ?? "");
            cmd.Parameters.AddWithValue("@Poblacion", cliente.Poblacion ?? "");
            cmd.Parameters.AddWithValue("@CodigoPostal", cliente.CodigoPostal ?? "");
            cmd.Parameters.AddWithValue("@Provincia", cliente.Provincia ?? "");
            cmd.Parameters.AddWithValue("@Telefono", cliente.Telefono ?? "");
            cmd.Parameters.AddWithValue("@Email", cliente.Email ?? "");
            cmd.Parameters.AddWithValue("@Observaciones", cliente.Observaciones ?? "");
            cmd.Parameters.AddWithValue("@Activo", cliente.Activo ? 1 : 0);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns false in two cases: the id belongs to the CONTADO customer, or no row was
        /// deleted because the id does not exist. A missing id gives a null customer, so the guard
        /// lets it through and the DELETE affects zero rows.
        /// </summary>
        public bool Eliminar(int id)
        {
            // No permitir eliminar el cliente de contado
            var cliente = ObtenerPorId(id);
            if (cliente?.Codigo == "CONTADO")
                return false;

            using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
            conn.Open();
            using var cmd = new SqliteCommand("DELETE FROM Clientes WHERE Id = @Id", conn);
            cmd.Parameters.AddWithValue("@Id", id);
            return cmd.ExecuteNonQuery() > 0;
        }

        public string ObtenerSiguienteCodigo()
        {
            using var conn = new SqliteConnection(DatabaseConfig.ConnectionString);
            conn.Open();
            // GLOB '[0-9]*' keeps only codes whose first character is a digit, which excludes
            // CONTADO. CAST reads the leading digits, so "000123" counts as 123 and "12A" counts
            // as 12.
            using var cmd = new SqliteCommand(
                "SELECT MAX(CAST(Codigo AS INTEGER)) FROM Clientes WHERE Codigo GLOB '[0-9]*'", conn);
            var result = cmd.ExecuteScalar();
            int siguiente = 1;
            // With no numeric code, MAX yields NULL, which arrives as DBNull, and siguiente stays
            // 1. Otherwise a highest code of "000123" gives 124, and D6 formats it as "000124".
            // Above 999999 the code simply grows to seven digits.
            if (result != DBNull.Value && result != null)
                siguiente = Convert.ToInt32(result) + 1;
            return siguiente.ToString("D6");
        }

        /// <summary>
        /// Columns are found by name, so their order in the table does not matter. Id, Codigo,
        /// Nombre and Activo are read without a NULL check, so they must be present and non-NULL.
        /// Optional text columns map NULL to null, and Activo is true only for the value 1.
        /// </summary>
        private static Cliente MapearCliente(SqliteDataReader reader) => new Cliente
        {
            Id = reader.GetInt32(reader.GetOrdinal("Id")),
            Codigo = reader.GetString(reader.GetOrdinal("Codigo")),
            Nombre = reader.GetString(reader.GetOrdinal("Nombre")),
            NIF = reader.IsDBNull(reader.GetOrdinal("NIF")) ? null : reader.GetString(reader.GetOrdinal("NIF")),
            Direccion = reader.IsDBNull(reader.GetOrdinal("Direccion")) ? null : reader.GetString(reader.GetOrdinal("Direccion")),
            Poblacion = reader.IsDBNull(reader.GetOrdinal("Poblacion")) ? null : reader.GetString(reader.GetOrdinal("Poblacion")),
            CodigoPostal = reader.IsDBNull(reader.GetOrdinal("CodigoPostal")) ? null : reader.GetString(reader.GetOrdinal("CodigoPostal")),
            Provincia = reader.IsDBNull(reader.GetOrdinal("Provincia")) ? null : reader.GetString(reader.GetOrdinal("Provincia")),
            Telefono = reader.IsDBNull(reader.GetOrdinal("Telefono")) ? null : reader.GetString(reader.GetOrdinal("Telefono")),
            Email = reader.IsDBNull(reader.GetOrdinal("Email")) ? null : reader.GetString(reader.GetOrdinal("Email")),
            Observaciones = reader.IsDBNull(reader.GetOrdinal("Observaciones")) ? null : reader.GetString(reader.GetOrdinal("Observaciones")),
            Activo = reader.GetInt32(reader.GetOrdinal("Activo")) == 1
        };
    }
}
