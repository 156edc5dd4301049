namespace SimpleTunnel.Shared;

/// <summary>
/// Console log with a timestamp, a level and a category per line. When ConfigWasEncrypted is set,
/// the Mask methods hide the server address and ports, as the encrypted frpc.ini does.
/// </summary>
public static class Logger
{
    private static readonly object ConsoleLock = new();

    public static bool ConfigWasEncrypted { get; set; }
    public static bool VerboseHeartbeat { get; set; }

    public static void Debug(string category, string message) => Write("DBG", category, message, ConsoleColor.DarkGray);
    public static void Info(string category, string message) => Write("INF", category, message, ConsoleColor.Gray);
    public static void Warning(string category, string message) => Write("WRN", category, message, ConsoleColor.Yellow);
    public static void Error(string category, string message) => Write("ERR", category, message, ConsoleColor.Red);
    public static void Success(string category, string message) => Write("OK ", category, message, ConsoleColor.Green);

    /// <summary>
    /// A message the server sent back, such as the reason for a refusal.
    /// </summary>
    public static void ServerMessage(string message) => Write("SRV", "Server", message, ConsoleColor.Cyan);

    public static void ConnectionStats(string connectionId, long bytesIn, long bytesOut, TimeSpan elapsed) =>
        Info("Stats", $"[{connectionId}] in={bytesIn} B, out={bytesOut} B, duration={elapsed.TotalSeconds:F1}s");

    public static string MaskIp(string ip) => ConfigWasEncrypted ? "***" : ip;

    public static string MaskPort(int port) => ConfigWasEncrypted ? "xxxx" : port.ToString();

    public static string MaskServer(string address, int port) => $"{MaskIp(address)}:{MaskPort(port)}";

    private static void Write(string level, string category, string message, ConsoleColor color)
    {
        lock (ConsoleLock)
        {
            Console.ForegroundColor = color;
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] [{category}] {message}");
            Console.ResetColor();
        }
    }
}
