namespace SimpleTunnel.Shared;

public static class Version
{
    /// <summary>
    /// A const is copied into calling assemblies at build time, so they see a change only once
    /// rebuilt.
    /// </summary>
    public const string FullVersion = "1.0.0";
}
