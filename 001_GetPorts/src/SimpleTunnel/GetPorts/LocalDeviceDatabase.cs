using System.Data.Common;
using Npgsql;

namespace SimpleTunnel.GetPorts;

/// <summary>
/// The local device database (schema in sql/local.sql), on PostgreSQL.
/// </summary>
public class LocalDeviceDatabase
{
    /// <summary>
    /// The default local database that sql/local.sql names, used without a usable sql.udl.
    /// </summary>
    public const string DefaultDatabase = "simpletunnel_local";

    private readonly string _connectionString;

    private LocalDeviceDatabase(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Reads an OLE DB data link file (UTF-16: an [oledb] line, a comment line, then the init
    /// string) and maps its keys to Npgsql's; null when it holds no usable init string.
    /// </summary>
    public static LocalDeviceDatabase? FromUdlFile(string path)
    {
        try
        {
            var initString = File.ReadLines(path)
                .Select(line => line.Trim())
                .FirstOrDefault(line => line.Contains('=') && !line.StartsWith(';') && !line.StartsWith('['));
            if (initString == null)
                return null;

            var oleDb = new DbConnectionStringBuilder { ConnectionString = initString };
            var npgsql = new NpgsqlConnectionStringBuilder();
            foreach (var (oleDbKey, npgsqlKey) in new[]
            {
                ("Data Source", "Host"), ("Initial Catalog", "Database"), ("User ID", "Username"), ("Password", "Password")
            })
            {
                if (oleDb.TryGetValue(oleDbKey, out var value))
                    npgsql[npgsqlKey] = value;
            }

            if (string.IsNullOrEmpty(npgsql.Host) || string.IsNullOrEmpty(npgsql.Database))
                return null;
            return new LocalDeviceDatabase(npgsql.ConnectionString);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            Console.WriteLine($"[GetPorts] Cannot use {path}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Opens the default local database on localhost, with the credentials that Npgsql takes from
    /// the standard PostgreSQL environment (PGUSER, PGPASSWORD); null when it can't connect.
    /// </summary>
    public static async Task<LocalDeviceDatabase?> TryConnectFallbackAsync()
    {
        var connectionString = new NpgsqlConnectionStringBuilder { Host = "localhost", Database = DefaultDatabase }.ConnectionString;
        try
        {
            await using var connection = new NpgsqlConnection(connectionString);
            await connection.OpenAsync();
            return new LocalDeviceDatabase(connectionString);
        }
        catch (Exception ex) when (ex is NpgsqlException or ArgumentException)
        {
            Console.WriteLine($"[GetPorts] Default local database unavailable: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The devices that have a CPU id; empty when the database can't be read.
    /// </summary>
    public async Task<List<DeviceEntry>> GetDevicesAsync()
    {
        var devices = new List<DeviceEntry>();
        try
        {
            await using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            await using var command = new NpgsqlCommand(
                "SELECT cpu_id, local_ip FROM devices WHERE cpu_id IS NOT NULL AND cpu_id <> '' ORDER BY id", connection);
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                devices.Add(new DeviceEntry(reader.GetString(0), reader.GetString(1)));
        }
        catch (Exception ex) when (ex is NpgsqlException or ArgumentException)
        {
            Console.WriteLine($"[GetPorts] Cannot read devices from the local database: {ex.Message}");
        }
        return devices;
    }

    /// <summary>
    /// Writes the CPU id into the devices that have none; true when any was written.
    /// </summary>
    public async Task<bool> AssignCpuIdAsync(string cpuId)
    {
        try
        {
            await using var connection = new NpgsqlConnection(_connectionString);
            await connection.OpenAsync();
            await using var command = new NpgsqlCommand(
                "UPDATE devices SET cpu_id = $1 WHERE cpu_id IS NULL OR cpu_id = ''", connection);
            command.Parameters.Add(new NpgsqlParameter { Value = cpuId });
            var rows = await command.ExecuteNonQueryAsync();
            Console.WriteLine($"[GetPorts] CPU id written to {rows} device(s) in the local database");
            return rows > 0;
        }
        catch (Exception ex) when (ex is NpgsqlException or ArgumentException)
        {
            Console.WriteLine($"[GetPorts] Cannot write the CPU id to the local database: {ex.Message}");
            return false;
        }
    }
}
