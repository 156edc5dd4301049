using System.Text;
using SimpleTunnel.GetPorts;
using SimpleTunnel.Shared;

// The four protected strings are passed positionally to RemoteConfigDatabase further down, so
// their order here must match its constructor.
string remoteHost = StringProtector.Unprotect("Y15fSVBgTmx7PSclfHM=");
string remoteDatabase = StringProtector.Unprotect("JwYCDAcnBS4=");
string remoteUsername = StringProtector.Unprotect("NAUYHQ4h");
string remotePassword = StringProtector.Unprotect("NAVHTVRmUmw=");

// Parse command line arguments
string? outputFile = null;
bool plainText = false;
string language = "en"; // Default language
string? companyName = null; // Company name - Base64 encoded on the command line

// Options that need a value are skipped when they come last, and unknown arguments are ignored
// without an error.
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "-o" && i + 1 < args.Length)
    {
        outputFile = args[++i];
    }
    else if (args[i] == "-lang" && i + 1 < args.Length)
    {
        language = args[++i];
    }
    else if ((args[i] == "-c" || args[i] == "--company") && i + 1 < args.Length)
    {
        // Decode Base64 encoded company name
        // Encoded to avoid encoding issues in command line (esp. CJK chars)
        try
        {
            // The pre-increment consumes the value, so the catch below reads the same raw argument
            // through args[i].
            string base64 = args[++i];
            companyName = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            // Sanitize and limit length
            companyName = new string(companyName.Where(c => !char.IsControl(c)).ToArray()).Trim();
            // Control characters are stripped and the name trimmed before the cap, so a decoded
            // name of 150 printable characters keeps its first 100.
            if (companyName.Length > 100) companyName = companyName[..100];
        }
        catch
        {
            // Fallback: use as-is if not valid Base64
            companyName = args[i];
        }
    }
    else if (args[i] == "--plain")
    {
        plainText = true;
    }
    else if (args[i] == "-h" || args[i] == "--help")
    {
        Console.WriteLine("SimpleTunnel GetPorts - Fetch configuration from API");
        Console.WriteLine();
        Console.WriteLine("Usage:");
        Console.WriteLine("  get_ports              Fetch config and write encrypted frpc.ini");
        Console.WriteLine("  get_ports -o <file>    Write config to specified file");
        Console.WriteLine("  get_ports --plain      Write plain text (not encrypted)");
        Console.WriteLine("  get_ports -lang zh-CN  Display messages in Chinese");
        Console.WriteLine("  get_ports -c <name>    Set company name (Base64 encoded)");
        Console.WriteLine();
        Console.WriteLine("Options:");
        Console.WriteLine("  -o <file>    Output INI file path (default: frpc.ini)");
        Console.WriteLine("  --plain      Don't encrypt sensitive values");
        Console.WriteLine("  -lang <code> Language code: en (default) or zh-CN");
        Console.WriteLine("  -c <name>    Company name (Base64 encoded for UTF-8 support)");
        Console.WriteLine("  -h, --help   Show this help message");
        return;
    }
}

// Set language
Strings.SetLanguage(language);
// Applied after parsing so that "-o" always wins over the default.
outputFile ??= "frpc.ini";

Console.WriteLine("[GetPorts] Fetching configuration from database...");

// Step 1: Try to discover devices locally via sql.udl.
// If sql.udl is unavailable or invalid, fall back to the default local database.
var devices = new List<DeviceEntry>();
LocalDeviceDatabase? localDb = null;

// Look in current directory first, then parent
string udlFile = File.Exists("sql.udl") ? "sql.udl" : Path.Combine("..", "sql.udl");
if (File.Exists(udlFile))
{
    Console.WriteLine($"[GetPorts] Found {udlFile}, querying local database for devices...");
    localDb = LocalDeviceDatabase.FromUdlFile(udlFile);
}

// The fallback runs both when no sql.udl exists and when FromUdlFile returned null for one that
// does.
if (localDb == null)
{
    Console.WriteLine("[GetPorts] sql.udl not found or invalid, trying default local database...");
    localDb = await LocalDeviceDatabase.TryConnectFallbackAsync();
}

