// Stand-in for the account service (see Program.cs): accounts, sessions, two-factor codes, account
// settings, groups, saved computers and machine access, kept in memory.
using System.Security.Cryptography;
using System.Text;
using OtpNet;
using pl.elmetix.eViewCore;

namespace StandIn;

internal sealed class AccountApi(string chatHost, int chatPort)
{
  private readonly object _sync = new();
  private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
  private readonly Dictionary<string, Account> _sessions = new();
  private readonly Dictionary<string, Machine> _machines = new();
  private int _nextPeerId;

  public bool IsSession(string token)
  {
    lock (_sync) return _sessions.ContainsKey(token);
  }

  public void Map(WebApplication app)
  {
    app.MapPost("/api/auth/sign-in", (SignInBody body) => Locked(() => SignIn(body)));
    app.MapPost("/api/auth/sign-out", (HttpRequest request) => Locked(() =>
    {
      _sessions.Remove(Token(request));
      return Results.Json(new EViewApiOkResponse { Ok = true });
    }));
    app.MapPost("/api/machine/{area}/{verb}", (string area, string verb, MachineBody body) =>
        Locked(() => MachineCall(area + "/" + verb, body)));
    app.MapGet("/api/account/bootstrap", (HttpRequest request) => WithAccount(request, account =>
        Results.Json(new EViewApiBootstrapResponse
        {
          Groups = [.. account.Groups], Peers = [.. account.Peers], ChatHost = chatHost, ChatPort = chatPort
        })));
    app.MapPost("/api/account/groups", (HttpRequest request, NameBody body) => WithAccount(request, account =>
    {
      var name = string.IsNullOrWhiteSpace(body.Name) ? "All" : body.Name.Trim();
      var group = account.Groups.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
      if (group is null)
        account.Groups.Add(group = new EViewApiGroupDto { Id = account.Groups.Max(x => x.Id) + 1, Name = name });
      return Results.Json(group);
    }));
    app.MapPost("/api/account/peers", (HttpRequest request, EViewApiPeerUpsertRequest body) => WithAccount(request, account =>
    {
      if (string.IsNullOrWhiteSpace(body.MachineId))
        return Fail(400, "machine_id_required", "Machine ID is required.");
      if (account.Groups.All(x => x.Id != body.GroupId))
        return Fail(400, "group_not_found", "The group does not exist.");
      var peer = account.Peers.FirstOrDefault(x => x.Id == body.PeerId);
      if (peer is null && body.PeerId != 0)
        return Fail(404, "peer_not_found", "The saved computer does not exist.");
      if (peer is null) account.Peers.Add(peer = new EViewApiPeerDto { Id = ++_nextPeerId });
      peer.MachineId = body.MachineId;
      peer.UserMachine = body.UserMachine;
      peer.OwnName = body.OwnName;
      peer.GroupId = body.GroupId;
      peer.GroupName = body.GroupName;
      peer.Merge = body.Merge;
      peer.AccessPassword = body.AccessPassword;
      return Results.Json(new EViewApiPeerUpsertResponse { Id = peer.Id });
    }));
    app.MapGet("/api/account/settings", (HttpRequest request) => WithAccount(request, account => Results.Json(account.Settings)));
    app.MapPut("/api/account/settings", (HttpRequest request, EViewApiSettingsUpdateRequest body) => WithAccount(request, account =>
    {
      var settings = account.Settings;
      if (body.AllowBetaUpdatesSpecified) settings.AllowBetaUpdates = body.AllowBetaUpdates;
      if (body.SessionTimeoutEnabledSpecified) settings.SessionTimeoutEnabled = body.SessionTimeoutEnabled;
      if (body.SessionTimeoutMinutesSpecified) settings.SessionTimeoutMinutes = EViewSessionTimeout.Normalize(body.SessionTimeoutMinutes);
      if (body.DefaultStreamQualityProfileIdSpecified)
        settings.DefaultStreamQualityProfileId = EViewDefaultStreamQuality.Normalize(body.DefaultStreamQualityProfileId);
      if (body.ClipboardOptionsSpecified) settings.ClipboardOptions = EViewClipboardOptions.Normalize(body.ClipboardOptions);
      return Results.Json(settings);
    }));
    app.MapGet("/api/account/mfa", (HttpRequest request) => WithAccount(request, account =>
        Results.Json(new EViewApiMfaStatusResponse { Enabled = account.MfaSecret is not null })));
    app.MapPost("/api/account/mfa/setup", (HttpRequest request) => WithAccount(request, account =>
    {
      if (account.MfaSecret is not null) return Fail(409, "mfa_already_enabled", "Two-factor authentication is already on.");
      var secret = account.PendingMfaSecret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
      return Results.Json(new EViewApiMfaSetupResponse
      {
        Secret = secret,
        OtpAuthUri = $"otpauth://totp/MyDeskViewer:{Uri.EscapeDataString(account.Email)}?secret={secret}&issuer=MyDeskViewer"
      });
    }));
    app.MapPost("/api/account/mfa/enable", (HttpRequest request, CodeBody body) => WithAccount(request, account =>
    {
      if (account.PendingMfaSecret is null) return Fail(400, "mfa_setup_missing", "Start the two-factor setup first.");
      if (!IsTotp(account.PendingMfaSecret, body.Code)) return Fail(400, "mfa_invalid", "The authenticator code is not valid.");
      account.MfaSecret = account.PendingMfaSecret;
      account.PendingMfaSecret = null;
      account.RecoveryCodes = Enumerable.Range(0, 8)
          .Select(_ => Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant())
          .ToList();
      return Results.Json(new EViewApiMfaStatusResponse { Enabled = true, RecoveryCodes = [.. account.RecoveryCodes] });
    }));
    app.MapPost("/api/account/mfa/disable", (HttpRequest request, CodeBody body) => WithAccount(request, account =>
    {
      if (account.MfaSecret is null) return Fail(400, "mfa_not_enabled", "Two-factor authentication is off.");
      if (!IsMfaCode(account, body.Code)) return Fail(400, "mfa_invalid", "The code is not valid.");
      account.MfaSecret = null;
      account.RecoveryCodes.Clear();
      return Results.Json(new EViewApiMfaStatusResponse { Enabled = false });
    }));
  }

