using System.Diagnostics;
using System.Text;
using Npgsql;
using SimpleTunnel.GetPorts;

namespace SimpleTunnel.Tests;

/// <summary>
/// get_ports as built, run in a folder holding sql.udl, against the databases that
/// 001_GetPorts/sql/setup-databases.sh creates (emptied and filled here for each test).
/// </summary>
public class GetPortsTests : IDisposable
{
    /// <summary>
    /// These tests need a PostgreSQL server on localhost with the user and databases from the setup
    /// script.
    /// </summary>
    private const string Credentials = "Host=localhost;Username=simpletunnel;Password=simpletunnel;Database=";
    private const string Local = Credentials + "simpletunnel_local";
    private const string Central = Credentials + "simpletunnel_central";
    private readonly string _folder = Directory.CreateTempSubdirectory("get_ports").FullName;

    public GetPortsTests()
    {
        // Both databases are reset for every test. RESTART IDENTITY makes the non-legacy server on
        // port 7000 id 1 and the legacy one id 2, ids the tests use.
        Exec(Local, "TRUNCATE devices RESTART IDENTITY");
        Exec(Central, "TRUNCATE servers, devices, proxies, proxy_templates RESTART IDENTITY CASCADE");
        Exec(Central, "INSERT INTO servers (address, port, token, legacy) VALUES ($1, 7000, $2, false), ($1, 7100, $2, true)",
            "tunnel.test", "tok");
        Exec(Central, "INSERT INTO proxy_templates (name, local_port) VALUES ($1, 502)", "plc");
        // Encoding.Unicode writes UTF-16 with a byte order mark, the encoding a .udl file uses.
        WriteUdl(_folder, "Provider=SQLOLEDB.1;Password=simpletunnel;User ID=simpletunnel;Initial Catalog=simpletunnel_local;Data Source=localhost");
    }

    public void Dispose() => Directory.Delete(_folder, true);

    private static object? Exec(string connectionString, string sql, params object[] values)
    {
        using var connection = new NpgsqlConnection(connectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (var value in values)
            command.Parameters.Add(new NpgsqlParameter { Value = value });
        return command.ExecuteScalar();
    }

    private static void WriteUdl(string folder, string initString) =>
        File.WriteAllText(Path.Combine(folder, "sql.udl"),
            $"[oledb]\r\n; Everything after this line is an OLE DB initstring\r\n{initString}\r\n", Encoding.Unicode);

