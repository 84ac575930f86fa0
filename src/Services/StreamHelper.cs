namespace SWGLauncher.Services;

/// <summary>The copy loop and percentage that every download and copy shares.</summary>
public static class StreamHelper
{
    /// <summary>1 MiB: large enough that a game file copies in few reads.</summary>
    public const int DefaultCopyBuffer = 1 << 20;

    /// <summary>Copies source to destination, telling <paramref name="onBytes"/> each count as it is written.</summary>
    public static async Task CopyAsync(Stream source, Stream destination, Action<long> onBytes, CancellationToken ct)
    {
        byte[] buffer = new byte[DefaultCopyBuffer];
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), ct);
            onBytes(read);
        }
    }

    /// <summary>done of total as 0 to 100; nothing to do counts as done.</summary>
    public static double Percent(long done, long total) =>
        total <= 0 ? 100 : Math.Clamp(done * 100.0 / total, 0, 100);
}
