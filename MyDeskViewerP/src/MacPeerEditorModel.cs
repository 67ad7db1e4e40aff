/*
 * Immutable record of a peer's editable fields, compared by value.
 */
namespace pl.elmetix.MyDeskViewerP;

internal sealed record MacPeerEditorModel(
    double PeerId,
    string MachineId,
    string UserMachine,
    string OwnName,
    string GroupName,
    int Merge,
    string AccessPassword);
