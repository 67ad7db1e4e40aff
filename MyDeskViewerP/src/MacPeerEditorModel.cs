using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using elmetix;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerP;

/// <summary>
/// One peer's editable fields. As a record, instances compare by value.
/// </summary>
internal sealed record MacPeerEditorModel(
    double PeerId,
    string MachineId,
    string UserMachine,
    string OwnName,
    string GroupName,
    int Merge,
    string AccessPassword);
