namespace pl.elmetix.MyDeskViewerP;

/// <summary>
/// Migawka danych dostępu do maszyny używana przez viewer Mac.
/// </summary>
internal sealed record MacMachineAccessSnapshot(string MachineId, string Password, bool AllowWithoutPassword);