if (localDb != null)
{
    devices = await localDb.GetDevicesAsync();

    if (devices.Count == 0)
    {
        Console.WriteLine("[GetPorts] No devices found in database - attempting first-time registration...");

        // Get CPUID via the idGen tool named in settings.ini, or generateComputerId.exe by default.
        string settingsFile = File.Exists("settings.ini") ? "settings.ini" : Path.Combine("..", "settings.ini");
        string idGenPath = SettingsReader.GetIdGenPath(settingsFile);
        if (string.IsNullOrEmpty(idGenPath))
        {
            Console.WriteLine("[GetPorts] Could not find idGen path in settings.ini, trying generateComputerId.exe...");
            idGenPath = "generateComputerId.exe";
        }

        // GetDeviceId falls back to the machine name, so this empty check only catches an empty
        // result from that path.
        string rawCpuId = DeviceIdentifier.GetDeviceId(idGenPath) ?? "";

        if (string.IsNullOrEmpty(rawCpuId))
        {
            Console.WriteLine("[GetPorts] Failed to get CPUID from idGen. Cannot register device.");
        }
        else
        {
            Console.WriteLine($"[GetPorts] Raw CPUID from idGen: {rawCpuId}");

            // Normalize: remove hyphens and lowercase
            rawCpuId = rawCpuId.Replace("-", "").ToLowerInvariant();
            Console.WriteLine($"[GetPorts] Normalized CPUID: {rawCpuId}");

            bool assignSuccess = await localDb.AssignCpuIdAsync(rawCpuId);
            if (assignSuccess)
            {
                Console.WriteLine("[GetPorts] Re-querying devices after registration...");
                // Devices are re-read rather than built locally so the list reflects what the
                // database actually stored.
                devices = await localDb.GetDevicesAsync();
            }
        }
    }

}

// This also covers an unreachable local database, so exit code 2 means no usable device from
// either source.
if (devices.Count == 0)
{
    Console.WriteLine(Strings.DatabaseConnectionFailed);
    Console.Out.Flush();
    // Environment.Exit ends the process here; the return only satisfies the compiler's flow
    // analysis.
    Environment.Exit(2);
    return;
}

Console.WriteLine($"[GetPorts] Found {devices.Count} device(s):");
foreach (var d in devices)
{
    Console.WriteLine($"  - {d.CpuId} @ {d.LocalIp}");
}

// Step 2: Connect to remote database and fetch configurations
var remoteDb = new RemoteConfigDatabase(remoteHost, remoteDatabase, remoteUsername, remotePassword, 5432);
var configs = new List<ClientConfig>();

// Test connection
if (!await remoteDb.TestConnectionAsync())
{
    Console.WriteLine("[GetPorts] Failed to connect to remote database. Exiting.");
    return;
}

// Check for legacy server assignments
// Legacy devices must be migrated first, then restart GetPorts
Console.WriteLine("[GetPorts] Checking for legacy server assignments...");
// Every device is checked before any config is fetched or registered, so one conflict stops the
// run with nothing written.
foreach (var device in devices)
{
    Console.WriteLine($"[GetPorts] Checking CPU ID: {device.CpuId}");
    int? blockedServerId = await remoteDb.CheckLegacyServerAssignmentAsync(device.CpuId);
    if (blockedServerId.HasValue)
    {
        Console.WriteLine();
        Console.WriteLine(string.Format(Strings.LegacyServerConflict, device.CpuId, blockedServerId.Value));
        Console.WriteLine();
        Console.WriteLine("[GetPorts] Exiting with error code 1.");
        Console.Out.Flush();
        // Exit code 1 is kept distinct from code 2 so a caller can tell a legacy conflict from a
        // missing device.
        Environment.Exit(1);
        return;
    }
}
Console.WriteLine("[GetPorts] No legacy server conflicts found.");

