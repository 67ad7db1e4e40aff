namespace pl.elmetix.MyDeskViewerP;

/// <summary>
/// The sending side of remote sessions, handed to the settings page by MainWindow. This viewer
/// build holds no members of it yet.
/// </summary>
internal sealed class MacSenderService
{
}
