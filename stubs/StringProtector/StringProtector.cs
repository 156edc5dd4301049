// STAND-IN: get_ports hides its own strings behind StringProtector, whose decoder is not part of
// these sources. This stand-in decodes nothing: it looks each protected string up in
// protected-values.txt beside get_ports, which gives this machine's value for it.
namespace SimpleTunnel.GetPorts;

public static class StringProtector
{
    private static readonly Lazy<Dictionary<string, string>> Values = new(() =>
        File.ReadLines(Path.Combine(AppContext.BaseDirectory, "protected-values.txt"))
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#'))
            .Select(line => line.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries))
            .ToDictionary(parts => parts[0], parts => parts.Length > 1 ? parts[1] : ""));

    public static string Unprotect(string protectedText) =>
        Values.Value.TryGetValue(protectedText, out var value)
            ? value
            : throw new InvalidOperationException("protected-values.txt holds no value for this protected string");
}
