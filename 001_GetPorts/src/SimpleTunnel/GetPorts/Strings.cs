namespace SimpleTunnel.GetPorts;

/// <summary>
/// The messages get_ports shows a user, in English or, after SetLanguage("zh-CN"), in Simplified
/// Chinese.
/// </summary>
public static class Strings
{
    private static bool _chinese;

    public static void SetLanguage(string code)
    {
        _chinese = code.Equals("zh-CN", StringComparison.OrdinalIgnoreCase);
    }

    public static string DatabaseConnectionFailed => _chinese
        ? "[GetPorts] 未找到设备：无法连接本地数据库或数据库中没有设备。请检查 sql.udl 和数据库连接。"
        : "[GetPorts] No device found: the local database could not be reached or holds no device. Check sql.udl and the database connection.";

    /// <summary>
    /// {0} is the CPU id, {1} the legacy server's id.
    /// </summary>
    public static string LegacyServerConflict => _chinese
        ? "[GetPorts] 设备 {0} 仍分配在旧服务器 {1} 上。请先将其迁移到新服务器，然后重新运行 get_ports。"
        : "[GetPorts] Device {0} is still assigned to legacy server {1}. Migrate it to a current server, then run get_ports again.";
}
