using System.Diagnostics;

namespace elmetix;

public static class elog
{
  /// <summary>
  /// Writes one trace line. With send, the line also goes to the remote log; the sender loop
  /// passes false so it never feeds itself.
  /// </summary>
  public static Task log(string file, string method, string message, bool send, string stage)
  {
    var line = $"{DateTimeOffset.UtcNow:O} [{stage}] {file}.{method}: {message}";
    Trace.WriteLine(line);
    if (send) elogService.TryEnqueue(line);
    return Task.CompletedTask;
  }
}
