using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SimpleTunnel.GetPorts;

public static class DeviceIdentifier
{
    /// <summary>
    /// Never returns null or empty unless localIp or the machine name is empty, since the final
    /// fallback is always a non-null string.
    /// </summary>
    public static string GetDeviceId(string? idGenPath = null, string? localIp = null)
    {
        string? result = null;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // On Windows the id comes from an external executable whose trimmed stdout is taken as
            // the id.
            result = GetWindowsDeviceId(idGenPath ?? "generateComputerId.exe");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            result = GetLinuxDeviceId();
        }

        if (!string.IsNullOrEmpty(result))
            return result;

        return localIp ?? Environment.MachineName;
    }

    private static string? GetWindowsDeviceId(string exePath)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(psi);
            if (process == null)
            {
                Console.WriteLine($"[DeviceId] Failed to start {exePath}");
                return null;
            }

            // Stdout is read to the end before waiting, which keeps a full pipe buffer from
            // blocking the child; the read itself has no timeout.
            var output = process.StandardOutput.ReadToEnd().Trim();
            // If the process is still running after 5 seconds, reading ExitCode throws and the
            // catch returns null.
            process.WaitForExit(5000);

            if (process.ExitCode == 0 && !string.IsNullOrEmpty(output))
            {
                Console.WriteLine($"[DeviceId] Got ID from {exePath}: {output}");
                return output;
            }

            Console.WriteLine($"[DeviceId] {exePath} returned exit code {process.ExitCode}");
            return null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DeviceId] Failed to run {exePath}: {ex.Message}");
            return null;
        }
    }

    private static string? GetLinuxDeviceId()
    {
        // Try to get MAC address from common network interfaces
        var interfaces = new[]
        {
            "eth0",
            "ens33",
            "enp0s3",
            "wlan0"
        };

        // The first listed interface with a readable non-zero MAC wins, so the id depends on this
        // order.
        foreach (var iface in interfaces)
        {
            try
            {
                var path = "/sys/class/net/" + iface + "/address";
                if (File.Exists(path))
                {
                    var mac = File.ReadAllText(path).Trim().Replace(":", "").ToLowerInvariant();
                    // An all-zero address is skipped as unusable for identifying the machine.
                    if (!string.IsNullOrEmpty(mac) && mac != "000000000000")
                    {
                        Console.WriteLine($"[DeviceId] Got MAC from {iface}: {mac}");
                        return mac;
                    }
                }
            }
            catch { }
        }

        Console.WriteLine("[DeviceId] Could not read MAC address");
        return null;
    }
}
