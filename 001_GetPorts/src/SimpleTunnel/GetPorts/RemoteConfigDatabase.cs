using Npgsql;
using SimpleTunnel.Shared;

namespace SimpleTunnel.GetPorts;

/// <summary>
/// The central configuration database (schema in sql/central.sql), on PostgreSQL.
/// </summary>
public class RemoteConfigDatabase
{
    private readonly string _connectionString;

    public RemoteConfigDatabase(string host, string database, string username, string password, int port)
    {
        // The builder quotes and escapes each value, so a password holding ';' or '=' cannot spill
        // into other connection keywords.
        _connectionString = new NpgsqlConnectionStringBuilder
        {
            Host = host,
            Database = database,
            Username = username,
            Password = password,
            Port = port
        }.ConnectionString;
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it.
    /// </summary>
    private async Task<NpgsqlConnection> OpenAsync()
    {
        var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();
        return connection;
    }

    /// <summary>
    /// Parameters are unnamed, so they bind by position: the first value fills $1, the second $2,
    /// and so on. Keep the value order in step with the placeholder numbers.
    /// </summary>
    private static NpgsqlCommand Command(NpgsqlConnection connection, string sql, params object[] values)
    {
        var command = new NpgsqlCommand(sql, connection);
        foreach (var value in values)
            command.Parameters.Add(new NpgsqlParameter { Value = value });
        return command;
    }

    public async Task<bool> TestConnectionAsync()
    {
        try
        {
            await using var connection = await OpenAsync();
            Console.WriteLine("[GetPorts] Connected to remote database.");
            return true;
        }
        catch (Exception ex) when (ex is NpgsqlException or ArgumentException)
        {
            Console.WriteLine($"[GetPorts] Cannot connect to remote database: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The id of the device's server when that server is legacy, else null.
    /// </summary>
    public async Task<int?> CheckLegacyServerAssignmentAsync(string cpuId)
    {
        await using var connection = await OpenAsync();
        await using var command = Command(connection,
            "SELECT s.id FROM devices d JOIN servers s ON s.id = d.server_id WHERE d.cpu_id = $1 AND s.legacy", cpuId);
        // With no row, the scalar is null, so an unknown device and a device on a non-legacy
        // server both give null.
        return await command.ExecuteScalarAsync() as int?;
    }

    /// <summary>
    /// The device's server and proxies; null for an unknown device.
    /// </summary>
    public async Task<ClientConfig?> FetchConfigAsync(string cpuId)
    {
        await using var connection = await OpenAsync();
        ClientConfig config;
        await using (var command = Command(connection,
            "SELECT s.address, s.port, s.token, s.tls_enable, s.tls_skip_verify " +
            "FROM devices d JOIN servers s ON s.id = d.server_id WHERE d.cpu_id = $1", cpuId))
        await using (var reader = await command.ExecuteReaderAsync())
        {
            // An unknown device returns here, before its proxies are queried.
            if (!await reader.ReadAsync())
                return null;
            config = new ClientConfig
            {
                ServerAddress = reader.GetString(0),
                ServerPort = reader.GetInt32(1),
                Token = reader.GetString(2),
                TlsEnable = reader.GetBoolean(3),
                TlsSkipVerify = reader.GetBoolean(4)
            };
        }

        // The first reader is disposed before this command runs, because a connection serves only
        // one open reader at a time.
        await using (var command = Command(connection,
            "SELECT name, local_ip, local_port, remote_port FROM proxies WHERE cpu_id = $1 ORDER BY name", cpuId))
        await using (var reader = await command.ExecuteReaderAsync())
        {
            // A device without proxies gets an empty list, not null.
            while (await reader.ReadAsync())
            {
                config.Proxies.Add(new ProxyConfig
                {
                    Name = reader.GetString(0),
                    LocalIp = reader.GetString(1),
                    LocalPort = reader.GetInt32(2),
                    RemotePort = reader.GetInt32(3)
                });
            }
        }
        return config;
    }

    /// <summary>
    /// Puts the device on the first server that is not legacy, with one proxy per template named
    /// "template-cpuid" on that server's next free remote ports; null on failure.
    /// </summary>
    public async Task<ClientConfig?> RegisterDeviceAsync(string cpuId, string localIp, string? companyName)
    {
        try
        {
            await using (var connection = await OpenAsync())
            await using (var transaction = await connection.BeginTransactionAsync())
            {
                // FOR UPDATE holds this server row until commit. A second registration on the same
                // server therefore waits here, and its MAX below sees the ports the first one
                // took.
                await using var server = Command(connection,
                    "SELECT id FROM servers WHERE NOT legacy ORDER BY id LIMIT 1 FOR UPDATE");
                // Returning here disposes the uncommitted transaction, which rolls it back.
                if (await server.ExecuteScalarAsync() is not int serverId)
                {
                    Console.WriteLine("[GetPorts] No current (non-legacy) server to register the device on.");
                    return null;
                }

                await using (var device = Command(connection,
                    "INSERT INTO devices (cpu_id, local_ip, company_name, server_id) VALUES ($1, $2, $3, $4)",
                    cpuId, localIp, (object?)companyName ?? DBNull.Value, serverId))
                {
                    await device.ExecuteNonQueryAsync();
                }

                // Each template gets the server's highest remote_port in use (or the server's own
                // port when none is in use) plus its rank by template name. Example: port 7000,
                // highest in use 7001, templates "plc" and "web" give plc-<cpuId> on 7002 and
                // web-<cpuId> on 7003. With no templates, nothing is inserted and count is 0.
                await using (var proxies = Command(connection,
                    "INSERT INTO proxies (cpu_id, name, local_ip, local_port, remote_port) " +
                    "SELECT $1, t.name || '-' || $1, t.local_ip, t.local_port, " +
                    "  (SELECT COALESCE(MAX(p.remote_port), MAX(s.port)) FROM servers s " +
                    "   LEFT JOIN devices d ON d.server_id = s.id LEFT JOIN proxies p ON p.cpu_id = d.cpu_id " +
                    "   WHERE s.id = $2) + ROW_NUMBER() OVER (ORDER BY t.name) " +
                    "FROM proxy_templates t",
                    cpuId, serverId))
                {
                    var count = await proxies.ExecuteNonQueryAsync();
                    Console.WriteLine($"[GetPorts] Registered {cpuId} on server {serverId} with {count} proxy(s).");
                }
                // This must commit first, because FetchConfigAsync opens its own connection and
                // would not see uncommitted rows.
                await transaction.CommitAsync();
            }
            // If this read fails, the result is null even though the registration is already
            // committed.
            return await FetchConfigAsync(cpuId);
        }
        catch (NpgsqlException ex)
        {
            Console.WriteLine($"[GetPorts] Registration of {cpuId} failed: {ex.Message}");
            return null;
        }
    }
}
