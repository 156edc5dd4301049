namespace SimpleTunnel.GetPorts;

public static class SettingsReader
{
    /// <summary>
    /// The idGen tool's path, from an "idGen = path" line in settings.ini; empty when the file or
    /// the value is missing.
    /// </summary>
    public static string GetIdGenPath(string settingsFile)
    {
        if (!File.Exists(settingsFile))
            return "";

        foreach (var line in File.ReadLines(settingsFile))
        {
            var eq = line.IndexOf('=');
            if (eq > 0 && line[..eq].Trim().Equals("idGen", StringComparison.OrdinalIgnoreCase))
                return line[(eq + 1)..].Trim().Trim('"');
        }
        return "";
    }
}
