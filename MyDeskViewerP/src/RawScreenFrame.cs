namespace pl.elmetix.MyDeskViewerP;

/// <summary>
/// One display capture frame, already flattened to BGRA bytes.
/// </summary>
public sealed class RawScreenFrame
{
    /// <summary>
    /// Stride is stored apart from Width, so rows may be padded. No sizes or buffer length are
    /// checked here.
    /// </summary>
    public RawScreenFrame(int width, int height, int stride, byte[] bgra, long version = 0)
    {
        Width = width;
        Height = height;
        Stride = stride;
        Bgra = bgra;
        Version = version;
    }

    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public byte[] Bgra { get; }
    /// <summary>
    /// Defaults to 0 when the caller gives no version.
    /// </summary>
    public long Version { get; }
}
