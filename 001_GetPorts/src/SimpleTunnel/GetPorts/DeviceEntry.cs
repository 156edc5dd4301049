namespace SimpleTunnel.GetPorts;

/// <summary>
/// A device from the local database: its CPU id and its address on the LAN.
/// </summary>
public record DeviceEntry(string CpuId, string LocalIp);
