/*
 * Runs the password-gated manager window for protected EXE files on top of an ILockerStore. On
 * load it reads the saved theme and whether a password exists. It then shows either a
 * create-password form or an unlock form. A successful sign-in yields an ILockerSession, which
 * drives the file list, locking, restoring, recovery-kit export and password changes. Every long
 * operation goes through RunBusyAsync, which uses the shared _busy flag to allow one operation at
 * a time and turns failures into notices. _page and _session together decide which of the auth,
 * files and settings panels is visible.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FreeExeLock.Core;
using Microsoft.Win32;

namespace FreeExeLock;

public partial class MainWindow : Window
{
    private readonly ILockerStore _store;
    private readonly BrandSettings _brand;
    /// <summary>
    /// Null while the manager is locked. UpdatePanels and the action handlers use this to choose
    /// between the auth panel and the file list.
    /// </summary>
    private ILockerSession? _session;
    /// <summary>
    /// Whether the store already has a password. AuthenticateAsync uses it to choose Open or
    /// Create, and it turns on the extra rules for a new password.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Set only inside RunBusyAsync. Handlers check it first so a click during a running operation
    /// is ignored, and closing the window is refused while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Guards WindowLoaded so its one-time setup runs at most once. ExportBrandPreviewAsync sets it
    /// first so loading never touches the store.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Either "files" or "settings". The settings page wins over both the auth and files panels in
    /// UpdatePanels.
    /// </summary>
    private string _page = "files";
    private readonly bool _uninstallCheck;
    /// <summary>
    /// Called with the data directory after each successful sign-in, except in uninstall mode.
    /// </summary>
    private readonly Action<string>? _registerProfile;
    /// <summary>
    /// Non-null after registration failed. While it is set, adding new locks stays disabled, but
    /// restoring still works.
    /// </summary>
    private string? _registrationWarning;

    /// <summary>
    /// Shows a static empty file page in the light theme with the shell disabled, captures it to
    /// path, and closes. No session is opened and no store call is made.
    /// </summary>
    internal async Task ExportBrandPreviewAsync(string path)
    {
        _loaded = true;
        Theme.Apply("light");
        AuthPanel.Visibility = SettingsPanel.Visibility = Visibility.Collapsed;
        FilesPanel.Visibility = Visibility.Visible;
        EmptyPanel.Visibility = Visibility.Visible;
        ExeList.Visibility = Visibility.Collapsed;
        FilesSubtitle.Text = "Preview only · no programs locked";
        BusyText.Text = "Preview only · no files or permissions changed";
        Shell.IsEnabled = false;
        Show();
        // Waiting at ApplicationIdle priority lets layout and rendering finish, so the screenshot
        // shows the final visuals.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        await WindowScreenshotExporter.ExportAsync(this, path);
        Close();
    }

    /// <summary>
    /// Becomes true only in ContinueUninstallClick, after the open session reports zero items.
    /// </summary>
    public bool UninstallApproved { get; private set; }

    public MainWindow(ILockerStore store, BrandSettings brand, bool uninstallCheck = false, Action<string>? registerProfile = null)
    {
        _store = store;
        _brand = brand;
        _uninstallCheck = uninstallCheck;
        _registerProfile = registerProfile;
        // The brand's default theme is applied here. WindowLoaded replaces it with the saved
        // preference once that has been read.
        Theme.Apply(brand.DefaultTheme);
        InitializeComponent();
        BrandVisual.Apply(this, brand);
        Title = brand.Name;
        CaptionText.Text = brand.Name;
        BrandNameText.Text = brand.Name;
        BrandTaglineText.Text = brand.Tagline;
        VersionText.Text = "Version 8.1.0";
        UninstallContinueButton.Visibility = uninstallCheck ? Visibility.Visible : Visibility.Collapsed;
        AddExeButton.Visibility = EmptyAddExeButton.Visibility = uninstallCheck ? Visibility.Collapsed : Visibility.Visible;
        // No session exists yet, so this shows the auth panel unless the settings page is
        // selected.
        UpdatePanels();
    }

    private async void WindowLoaded(object sender, RoutedEventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        await RunBusyAsync("Opening manager…", async () =>
        {
            // The theme preference and IsInitialized are both read on the thread pool in one call
            // and returned as a tuple. This keeps disk access off the UI thread.
            var (theme, initialized) = await Task.Run(() => (Theme.LoadPreference(_store.DataDirectory, _brand.DefaultTheme), _store.IsInitialized));
            Theme.Apply(theme);
            _initialized = initialized;
            ConfigureAuth();
            UpdateThemeButtons();
            if (_uninstallCheck) ShowNotice("Uninstall safety check: restore every protected EXE in this profile, then choose Continue uninstall. Profile: " + _store.DataDirectory, warning: true);
        });
        // Focus is set after RunBusyAsync has re-enabled Shell, because a disabled control cannot
        // take keyboard focus.
        AuthPassword.Focus();
    }

    /// <summary>
    /// Resets the auth form for either a first-time password or an unlock. In uninstall mode it
    /// replaces the wording and hides the confirmation box.
    /// </summary>
    private void ConfigureAuth()
    {
        AuthTitle.Text = _initialized ? "Welcome back" : "Create your password";
        AuthDescription.Text = _initialized
            ? "Enter your management password to view and unlock your EXE files."
            : "One password to manage your protected EXE files.";
        AuthButton.Content = _initialized ? "Unlock manager" : "Create password";
        ConfirmPasswordPanel.Visibility = _initialized ? Visibility.Collapsed : Visibility.Visible;
        AuthPassword.Clear();
        AuthConfirmPassword.Clear();
        if (_uninstallCheck)
        {
            AuthTitle.Text = "Before you uninstall";
            AuthDescription.Text = "Unlock this profile and restore every EXE before removing its manager.";
            AuthButton.Content = "Verify management password";
            // In uninstall mode a profile with no password has nothing to verify, so the button
            // stays disabled.
            AuthButton.IsEnabled = _initialized;
            ConfirmPasswordPanel.Visibility = Visibility.Collapsed;
        }
    }

    private async void AuthClick(object sender, RoutedEventArgs e) => await AuthenticateAsync();
    private async void AuthKeyDown(object sender, KeyEventArgs e)
    {
        // Marking Enter as handled stops it from reaching other handlers after it starts
        // authentication.
        if (e.Key != Key.Enter || _busy) return;
        e.Handled = true;
        await AuthenticateAsync();
    }

    private async Task AuthenticateAsync()
    {
        if (_busy) return;
        // Both values are copied before the boxes are cleared, so every return path below leaves
        // the boxes empty.
        var password = AuthPassword.Password;
        var confirmation = AuthConfirmPassword.Password;
        AuthPassword.Clear();
        AuthConfirmPassword.Clear();
        if (password.Length == 0)
        {
            ShowNotice("Enter your management password.", true);
            AuthPassword.Focus();
            return;
        }
        // Length and confirmation checks apply only when a password is being created. An existing
        // password is only checked for being non-empty before the store verifies it.
        if (!_initialized && password.Length < 8)
        {
            ShowNotice("Use at least 8 characters for your management password.", true);
            AuthPassword.Focus();
            return;
        }
        if (!_initialized && password != confirmation)
        {
            ShowNotice("The passwords did not match. Please enter them again.", true);
            AuthPassword.Focus();
            return;
        }
        await RunBusyAsync(_initialized ? "Verifying password…" : "Creating password…", async () =>
        {
            // If Open or Create throws, RunBusyAsync shows the error and _session stays null. The
            // focus check after the busy block then returns the user to the password box.
            _session = await Task.Run(() => _initialized ? _store.Open(password) : _store.Create(password));
            if (!_uninstallCheck && _registerProfile != null)
            {
                // A registration failure does not stop sign-in. It only records the warning that
                // later disables new locks.
                try { await Task.Run(() => _registerProfile(_store.DataDirectory)); _registrationWarning = null; }
                catch (Exception exception) { _registrationWarning = "New locks are disabled because the recovery profile could not be registered. Existing EXEs can still be unlocked. " + exception.Message; }
            }
            password = "";
            confirmation = "";
            // Once a password has been created, the next sign-in after locking the manager uses
            // Open.
            _initialized = true;
            _page = "files";
            // Earlier notices are hidden before the list loads. The registration warning is then
            // shown again if one exists.
            NoticePanel.Visibility = Visibility.Collapsed;
            UpdatePanels();
            await RefreshListAsync();
            if (_registrationWarning != null) ShowNotice(_registrationWarning, true);
        });
        // These are the same variables the lambda captures. Clearing them here covers the case
        // where an exception skipped the clearing inside the lambda.
        password = "";
        confirmation = "";
        if (_session == null) AuthPassword.Focus();
    }

    private async void AddExeClick(object sender, RoutedEventArgs e)
    {
        if (_busy || _session is null) return;
        // In uninstall mode, or after a registration failure, adding is refused with a notice
        // instead of opening the picker.
        if (_uninstallCheck || _registrationWarning != null) { ShowNotice(_registrationWarning ?? "Restore the existing EXEs before uninstalling. New locks are disabled during this check.", true); return; }
        var picker = new OpenFileDialog
        {
            Title = "Choose an EXE to protect",
            Filter = "Windows applications (*.exe)|*.exe",
            CheckFileExists = true,
            Multiselect = false
        };
        if (picker.ShowDialog(this) != true) return;
        if (!Dialogs.ConfirmProtection(this, picker.FileName)) return;

        // The session is copied to a local so the thread-pool lambda works on the session that was
        // current when the action began.
        var session = _session;
        await RunBusyAsync("Locking EXE…", async () =>
        {
            var item = await Task.Run(() => session.Protect(picker.FileName));
            // Passing the new item's Id makes the refreshed list select the row that was just
            // added.
            await RefreshListAsync(item.Id);
            ShowNotice("EXE locked. Its contents were not changed. Export a recovery kit and keep it somewhere safe.");
        });
    }

    private async void RefreshClick(object sender, RoutedEventArgs e)
    {
        if (_session is null) return;
        await RunBusyAsync("Checking protection…", async () =>
        {
            await RefreshListAsync(Selected?.Id);
            ShowNotice("Protection status refreshed from the files on disk.");
        });
    }

    /// <summary>
    /// Rebuilds the list from the session. Items are enumerated and Inspect is called for each one
    /// on the thread pool, then ExeRow objects are built back on the UI thread.
    /// </summary>
    private async Task RefreshListAsync(Guid? select = null)
    {
        if (_session is null) return;
        var session = _session;
        var rows = (await Task.Run(() => session.Items.Select(item => (item, status: session.Inspect(item.Id))).ToList()))
            .Select(pair => new ExeRow(pair.item, pair.status))
            .ToList();
        ExeList.ItemsSource = rows;
        EmptyPanel.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ExeList.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        FilesSubtitle.Text = rows.Count == 0
            ? "A little privacy for the apps you choose."
            : $"{rows.Count} {(rows.Count == 1 ? "EXE" : "EXE files")} · Only this PC and Windows account";
        // The list gets new row objects on every refresh, so selection is restored by Id. An Id
        // that is not found clears the selection.
        if (select.HasValue) ExeList.SelectedItem = rows.FirstOrDefault(row => row.Id == select.Value);
        UpdateSelection();
        // In uninstall mode each refresh restates what is left: a warning while rows remain, a
        // plain notice once none do.
        if (_uninstallCheck) ShowNotice(rows.Count == 0 ? "No protected records remain in this profile. Continue uninstall to check any other registered profiles." : "Restore all protected records before uninstalling. Use Locate & unlock if a file was moved or renamed.", warning: rows.Count > 0);
    }

    private ExeRow? Selected => ExeList.SelectedItem as ExeRow;
    private void SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateSelection();

    /// <summary>
    /// Recomputes button states from the selection, _busy and the mode. RunBusyAsync calls this in
    /// its finally block because most of these states depend on _busy.
    /// </summary>
    private void UpdateSelection()
    {
        var row = Selected;
        // Missing files cannot be unlocked in place. For them the Locate button appears instead.
        UnlockButton.IsEnabled = row is not null && row.State != ProtectionState.Missing && !_busy;
        LocateButton.Visibility = row?.State == ProtectionState.Missing ? Visibility.Visible : Visibility.Collapsed;
        SelectedStatusText.Text = row is null ? "Select a file to inspect its protection." : row.Description;
        // Continue uninstall is enabled only when the open session holds no items.
        // ContinueUninstallClick checks this again before approving.
        UninstallContinueButton.IsEnabled = _uninstallCheck && !_busy && _session != null && _session.Items.Count == 0;
        AddExeButton.IsEnabled = EmptyAddExeButton.IsEnabled = !_uninstallCheck && _registrationWarning == null;
    }

    private async void ContinueUninstallClick(object sender, RoutedEventArgs e)
    {
        if (_busy || !_uninstallCheck || _session == null) return;
        // The count is checked inside RunBusyAsync so that a leftover record appears as an error
        // notice rather than an unhandled exception.
        await RunBusyAsync("Checking recovery records…", () => {
            if (_session.Items.Count != 0) throw new LockerException("Protected records remain. Restore every EXE before uninstalling.");
            UninstallApproved = true;
            return Task.CompletedTask;
        });
        if (UninstallApproved) Close();
    }

    private async void UnlockClick(object sender, RoutedEventArgs e)
    {
        if (_busy || _session is null || Selected is not { } row) return;
        // A null moved path restores the file at its recorded location.
        await RestoreAsync(row, null);
    }

    private async void LocateClick(object sender, RoutedEventArgs e)
    {
        if (_busy || _session is null || Selected is not { } row) return;
        // The picker starts with the row's display name filled in, and also allows non-.exe files
        // so a renamed file can still be chosen.
        var picker = new OpenFileDialog
        {
            Title = "Locate the original EXE",
            Filter = "Windows applications (*.exe)|*.exe|All files (*.*)|*.*",
            CheckFileExists = true,
            FileName = row.DisplayName
        };
        if (picker.ShowDialog(this) != true) return;
        await RestoreAsync(row, picker.FileName);
    }

    /// <summary>
    /// Asks for the password before going busy; a null answer means the dialog was cancelled. After
    /// Restore, the list is refreshed without keeping the selection. The notice becomes a warning
    /// when the result reports that the content changed.
    /// </summary>
    private async Task RestoreAsync(ExeRow row, string? movedPath)
    {
        var password = Dialogs.AskPassword(this, "Unlock EXE", $"Enter your management password to restore access to “{row.DisplayName}”. The EXE will not be launched.", "Unlock EXE");
        if (password is null || _session is null) return;
        var session = _session;
        await RunBusyAsync("Restoring file access…", async () =>
        {
            var result = await Task.Run(() => session.Restore(row.Id, password, movedPath));
            password = "";
            await RefreshListAsync();
            ShowNotice(result.Message + (result.ContentUnchanged ? "" : " Verify the software's source before opening it."), warning: !result.ContentUnchanged);
        });
        password = "";
    }

    /// <summary>
    /// The password is asked for before the file picker, and it is cleared if the picker is
    /// cancelled.
    /// </summary>
    private async void ExportRecoveryClick(object sender, RoutedEventArgs e)
    {
        if (_busy || _session is null) return;
        var password = Dialogs.AskPassword(this, "Export recovery kit", "Verify your management password. Keep the exported kit and your password safe so file access can be restored if this app's local settings are lost.", "Continue");
        if (password is null) return;
        var picker = new SaveFileDialog
        {
            Title = "Save recovery kit",
            Filter = "EXE Lock recovery kit (*.exelock-recovery)|*.exelock-recovery|All files (*.*)|*.*",
            FileName = "exe-lock-recovery-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture),
            AddExtension = true,
            DefaultExt = ".exelock-recovery",
            OverwritePrompt = false
        };
        if (picker.ShowDialog(this) != true) { password = ""; return; }
        var session = _session;
        await RunBusyAsync("Exporting recovery kit…", async () =>
        {
            await Task.Run(() =>
            {
                // The existence check runs in the background action. Its LockerException is
                // therefore shown as its own message by RunBusyAsync, and an existing kit is never
                // replaced.
                if (File.Exists(picker.FileName)) throw new LockerException("A recovery kit already exists at that location. Choose a new file name; existing recovery kits are never overwritten.");
                session.ExportRecovery(picker.FileName, password);
            });
            password = "";
            ShowNotice("Recovery kit saved. Keep it in a safe place outside this app's settings folder.");
        });
        password = "";
    }

    private async void ChangePasswordClick(object sender, RoutedEventArgs e)
    {
        if (_busy || _session is null) return;
        var change = Dialogs.AskPasswordChange(this);
        if (change is null) return;
        var session = _session;
        await RunBusyAsync("Changing password…", async () =>
        {
            await Task.Run(() => session.ChangePassword(change.Current, change.NewPassword));
            ShowNotice("Management password changed. Export a fresh recovery kit to keep your recovery information current.");
        });
        // The entered passwords are cleared after the busy block, whether the change succeeded or
        // failed.
        change.Clear();
    }

    /// <summary>
    /// Disposes the session and clears the list, then returns to the unlock form on the files page.
    /// </summary>
    private void LockManagerClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _session?.Dispose();
        _session = null;
        ExeList.ItemsSource = null;
        _page = "files";
        ConfigureAuth();
        UpdatePanels();
        ShowNotice("Manager locked. Existing EXE locks remain active.");
        AuthPassword.Focus();
    }

    private void FilesClick(object sender, RoutedEventArgs e) { _page = "files"; UpdatePanels(); }
    private void SettingsClick(object sender, RoutedEventArgs e) { _page = "settings"; UpdatePanels(); }

    /// <summary>
    /// Exactly one of the three panels is visible: settings when that page is chosen, otherwise
    /// files with a session or auth without one.
    /// </summary>
    private void UpdatePanels()
    {
        var settings = _page == "settings";
        SettingsPanel.Visibility = settings ? Visibility.Visible : Visibility.Collapsed;
        FilesPanel.Visibility = !settings && _session != null ? Visibility.Visible : Visibility.Collapsed;
        AuthPanel.Visibility = !settings && _session == null ? Visibility.Visible : Visibility.Collapsed;
        LockManagerButton.Visibility = _session == null ? Visibility.Collapsed : Visibility.Visible;
        ChangePasswordButton.IsEnabled = _session != null;
        PasswordSettingsDescription.Text = _session == null
            ? "Unlock the manager to change your password or export a recovery kit."
            : "A single password manages all protected EXE files. Current password verification is required to change it.";
        // SetResourceReference keeps the nav colours linked to the theme resources, so they follow
        // a later theme switch.
        FilesNav.SetResourceReference(Button.BackgroundProperty, settings ? "Sidebar" : "AccentSoft");
        FilesNav.SetResourceReference(Button.ForegroundProperty, settings ? "Muted" : "Accent");
        SettingsNav.SetResourceReference(Button.BackgroundProperty, settings ? "AccentSoft" : "Sidebar");
        SettingsNav.SetResourceReference(Button.ForegroundProperty, settings ? "Accent" : "Muted");
        UpdateThemeButtons();
    }

    private async void DarkClick(object sender, RoutedEventArgs e) => await ChangeThemeAsync("dark");
    private async void LightClick(object sender, RoutedEventArgs e) => await ChangeThemeAsync("light");
    /// <summary>
    /// The theme is applied before saving so the change shows at once. The list is then rebuilt
    /// because each ExeRow's StateBrush is read from Theme.Brush and rows have no change
    /// notification.
    /// </summary>
    private async Task ChangeThemeAsync(string theme)
    {
        if (_busy) return;
        Theme.Apply(theme);
        UpdateThemeButtons();
        await RunBusyAsync("Saving appearance…", async () =>
        {
            await Task.Run(() => Theme.SavePreference(_store.DataDirectory));
            if (_session != null) await RefreshListAsync(Selected?.Id);
            ShowNotice("Appearance saved.");
        });
    }

    private void UpdateThemeButtons()
    {
        DarkThemeButton.SetResourceReference(Button.BorderBrushProperty, Theme.Current == "dark" ? "Accent" : "Stroke");
        LightThemeButton.SetResourceReference(Button.BorderBrushProperty, Theme.Current == "light" ? "Accent" : "Stroke");
    }

    /// <summary>
    /// Runs one UI operation at a time. A call made while busy returns at once without running
    /// action. The catch turns any failure into an error notice, and the finally block always
    /// restores the ready state.
    /// </summary>
    private async Task RunBusyAsync(string activity, Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        Shell.IsEnabled = false;
        BusyText.Text = activity;
        Mouse.OverrideCursor = Cursors.Wait;
        ElevateButton.Visibility = Visibility.Collapsed;
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            // LockerException messages are shown as they are. Other failures show the message of
            // the innermost exception.
            var message = exception is LockerException ? exception.Message : exception.GetBaseException().Message;
            // A permission problem is detected from the exception chain, from an English message
            // with "access" plus "denied" or "permission", or from two localized phrases matched
            // ordinally.
            var permission = IsPermissionFailure(exception) ||
                message.Contains("access", StringComparison.OrdinalIgnoreCase) && (message.Contains("denied", StringComparison.OrdinalIgnoreCase) || message.Contains("permission", StringComparison.OrdinalIgnoreCase)) ||
                message.Contains("拒绝访问", StringComparison.Ordinal) || message.Contains("权限", StringComparison.Ordinal);
            if (permission)
                message += " Close any running instance of the EXE. Files in Program Files may need administrator access; you can reopen the manager with elevation and try again.";
            ShowNotice(message, error: true);
            // This must come after ShowNotice, because ShowNotice hides the elevate button. The
            // button is offered only when not already an administrator and not in uninstall mode.
            ElevateButton.Visibility = permission && !IsAdministrator() && !_uninstallCheck ? Visibility.Visible : Visibility.Collapsed;
        }
        finally
        {
            _busy = false;
            Shell.IsEnabled = true;
            BusyText.Text = "Ready";
            Mouse.OverrideCursor = null;
            UpdateSelection();
        }
    }

    /// <summary>
    /// Errors and warnings share an alert icon and differ only in colour. Showing any notice hides
    /// the elevate button so an old prompt does not stay on screen.
    /// </summary>
    private void ShowNotice(string message, bool error = false, bool warning = false)
    {
        NoticeText.Text = message;
        NoticeIcon.NameKey = error || warning ? "triangle-alert" : "check";
        NoticeIcon.SetResourceReference(Control.ForegroundProperty, error ? "Danger" : warning ? "Accent" : "Good");
        NoticePanel.Visibility = Visibility.Visible;
        ElevateButton.Visibility = Visibility.Collapsed;
    }

    private void HelpClick(object sender, RoutedEventArgs e) => Dialogs.ShowHelp(this, _brand);

    private void WebsiteClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only absolute http or https URLs are opened; anything else is silently ignored.
            if (!Uri.TryCreate(_brand.WebsiteUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            ShowNotice("The website could not be opened. " + exception.Message, true);
        }
    }

    private static bool IsAdministrator()
    {
        // Checks the current token's membership in the Administrators role. Under UAC, a
        // non-elevated token reports false.
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Walks the InnerException chain. It returns true at the first UnauthorizedAccessException or
    /// Win32Exception with error 5 (access denied).
    /// </summary>
    private static bool IsPermissionFailure(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
            if (current is UnauthorizedAccessException || current is System.ComponentModel.Win32Exception { NativeErrorCode: 5 }) return true;
        return false;
    }

    /// <summary>
    /// Relaunches this executable through the runas verb with the same data directory. It also
    /// passes this process's id after --wait-for-exit. The window closes only when Process.Start
    /// returns a process.
    /// </summary>
    private void ElevateClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            var start = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("The application path is unavailable."))
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory
            };
            start.ArgumentList.Add("--data-dir");
            start.ArgumentList.Add(_store.DataDirectory);
            start.ArgumentList.Add("--wait-for-exit");
            start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            if (Process.Start(start) != null) Close();
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            ShowNotice("Administrator restart canceled. No changes were made.", warning: true);
        }
        catch (Exception exception)
        {
            ShowNotice("Could not reopen as administrator. " + exception.Message, true);
        }
    }

    private void TitleDrag(object sender, MouseButtonEventArgs e)
    {
        // Presses that start on a button are ignored so the caption buttons keep working.
        if (e.ChangedButton != MouseButton.Left || e.OriginalSource is Button) return;
        if (e.ClickCount == 2)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            return;
        }
        // DragMove throws InvalidOperationException when the left button is no longer pressed;
        // that case is ignored.
        try { DragMove(); } catch (InvalidOperationException) { }
    }
    private void MinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void MaximizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void CloseClick(object sender, RoutedEventArgs e) => Close();

    private void WindowClosing(object? sender, CancelEventArgs e)
    {
        // Closing is refused while an operation runs, so a background call is never left working
        // on a disposed session.
        if (_busy) { e.Cancel = true; return; }
        AuthPassword.Clear();
        AuthConfirmPassword.Clear();
        _session?.Dispose();
        _session = null;
    }

    /// <summary>
    /// A read-only snapshot of one protected item and its inspected status, used as a list row.
    /// Only StateBrush and DisplayPath are computed each time they are read.
    /// </summary>
    private sealed class ExeRow
    {
        public Guid Id { get; }
        public string DisplayName { get; }
        public string FilePath { get; }
        public string DisplayPath
        {
            get
            {
                // A trailing separator is forced so only whole folder names match. With a profile
                // of C:\Users\a, C:\Users\ab\x.exe is left as it is, while C:\Users\a\Apps\x.exe
                // becomes %USERPROFILE%\Apps\x.exe.
                var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return FilePath.StartsWith(profile, StringComparison.OrdinalIgnoreCase)
                    ? "%USERPROFILE%\\" + FilePath[profile.Length..]
                    : FilePath;
            }
        }
        public string Timestamp { get; }
        public string SizeLabel { get; }
        public ProtectionState State { get; }
        public string Description { get; }
        /// <summary>
        /// Any state not listed, including values added later, is shown as "Unavailable".
        /// </summary>
        public string StateLabel => State switch
        {
            ProtectionState.Locked => "Locked",
            ProtectionState.Unlocked => "Not locked",
            ProtectionState.Missing => "Missing",
            ProtectionState.Changed => "Changed",
            _ => "Unavailable"
        };
        /// <summary>
        /// Locked is shown as good and Unlocked as muted. Every other state uses the danger colour.
        /// </summary>
        public Brush StateBrush => Theme.Brush(State == ProtectionState.Locked ? "Good" : State == ProtectionState.Unlocked ? "Muted" : "Danger");
        public ExeRow(ProtectedExe item, ProtectionStatus status)
        {
            Id = item.Id;
            DisplayName = item.DisplayName;
            FilePath = item.FilePath;
            State = status.State;
            Description = status.Description;
            Timestamp = "Added " + item.LockedAt.ToLocalTime().ToString("MMM d, yyyy · HH:mm", CultureInfo.CurrentCulture);
            // 1 MiB or more is shown in MB, anything smaller in KB, with at most one decimal. For
            // example, 1,572,864 bytes gives "1.5 MB", 1,536 gives "1.5 KB" and 500 gives "0.5
            // KB".
            SizeLabel = item.Bytes >= 1024 * 1024
                ? (item.Bytes / 1048576.0).ToString("0.#", CultureInfo.CurrentCulture) + " MB"
                : (item.Bytes / 1024.0).ToString("0.#", CultureInfo.CurrentCulture) + " KB";
        }
    }
}
