namespace SWGLauncher.Models;

/// <summary>One progress report from a service: how far along (0 to 100) and what it is doing.</summary>
public sealed record ProgressInfo(double Percent, string Message);
