/*
 * Works out where the app's runtime files live: the web content root, the bundled mpv executable
 * and its optional input config, and a per-user data folder. Each public property is computed once
 * by its resolver and then returns that same value.
 */
using System;
using System.IO;

namespace EvtaRo;

public static class AppPaths
{
    public static string ExeDir => AppContext.BaseDirectory;

    /// <summary>Webapp-bestanden (app.html, apps.json, win-api.js).
    /// Volgorde: (1) bundel runtime/webapp, (2) voorload — map met public/app.html, (3) exe-map/public.</summary>
    private static string ResolveWebRoot()
    {
        var bundled = Path.Combine(ExeDir, "runtime", "webapp");
        if (File.Exists(Path.Combine(bundled, "app.html"))) return bundled;

        // Walks from the executable folder up to the drive root and returns the first ancestor
        // that holds public/app.html, so the nearest match wins.
        for (var dir = new DirectoryInfo(ExeDir); dir != null; dir = dir.Parent!)
        {
            var candidate = Path.Combine(dir.FullName, "public", "app.html");
            if (File.Exists(candidate)) return Path.Combine(dir.FullName, "public");
        }

        var beside = Path.Combine(ExeDir, "public");
        if (File.Exists(Path.Combine(beside, "app.html"))) return beside;
        // When no candidate holds app.html, the bundled path is still returned; MainWindow checks
        // that the folder exists before using it.
        return bundled;
    }

    private static string? ResolveMpv()
    {
        var bundled = Path.Combine(ExeDir, "runtime", "mpv", "mpv.exe");
        if (File.Exists(bundled)) return bundled;
        return null; // App start zonder mpv; Play() werpt dan een nette fout
    }

    private static string? ResolveInputConf()
    {
        var bundled = Path.Combine(ExeDir, "runtime", "mpv-input.conf");
        if (File.Exists(bundled)) return bundled;
        var inner = Path.Combine(ExeDir, "runtime", "mpv", "mpv-input.conf");
        if (File.Exists(inner)) return inner;
        return null;
    }

    private static string ResolveDataDir()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dir = Path.Combine(local, "Altavia", "data");
        // CreateDirectory also succeeds when the folder already exists, so every start can call
        // it.
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string WebRoot { get; } = ResolveWebRoot();
    public static string? MpvExe { get; } = ResolveMpv();
    public static string? MpvInputConf { get; } = ResolveInputConf();
    public static string DataDir { get; } = ResolveDataDir();
}