// Fetch config for each device
foreach (var device in devices)
{
    var config = await remoteDb.FetchConfigAsync(device.CpuId);

    if (config != null)
    {
        foreach (var proxy in config.Proxies)
        {
            // Only proxies named with the "plc-" prefix, in any case, get the device's LAN IP;
            // others keep what the database returned.
            if (proxy.Name.StartsWith("plc-", StringComparison.OrdinalIgnoreCase))
            {
                proxy.LocalIp = device.LocalIp;
            }
        }
        configs.Add(config);
    }
    else
    {
        Console.WriteLine($"[GetPorts] Device {device.CpuId} not found in central database, registering...");
        // A registration failure only skips this device, so the file can be written with a subset
        // of devices.
        config = await remoteDb.RegisterDeviceAsync(device.CpuId, device.LocalIp, companyName);

        if (config != null)
        {
            // Inject device's local LAN IP for PLC proxies
            foreach (var proxy in config.Proxies)
            {
                if (proxy.Name.StartsWith("plc-", StringComparison.OrdinalIgnoreCase))
                {
                    proxy.LocalIp = device.LocalIp;
                }
            }
            configs.Add(config);
        }
        else
        {
            Console.WriteLine($"[GetPorts] Failed to get or register config for {device.CpuId}");
        }
    }
}

// No file is written in this case, so an existing output file stays untouched.
if (configs.Count == 0)
{
    Console.WriteLine("[GetPorts] No valid configurations retrieved from database.");
    return;
}

// Step 3: Generate frpc.ini (encrypted - for SimpleTunnel client)
var sb = new StringBuilder();
sb.AppendLine("# SimpleTunnel Client Configuration");
sb.AppendLine($"# Generated by get_ports.exe");
sb.AppendLine($"# Date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
sb.AppendLine();

// Common section
var firstClient = configs[0];
sb.AppendLine("[common]");
if (plainText)
{
    sb.AppendLine($"server_addr = {firstClient.ServerAddress}");
    sb.AppendLine($"server_port = {firstClient.ServerPort}");
    sb.AppendLine($"token = {firstClient.Token}");
}
else
{
    sb.AppendLine($"server_addr = {ConfigCrypto.Encrypt(firstClient.ServerAddress)}");
    sb.AppendLine($"server_port = {ConfigCrypto.Encrypt(firstClient.ServerPort.ToString())}");
    sb.AppendLine($"token = {ConfigCrypto.Encrypt(firstClient.Token)}");
}
// TLS flags are written in clear even when encryption is on, since only address, port, token and
// remote_port go through ConfigCrypto.
sb.AppendLine($"tls_enable = {(firstClient.TlsEnable ? "true" : "false")}");
sb.AppendLine($"tls_skip_verify = {(firstClient.TlsSkipVerify ? "true" : "false")}");
sb.AppendLine();

// Proxy sections
foreach (var config in configs)
{
    foreach (var proxy in config.Proxies)
    {
        // Section names come straight from proxy names, so two devices with the same proxy name
        // produce duplicate sections.
        sb.AppendLine($"[{proxy.Name}]");
        sb.AppendLine($"type = tcp");
        sb.AppendLine($"local_ip = {proxy.LocalIp}");
        sb.AppendLine($"local_port = {proxy.LocalPort}");

        // ENCRYPT remote_port - this is what SimpleTunnel needs to decrypt
        if (plainText)
        {
            sb.AppendLine($"remote_port = {proxy.RemotePort}");
        }
        else
        {
            sb.AppendLine($"remote_port = {ConfigCrypto.Encrypt(proxy.RemotePort.ToString())}");
        }

        sb.AppendLine();
    }
}

// Overwrites any existing file at the output path in one write.
await File.WriteAllTextAsync(outputFile, sb.ToString());

Console.WriteLine();
Console.WriteLine($"[GetPorts] Configuration written to: {outputFile}");
Console.WriteLine($"[GetPorts] Encryption: {(plainText ? "disabled (plain text)" : "enabled")}");
Console.WriteLine($"[GetPorts] Total proxies: {configs.Sum(c => c.Proxies.Count)}");
