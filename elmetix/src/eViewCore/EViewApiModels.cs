/*
 * Data shapes exchanged with the account API. api.SendAsync reads and writes them with web JSON
 * defaults, so properties map to camelCase names. Machine-access answers carry an Ok flag next to
 * their value. Account answers return groups, saved computers, chat server details, settings and
 * two-factor state.
 */
namespace pl.elmetix.eViewCore;

/// <summary>
/// Read from the body of a non-success answer; its Code and Message become an EViewApiException.
/// </summary>
public sealed record EViewApiError(string Code, string Message);

public sealed class EViewApiOkResponse
{
  public bool Ok { get; set; }
}

public sealed class EViewApiMachineAccessPasswordResponse
{
  public bool Ok { get; set; }
  public string Password { get; set; } = "";
}

public sealed class EViewApiMachineAccessPreferenceResponse
{
  public bool Ok { get; set; }
  public bool AllowWithoutPrompt { get; set; }
}

public sealed class EViewApiMachineAliasResponse
{
  public bool Ok { get; set; }
  public string Code { get; set; } = "";
  /// <summary>
  /// Nullable, unlike the other strings here, so an answer may carry no alias.
  /// </summary>
  public string? Alias { get; set; }
  public bool Available { get; set; }
}

public sealed class EViewApiSignInResponse
{
  public string Token { get; set; } = "";
  public string Email { get; set; } = "";
}

public sealed class EViewApiGroupDto
{
  public int Id { get; set; }
  public string Name { get; set; } = "";
}

public sealed class EViewApiPeerDto
{
  /// <summary>
  /// Kept as a double; MainWindow casts it to int for the chat peer ID.
  /// </summary>
  public double Id { get; set; }
  public string MachineId { get; set; } = "";
  public string UserMachine { get; set; } = "";
  public string OwnName { get; set; } = "";
  public int GroupId { get; set; }
  public string GroupName { get; set; } = "";
  public int Merge { get; set; }
  public string AccessPassword { get; set; } = "";
}

/// <summary>
/// One call fills the Computers tab: the peers become the list, and MainWindow passes ChatHost and
/// ChatPort to the chat window.
/// </summary>
public sealed class EViewApiBootstrapResponse
{
  public List<EViewApiGroupDto> Groups { get; set; } = [];
  public List<EViewApiPeerDto> Peers { get; set; } = [];
  public string ChatHost { get; set; } = "";
  public int ChatPort { get; set; }
}

/// <summary>
/// Carries the same fields as EViewApiPeerDto, with the id named PeerId; api.UpsertPeerAsync posts
/// it and gets back the saved computer's id.
/// </summary>
public sealed class EViewApiPeerUpsertRequest
{
  /// <summary>0 creates a new saved computer; any other value updates that one.</summary>
  public double PeerId { get; set; }
  public string MachineId { get; set; } = "";
  public string UserMachine { get; set; } = "";
  public string OwnName { get; set; } = "";
  public int GroupId { get; set; }
  public string GroupName { get; set; } = "";
  public int Merge { get; set; }
  public string AccessPassword { get; set; } = "";
}

public sealed class EViewApiPeerUpsertResponse
{
  public double Id { get; set; }
}

/// <summary>
/// The Normalize methods of EViewSessionTimeout, EViewDefaultStreamQuality and
/// EViewClipboardOptions give these numbers their ranges: 1 to 360 minutes, profile 0 to 10, and
/// flag bits 1 and 2.
/// </summary>
public sealed class EViewApiSettingsDto
{
  public bool AllowBetaUpdates { get; set; }
  public bool SessionTimeoutEnabled { get; set; }
  public int SessionTimeoutMinutes { get; set; }
  public int DefaultStreamQualityProfileId { get; set; }
  public int ClipboardOptions { get; set; }
}

/// <summary>Only the fields whose Specified flag is set are changed.</summary>
public sealed class EViewApiSettingsUpdateRequest
{
  /// <summary>
  /// For example, to change only the timeout, set SessionTimeoutMinutesSpecified to true and
  /// SessionTimeoutMinutes to 30; the other pairs stay false and zero.
  /// </summary>
  public bool AllowBetaUpdatesSpecified { get; set; }
  public bool AllowBetaUpdates { get; set; }
  public bool SessionTimeoutEnabledSpecified { get; set; }
  public bool SessionTimeoutEnabled { get; set; }
  public bool SessionTimeoutMinutesSpecified { get; set; }
  public int SessionTimeoutMinutes { get; set; }
  public bool DefaultStreamQualityProfileIdSpecified { get; set; }
  public int DefaultStreamQualityProfileId { get; set; }
  public bool ClipboardOptionsSpecified { get; set; }
  public int ClipboardOptions { get; set; }
}

public sealed class EViewApiMfaStatusResponse
{
  public bool Enabled { get; set; }
  /// <summary>Filled only by the call that enables 2FA.</summary>
  public List<string> RecoveryCodes { get; set; } = [];
}

public sealed class EViewApiMfaSetupResponse
{
  public string Secret { get; set; } = "";
  public string OtpAuthUri { get; set; } = "";
}