    private static (int ExitCode, string Output) RunGetPorts(string folder, params string[] args)
    {
        // The working directory is the test folder, so get_ports finds sql.udl and writes frpc.ini
        // there.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "get_ports.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // The standard PostgreSQL environment variables carry the database credentials.
        start.Environment["PGUSER"] = "simpletunnel";
        start.Environment["PGPASSWORD"] = "simpletunnel";
        using var process = Process.Start(start)!;
        // Output is read to the end before waiting, so a full pipe cannot stall the child process.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void KnownAndNewDevice_GiveEncryptedIniThatTheClientLoads()
    {
        Exec(Local, "INSERT INTO devices (cpu_id, local_ip) VALUES ($1, $2), ($3, $4)", "aaa111", "192.168.1.10", "bbb222", "192.168.1.20");
        Exec(Central, "INSERT INTO devices (cpu_id, server_id) VALUES ($1, 1)", "aaa111");
        // An existing proxy on 7001 means the new device's proxy must get 7002.
        Exec(Central, "INSERT INTO proxies (cpu_id, name, local_port, remote_port) VALUES ($1, $2, 502, 7001)", "aaa111", "plc-aaa111");

        // A non-ASCII company name goes in as base64 of UTF-8 and must arrive unchanged in the
        // central database.
        var company = Convert.ToBase64String(Encoding.UTF8.GetBytes("Acme 公司"));
        var (exitCode, output) = RunGetPorts(_folder, "-c", company);

        Assert.True(exitCode == 0, output);
        var ini = Path.Combine(_folder, "frpc.ini");
        // With encryption on, the server address must not appear in plain text.
        Assert.DoesNotContain("tunnel.test", File.ReadAllText(ini));
        var config = SimpleTunnel.Client.Program.LoadConfig(ini);
        Assert.True(SimpleTunnel.Shared.Logger.ConfigWasEncrypted);
        Assert.Equal(("tunnel.test", 7000, "tok"), (config.ServerAddress, config.ServerPort, config.Token));
        // Proxies come back ordered by name, so aaa111's proxy comes before bbb222's.
        Assert.Equal(new[] { ("plc-aaa111", "192.168.1.10", 7001), ("plc-bbb222", "192.168.1.20", 7002) },
            config.Proxies.Select(p => (p.Name, p.LocalIp, p.RemotePort)));
        Assert.Equal("Acme 公司", Exec(Central, "SELECT company_name FROM devices WHERE cpu_id = $1", "bbb222"));
    }

    [Fact]
    public void LegacyServerAndMissingDevice_ExitWithTheirCodesAndNoFile()
    {
        Exec(Local, "INSERT INTO devices (cpu_id, local_ip) VALUES ($1, $2)", "aaa111", "192.168.1.10");
        // Server 2 is the legacy one, so get_ports must exit with 1.
        Exec(Central, "INSERT INTO devices (cpu_id, server_id) VALUES ($1, 2)", "aaa111");
        var (exitCode, output) = RunGetPorts(_folder);
        Assert.Equal(1, exitCode);
        Assert.Contains(string.Format(Strings.LegacyServerConflict, "aaa111", 2), output);

        // With no local device, get_ports exits with 2, checked here with the zh-CN messages.
        Exec(Local, "TRUNCATE devices");
        (exitCode, output) = RunGetPorts(_folder, "-lang", "zh-CN");
        Assert.Equal(2, exitCode);
        Strings.SetLanguage("zh-CN");
        Assert.Contains(Strings.DatabaseConnectionFailed, output);
        // Strings keeps its language in static state, so it goes back to English for the tests
        // that follow.
        Strings.SetLanguage("en");
        Assert.False(File.Exists(Path.Combine(_folder, "frpc.ini")));
    }

    [Fact]
    public void FirstTimeRegistration_WritesThisMachinesIdIntoLocalDatabase()
    {
        // This local row has no cpu_id, so get_ports must fill in this machine's id, lower-case
        // and without hyphens.
        Exec(Local, "INSERT INTO devices (local_ip) VALUES ($1)", "192.168.1.30");

        var (exitCode, output) = RunGetPorts(_folder, "--plain");

        Assert.True(exitCode == 0, output);
        var machineId = DeviceIdentifier.GetDeviceId().Replace("-", "").ToLowerInvariant();
        Assert.Equal(machineId, Exec(Local, "SELECT cpu_id FROM devices"));
        Assert.Contains($"[plc-{machineId}]", File.ReadAllText(Path.Combine(_folder, "frpc.ini")));
    }

    [Fact]
    public void LocalDatabase_FoundThroughParentUdl_OrDefaultWhenUdlUnusable()
    {
        Exec(Local, "INSERT INTO devices (cpu_id, local_ip) VALUES ($1, $2)", "aaa111", "192.168.1.10");
        var child = Directory.CreateDirectory(Path.Combine(_folder, "child")).FullName;

        var (exitCode, output) = RunGetPorts(child);
        Assert.True(exitCode == 0 && output.Contains("Found ../sql.udl") && !output.Contains("trying default"), output);

        // An empty init string makes the .udl unusable, so get_ports falls back to the default
        // local database.
        WriteUdl(_folder, "");
        (exitCode, output) = RunGetPorts(child, "-o", "fallback.ini");
        Assert.True(exitCode == 0 && output.Contains("trying default local database"), output);
        Assert.True(File.Exists(Path.Combine(child, "fallback.ini")));
    }
}
