namespace SWGLauncher;

/// <summary>A screen resolution, shown as "width x height".</summary>
public sealed record Resolution(int Width, int Height)
{
    /// <summary>
    /// Two values with the same width and height compare equal as a record, and this text is what a
    /// list of resolutions shows.
    /// </summary>
    public override string ToString() => $"{Width} x {Height}";
}
