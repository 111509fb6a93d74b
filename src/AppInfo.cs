namespace NinjaSagaEvo.Launcher;

/// <summary>
/// The launcher's own identity, as the site sees it and as the update check compares it.
/// </summary>
internal static class AppInfo
{
    /// <summary>Read back from the assembly, so the project file's Version is the one source.</summary>
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version!.ToString(3);

    /// <summary>The User-Agent product token, in name/version form.</summary>
    public static string UserAgentToken { get; } = $"{typeof(AppInfo).Assembly.GetName().Name}/{Version}";
}