  private IResult SignIn(SignInBody body)
  {
    var email = body.Email?.Trim() ?? "";
    if (email.Length == 0 || string.IsNullOrEmpty(body.Password))
      return Fail(400, "invalid_request", "E-mail and password are required.");
    var hash = Hash(body.Password);
    // The first sign-in of an unknown e-mail registers it.
    if (!_accounts.TryGetValue(email, out var account))
      _accounts[email] = account = new Account(email, hash);
    else if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(account.PasswordHash), Encoding.ASCII.GetBytes(hash)))
      return Fail(401, "invalid_credentials", "The e-mail or password is wrong.");

    if (account.MfaSecret is not null)
    {
      if (string.IsNullOrWhiteSpace(body.Code))
        return Fail(401, "mfa_required", "Enter the code from your authenticator app or a recovery code.");
      if (!IsMfaCode(account, body.Code))
        return Fail(401, "mfa_invalid", "The two-factor code is not valid.");
    }

    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    _sessions[token] = account;
    return Results.Json(new EViewApiSignInResponse { Token = token, Email = account.Email });
  }

  private IResult MachineCall(string call, MachineBody body)
  {
    if (string.IsNullOrWhiteSpace(body.MachineId) || string.IsNullOrWhiteSpace(body.MachineSecret))
      return Fail(400, "machine_invalid", "Machine ID and secret are required.");
    // A machine is registered with its secret on first contact; later calls must bring the same one.
    if (!_machines.TryGetValue(body.MachineId, out var machine))
      _machines[body.MachineId] = machine = new Machine(body.MachineSecret, RandomNumberGenerator.GetInt32(100000, 1000000).ToString());
    else if (machine.Secret != body.MachineSecret)
      return Fail(403, "machine_secret_rejected", "The machine secret does not match this machine ID.");

    var taken = body.Alias is not null &&
                _machines.Any(x => x.Key != body.MachineId && x.Value.Alias == body.Alias);
    switch (call)
    {
      case "password/set":
        if (body.Password is not { Length: >= 3 and <= 128 })
          return Fail(400, "password_invalid", "Access password must contain 3 to 128 characters.");
        machine.Password = body.Password;
        return Results.Json(new EViewApiMachineAccessPasswordResponse { Ok = true, Password = machine.Password });
      case "password/get":
        return Results.Json(new EViewApiMachineAccessPasswordResponse { Ok = true, Password = machine.Password });
      case "preference/set":
        machine.AllowWithoutPrompt = body.AllowWithoutPrompt ?? machine.AllowWithoutPrompt;
        return Results.Json(new EViewApiMachineAccessPreferenceResponse { Ok = true, AllowWithoutPrompt = machine.AllowWithoutPrompt });
      case "preference/get":
        return Results.Json(new EViewApiMachineAccessPreferenceResponse { Ok = true, AllowWithoutPrompt = machine.AllowWithoutPrompt });
      case "alias/check" when body.Alias is not null:
        return Results.Json(new EViewApiMachineAliasResponse
        {
          Ok = true, Alias = machine.Alias, Available = !taken, Code = taken ? "alias_taken" : ""
        });
      case "alias/set" when body.Alias is not null:
        if (taken) return Fail(409, "alias_taken", "This custom ID is already in use.");
        machine.Alias = body.Alias;
        return Results.Json(new EViewApiMachineAliasResponse { Ok = true, Alias = machine.Alias });
      case "alias/get":
        return Results.Json(new EViewApiMachineAliasResponse { Ok = true, Alias = machine.Alias });
      default:
        return Fail(400, "invalid_request", "Unknown machine call: " + call);
    }
  }

  private IResult WithAccount(HttpRequest request, Func<Account, IResult> action) => Locked(() =>
      _sessions.TryGetValue(Token(request), out var account)
          ? action(account)
          : Fail(401, "unauthorized", "Sign in to your MyDeskViewer account first."));

  private IResult Locked(Func<IResult> action)
  {
    lock (_sync) return action();
  }

  /// <summary>A current authenticator code (one 30 s step of drift allowed), else an unused recovery code.</summary>
  private static bool IsMfaCode(Account account, string? code) =>
      IsTotp(account.MfaSecret!, code) || account.RecoveryCodes.Remove(code?.Trim().ToLowerInvariant() ?? "");

  private static bool IsTotp(string secret, string? code) =>
      new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(code?.Trim() ?? "", out _, VerificationWindow.RfcSpecifiedNetworkDelay);

  private static string Token(HttpRequest request)
  {
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
  }

  private static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

  private static IResult Fail(int status, string code, string message) =>
      Results.Json(new EViewApiError(code, message), statusCode: status);

  private sealed record SignInBody(string? Email, string? Password, string? Code);

  private sealed record MachineBody(string? MachineId, string? MachineSecret, string? Password, bool? AllowWithoutPrompt, string? Alias);

  private sealed record NameBody(string? Name);

  private sealed record CodeBody(string? Code);

  private sealed class Machine(string secret, string password)
  {
    public string Secret { get; } = secret;
    public string Password { get; set; } = password;
    public bool AllowWithoutPrompt { get; set; }
    public string? Alias { get; set; }
  }

  private sealed class Account(string email, string passwordHash)
  {
    public string Email { get; } = email;
    public string PasswordHash { get; } = passwordHash;
    public EViewApiSettingsDto Settings { get; } = new() { SessionTimeoutMinutes = 20, ClipboardOptions = 1 };
    public List<EViewApiGroupDto> Groups { get; } = [new() { Id = 1, Name = "All" }];
    public List<EViewApiPeerDto> Peers { get; } = [];
    public string? MfaSecret { get; set; }
    public string? PendingMfaSecret { get; set; }
    public List<string> RecoveryCodes { get; set; } = [];
  }
}
