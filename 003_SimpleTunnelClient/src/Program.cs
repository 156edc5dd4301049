using SimpleTunnel.Shared;

namespace SimpleTunnel.Client;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // A relative path, resolved against the working directory.
        var path = args.Length > 0 ? args[0] : "frpc.ini";
        ClientConfig config;
        // FileNotFoundException is an IOException, so a missing file also ends with exit code 1.
        try
        {
            config = LoadConfig(path);
        }
        catch (Exception ex) when (ex is IOException or FormatException)
        {
            Console.Error.WriteLine($"Cannot load {path}: {ex.Message}");
            return 1;
        }

        var client = new TunnelClient(config);
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the event keeps the process alive, so Stop can end RunAsync and Main
            // still returns 0.
            e.Cancel = true;
            client.Stop();
        };

        try
        {
            await client.RunAsync();
        }
        catch (OperationCanceledException)
        {
        }
        return 0;
    }

    /// <summary>
    /// Reads the frpc.ini that get_ports writes: [common] for the server, every other section a
    /// tcp proxy. Values that ConfigCrypto encrypted are decrypted, and Logger.ConfigWasEncrypted
    /// is set when any was. Throws FileNotFoundException or FormatException with the reason.
    /// </summary>
    public static ClientConfig LoadConfig(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("file not found", path);

        // ClientId always comes from the machine name; no ini key sets it.
        var config = new ClientConfig { ClientId = Environment.MachineName };
        var encrypted = false;
        string? section = null;
        ProxyConfig? proxy = null;
        var lineNumber = 0;

        foreach (var rawLine in File.ReadLines(path))
        {
            lineNumber++;
            var line = rawLine.Trim();
            // Only whole lines are comments. A ';' or '#' after a value stays part of that value.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';'))
                continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Every section other than "common" becomes a proxy, so a repeated name gives two
                // proxies. A second [common] switches back to the server settings.
                section = line[1..^1].Trim();
                proxy = null;
                if (section != "common")
                {
                    proxy = new ProxyConfig { Name = section };
                    config.Proxies.Add(proxy);
                }
                continue;
            }

            var eq = line.IndexOf('=');
            // eq <= 0 covers both a line without '=' and an empty key. Keys before the first
            // section also fail.
            if (eq <= 0 || section == null)
                throw new FormatException($"line {lineNumber}: expected key = value inside a section");

            var key = line[..eq].Trim();
            // The split is at the first '=', so a value may itself contain '=', such as base64
            // padding.
            var value = line[(eq + 1)..].Trim();
            // Decryption comes before parsing, so ports and flags may be encrypted as well.
            if (ConfigCrypto.IsEncrypted(value))
            {
                value = ConfigCrypto.Decrypt(value);
                encrypted = true;
            }

            if (proxy == null)
            {
                // Unknown keys are ignored, such as "type = tcp" in a proxy section.
                switch (key)
                {
                    case "server_addr": config.ServerAddress = value; break;
                    case "server_port": config.ServerPort = ParsePort(key, value, lineNumber); break;
                    case "token": config.Token = value; break;
                    case "tls_enable": config.TlsEnable = ParseBool(key, value, lineNumber); break;
                    case "tls_skip_verify": config.TlsSkipVerify = ParseBool(key, value, lineNumber); break;
                    case "use_compression": config.UseCompression = ParseBool(key, value, lineNumber); break;
                }
            }
            else
            {
                switch (key)
                {
                    case "local_ip": proxy.LocalIp = value; break;
                    case "local_port": proxy.LocalPort = ParsePort(key, value, lineNumber); break;
                    case "remote_port": proxy.RemotePort = ParsePort(key, value, lineNumber); break;
                }
            }
        }

        // A port of 0 can only mean the key was never given, because ParsePort rejects 0.
        if (string.IsNullOrEmpty(config.ServerAddress) || config.ServerPort == 0)
            throw new FormatException("[common] needs server_addr and server_port");
        foreach (var p in config.Proxies)
        {
            if (p.LocalPort == 0 || p.RemotePort == 0)
                throw new FormatException($"[{p.Name}] needs local_port and remote_port");
        }

        // This is set only after validation, so a failed load leaves the flag as it was.
        Logger.ConfigWasEncrypted = encrypted;
        return config;
    }

    private static int ParsePort(string key, string value, int lineNumber) =>
        int.TryParse(value, out var port) && port is > 0 and <= 65535
            ? port
            : throw new FormatException($"line {lineNumber}: {key} must be a port number, not '{value}'");

    /// <summary>
    /// bool.TryParse takes "true" or "false" in any case, but not "1" or "yes".
    /// </summary>
    private static bool ParseBool(string key, string value, int lineNumber) =>
        bool.TryParse(value, out var flag)
            ? flag
            : throw new FormatException($"line {lineNumber}: {key} must be true or false, not '{value}'");
}
