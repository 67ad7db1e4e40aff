/*
 * Wraps one HttpClient whose base address is read from the environment when the client is created,
 * with an optional bearer header. Each endpoint method is one line naming the HTTP method, path,
 * body and answer type. All of them go through SendAsync, which serializes the body and sends it.
 * SendAsync turns a non-success answer into an EViewApiException and otherwise reads the answer as
 * JSON. Machine calls put the machine ID and secret in a POST body; account calls rely on the
 * bearer header.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace pl.elmetix.eViewCore;

/// <summary>
/// Client of the account API: JSON over HTTP. The base address comes from ELMETIX_API_URL.
/// Machine calls are signed by the machine ID and secret; account calls by the bearer token.
/// </summary>
public sealed class api : IDisposable
{
  public const string DefaultBaseAddress = "https://api.elmetix.example/";
  /// <summary>
  /// Web defaults give camelCase property names and case-insensitive matching when reading.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
  private readonly HttpClient _http;

  public api(string? accessToken, HttpMessageHandler? handler = null)
  {
    // When a handler is given, every request goes through it instead of a default handler.
    _http = handler is null ? new HttpClient() : new HttpClient(handler);
    _http.BaseAddress = BaseAddress;
    // With a null or empty token, no Authorization header is sent.
    if (!string.IsNullOrEmpty(accessToken))
      _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
  }

  /// <summary>
  /// Read again on each access: an unset or empty ELMETIX_API_URL gives DefaultBaseAddress. An
  /// instance keeps the address it read when it was built.
  /// </summary>
  public static Uri BaseAddress =>
      new(Environment.GetEnvironmentVariable("ELMETIX_API_URL") is { Length: > 0 } url ? url : DefaultBaseAddress);

  /// <summary>
  /// The getters are POST too, so the secret travels in the body rather than in the query string.
  /// </summary>
  public Task<EViewApiMachineAccessPasswordResponse> GetMachineAccessPasswordAsync(string machineId, string machineSecret, CancellationToken ct) =>
      SendAsync<EViewApiMachineAccessPasswordResponse>(HttpMethod.Post, "api/machine/password/get", new { machineId, machineSecret }, ct);

  public Task<EViewApiMachineAccessPasswordResponse> SetMachineAccessPasswordAsync(string machineId, string machineSecret, string password, CancellationToken ct) =>
      SendAsync<EViewApiMachineAccessPasswordResponse>(HttpMethod.Post, "api/machine/password/set", new { machineId, machineSecret, password }, ct);

  public Task<EViewApiMachineAccessPreferenceResponse> GetMachineAccessPreferenceAsync(string machineId, string machineSecret, CancellationToken ct) =>
      SendAsync<EViewApiMachineAccessPreferenceResponse>(HttpMethod.Post, "api/machine/preference/get", new { machineId, machineSecret }, ct);

  public Task<EViewApiMachineAccessPreferenceResponse> SetMachineAccessPreferenceAsync(string machineId, string machineSecret, bool allowWithoutPrompt, CancellationToken ct) =>
      SendAsync<EViewApiMachineAccessPreferenceResponse>(HttpMethod.Post, "api/machine/preference/set", new { machineId, machineSecret, allowWithoutPrompt }, ct);

  public Task<EViewApiMachineAliasResponse> GetMachineAliasAsync(string machineId, string machineSecret, CancellationToken ct) =>
      SendAsync<EViewApiMachineAliasResponse>(HttpMethod.Post, "api/machine/alias/get", new { machineId, machineSecret }, ct);

  public Task<EViewApiMachineAliasResponse> SetMachineAliasAsync(string machineId, string machineSecret, string alias, CancellationToken ct) =>
      SendAsync<EViewApiMachineAliasResponse>(HttpMethod.Post, "api/machine/alias/set", new { machineId, machineSecret, alias }, ct);

  public Task<EViewApiMachineAliasResponse> CheckMachineAliasAsync(string machineId, string machineSecret, string alias, CancellationToken ct) =>
      SendAsync<EViewApiMachineAliasResponse>(HttpMethod.Post, "api/machine/alias/check", new { machineId, machineSecret, alias }, ct);

  /// <summary>
  /// code may be null, and it is then written as null in the body.
  /// </summary>
  public Task<EViewApiSignInResponse> SignInAsync(string email, string password, string? code, CancellationToken ct = default) =>
      SendAsync<EViewApiSignInResponse>(HttpMethod.Post, "api/auth/sign-in", new { email, password, code }, ct);

  /// <summary>
  /// Sent without a body, so only the bearer header identifies the session.
  /// </summary>
  public Task<EViewApiOkResponse> SignOutAsync(CancellationToken ct = default) =>
      SendAsync<EViewApiOkResponse>(HttpMethod.Post, "api/auth/sign-out", null, ct);

  public Task<EViewApiBootstrapResponse> GetBootstrapAsync(CancellationToken ct = default) =>
      SendAsync<EViewApiBootstrapResponse>(HttpMethod.Get, "api/account/bootstrap", null, ct);

  public Task<EViewApiGroupDto> EnsureGroupAsync(string name, CancellationToken ct = default) =>
      SendAsync<EViewApiGroupDto>(HttpMethod.Post, "api/account/groups", new { name }, ct);

  /// <summary>
  /// Creating and updating share this POST; the answer holds the id of the saved computer.
  /// </summary>
  public Task<EViewApiPeerUpsertResponse> UpsertPeerAsync(EViewApiPeerUpsertRequest request, CancellationToken ct = default) =>
      SendAsync<EViewApiPeerUpsertResponse>(HttpMethod.Post, "api/account/peers", request, ct);

  public Task<EViewApiSettingsDto> GetSettingsAsync(CancellationToken ct) =>
      SendAsync<EViewApiSettingsDto>(HttpMethod.Get, "api/account/settings", null, ct);

  /// <summary>
  /// The PUT returns the whole settings object as it stands after the update.
  /// </summary>
  public Task<EViewApiSettingsDto> UpdateSettingsAsync(EViewApiSettingsUpdateRequest request, CancellationToken ct) =>
      SendAsync<EViewApiSettingsDto>(HttpMethod.Put, "api/account/settings", request, ct);

  public Task<EViewApiMfaStatusResponse> GetMfaStatusAsync(CancellationToken ct) =>
      SendAsync<EViewApiMfaStatusResponse>(HttpMethod.Get, "api/account/mfa", null, ct);

  public Task<EViewApiMfaSetupResponse> BeginMfaSetupAsync(CancellationToken ct) =>
      SendAsync<EViewApiMfaSetupResponse>(HttpMethod.Post, "api/account/mfa/setup", null, ct);

  public Task<EViewApiMfaStatusResponse> EnableMfaAsync(string code, CancellationToken ct) =>
      SendAsync<EViewApiMfaStatusResponse>(HttpMethod.Post, "api/account/mfa/enable", new { code }, ct);

  public Task<EViewApiMfaStatusResponse> DisableMfaAsync(string code, CancellationToken ct) =>
      SendAsync<EViewApiMfaStatusResponse>(HttpMethod.Post, "api/account/mfa/disable", new { code }, ct);

  public void Dispose() => _http.Dispose();

  private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
  {
    // A null body sends no content. Otherwise the body is serialized by its runtime type, so the
    // anonymous objects above keep all their properties.
    using var request = new HttpRequestMessage(method, path)
    {
      Content = body is null ? null : JsonContent.Create(body, body.GetType(), options: Json)
    };
    using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
    // On failure the body is read as EViewApiError. A body that is not such JSON falls back to a
    // code like http_500 and a message built from the status and reason phrase.
    if (!response.IsSuccessStatusCode)
    {
      EViewApiError? error = null;
      try { error = await response.Content.ReadFromJsonAsync<EViewApiError>(Json, ct).ConfigureAwait(false); }
      catch (JsonException) { }
      throw new EViewApiException(
          error?.Code ?? $"http_{(int)response.StatusCode}",
          error?.Message ?? $"The server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
    }

    // A success whose JSON is the literal null gives null here and becomes an empty_response
    // error, so callers never get null.
    return await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false) ??
           throw new EViewApiException("empty_response", "The server sent an empty answer.");
  }
}

/// <summary>A non-success answer; Code is the server's error code, such as machine_secret_rejected.</summary>
public sealed class EViewApiException(string code, string message) : Exception(message)
{
  /// <summary>
  /// Callers branch on it; MainWindow signs out when it is unauthorized.
  /// </summary>
  public string Code { get; } = code;
}
