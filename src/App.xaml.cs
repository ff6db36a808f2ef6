using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using FreeExeLock.Core;
using Microsoft.Win32;

namespace FreeExeLock;

public partial class App : Application
{
    private const string ProfilesKey = @"Software\FreeExeLock\Profiles";

    private async void AppStartup(object sender, StartupEventArgs e)
    {
        string? Option(string name) { var i = Array.IndexOf(e.Args, name); return i >= 0 && i + 1 < e.Args.Length ? e.Args[i + 1] : null; }
        var dataDirectory = Option("--data-dir") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FreeExeLock");
        // The elevated copy waits for the old one, so the old session lock is released first.
        if (int.TryParse(Option("--wait-for-exit"), NumberStyles.None, CultureInfo.InvariantCulture, out var processId))
            try { using var previous = Process.GetProcessById(processId); previous.WaitForExit(); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { }
        var brand = new BrandSettings();
        if (Option("--export-brand-preview") is { } preview)
        {
            await new MainWindow(new LockerStore(dataDirectory), brand).ExportBrandPreviewAsync(preview);
            Shutdown(0);
            return;
        }
        if (e.Args.Contains("--uninstall-check"))
        {
            var approved = true;
            // The data folder is checked only when it holds a vault: a folder that never had a
            // password has no locked EXE. Registered profiles are always checked.
            var profiles = RegisteredProfiles().ToList();
            if (new LockerStore(dataDirectory) is { IsInitialized: true } dataStore) profiles.Add(dataStore.DataDirectory);
            foreach (var profile in profiles.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var window = new MainWindow(new LockerStore(profile), brand, uninstallCheck: true);
                window.ShowDialog();
                approved &= window.UninstallApproved;
            }
            Shutdown(approved ? 0 : 1);
            return;
        }
        new MainWindow(new LockerStore(dataDirectory), brand, registerProfile: RegisterProfile).ShowDialog();
        Shutdown(0);
    }

    private static IEnumerable<string> RegisteredProfiles()
    {
        using var key = Registry.CurrentUser.OpenSubKey(ProfilesKey);
        return key?.GetValueNames() ?? [];
    }

    private static void RegisterProfile(string dataDirectory)
    {
        using var key = Registry.CurrentUser.CreateSubKey(ProfilesKey);
        key.SetValue(dataDirectory, dataDirectory);
    }
}
