namespace pl.elmetix.eViewCore;

public static class EViewSessionTimeout
{
  /// <summary>Minutes from 1 to 360.</summary>
  public static int Normalize(int minutes) => Math.Clamp(minutes, 1, 360);
}

public static class EViewDefaultStreamQuality
{
  /// <summary>0 is Auto, 1 to 10 are the profiles P1 to P10.</summary>
  public static int Normalize(int profileId) => Math.Clamp(profileId, 0, 10);
}

public static class EViewClipboardOptions
{
  public const int Synchronization = 1;
  public const int AlwaysShowCopyNotification = 2;

  /// <summary>Unknown bits are dropped.</summary>
  public static int Normalize(int flags) => flags & (Synchronization | AlwaysShowCopyNotification);

  public static bool IsSynchronizationEnabled(int flags) => (flags & Synchronization) != 0;

  public static bool IsAlwaysShowCopyNotificationEnabled(int flags) => (flags & AlwaysShowCopyNotification) != 0;

  public static int SetFlag(int value, int flag, bool on) => on ? value | flag : value & ~flag;
}
