using System;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Protocol;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Settings;

namespace Calrizo.Wallet.Desktop;

// The settings window: its sections in a list of tabs, every change
// applied at once.
// Rendered fresh on every open; while it is on screen a timer re-renders it
// when something changed, but never while a text field holds the focus,
// so a refresh cannot eat what someone is typing.
internal sealed partial class SettingsWindow : Window
{
    private static readonly (string Id, string Label, string Icon)[] Pages =
    [
        ("sites", "Sites", Ui.Globe),
        ("sources", "My models", Ui.Screen),
        ("everywhere", "Everywhere", MicrophoneGlyph),
        ("myagents", "My agents", Ui.Arrow),
        ("guard", "Agent guard", Ui.Check),
        ("skills", "Skills & fallbacks", Ui.Arrow),
        ("limits", "Limits", Ui.Gauge),
        ("activity", "Activity", Ui.List),
        ("connect", "My MCP", Ui.Plus),
        ("help", "Help", Ui.Key)
    ];

    /// <summary>
    /// Hours of pause; 0 is the "never" choice.
    /// </summary>
    private static readonly (int Hours, string Label)[] PauseChoices =
    [
        (0, "never"), (1, "an hour"), (24, "a day"), (168, "a week")
    ];

    private static readonly int[] PageSizes = [50, 100, 200];

    // one number for the whole session: 50 by default, whatever the last window used after that
    private static int _activitySize = 50;

    private static readonly string[] DictationLanguages =
        ["en", "ru", "sk", "uk", "cs", "pl", "de", "fr", "es", "it", "pt", "nl", "hu", "be", "zh", "ja", "ko", "tr", "ar", "he"];

    // how long "this is the newest version" is allowed to stay before it goes
    private static readonly TimeSpan NoticeFade = TimeSpan.FromSeconds(7);

    private void OnTabSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Choosing the page already shown does nothing, so it is not rendered twice.
        if (_tabs.SelectedItem is not ListBoxItem { Tag: string name } || name == _page)
        {
            return;
        }

        _page = name;
        if (name == "activity")
        {
            // Back to the first page of rows, which holds the newest ones.
            _activityPage = 0;
        } // a fresh open shows the newest rows

        PaintTabs();
        Render();
        if (name == "sites")
        {
            _w.Engine.ClearBadge();
        } // opening the page is as good as deciding
    }

    private void OnContentSizeChanged(object? sender, SizeChangedEventArgs e) => ResizePageToViewport();

    /// <summary>
    /// Re-renders only when something changed, or when the Sites page has been on screen longer
    /// than 30 seconds.
    /// </summary>
    private void OnRefreshTick(object? sender, EventArgs e)
    {
        if (!_dirty && !(_page == "sites" && DateTimeOffset.UtcNow - _rendered > TimeSpan.FromSeconds(30)))
        {
            return;
        }

        // An editable text field inside the page holds the focus, so the render waits; _dirty
        // stays set and a later tick tries again.
        if (FocusManager?.GetFocusedElement() is TextBox { IsReadOnly: false } focused
            && focused.GetVisualAncestors().Contains(_content))
        {
            return;
        }

        _dirty = false;
        Render();
    }

    private void OnWindowClosed(object? sender, EventArgs e) => _refresh.Stop();

    // ---- update section (Help page) ----

    // When a requested check found the same version there is nothing to go by,
    // so the fact is shown for a while and then allowed to disappear.
    private void RenderUpdates()
    {
        _updateBox.Children.Clear();
        var updater = _w.Updater;
        // The moment is stamped only on the change into UpToDate, so repeated renders don't
        // restart the fade. Any other state clears it, and the next UpToDate counts from anew.
        if (updater.State == UpdateState.UpToDate && _lastState != UpdateState.UpToDate)
        {
            _newestSince = DateTime.UtcNow;
        }
        else if (updater.State != UpdateState.UpToDate)
        {
            _newestSince = null;
        }

        _lastState = updater.State;

        var version = Ui.Text($"Version {WalletPaths.Version}", "muted", "small");
        // Without self-update there is no check button and no state text, just the version and a
        // way to the download page.
        if (!updater.CanUpdateItself)
        {
            _updateBox.Children.Add(version);
            _updateBox.Children.Add(Ui.Button("Get the latest version", "deny", "UpdateDownloadPage",
                () => OpenDownloadPage(), "small"));
            return;
        }

        // While a check or download runs the button is disabled, so a second one cannot start over
        // it.
        var busy = updater.State is UpdateState.Checking or UpdateState.Downloading;
        var check = new Button
        {
            Content = Ui.Glyph(Ui.Refresh,
                Ui.Brush("Ink2"), 14, 2.2),
            IsEnabled = !busy
        };
        check.Classes.Add("iconbtn");
        ToolTip.SetTip(check, "Check for updates");
        AutomationProperties.SetAutomationId(check, "UpdateCheck");
        AutomationProperties.SetName(check, "Check for updates");
        check.Click += (_, _) => Check();
        _updateBox.Children.Add(Ui.Row(4, version, check));

        switch (updater.State)
        {
            case UpdateState.Checking:
                _updateBox.Children.Add(Ui.Text("Looking for a new version…", "muted", "small"));
                break;
            case UpdateState.UpToDate:
                AddNewestNotice();
                break;
            case UpdateState.Available:
                _updateBox.Children.Add(Ui.Wrap($"Version {updater.NewVersion} is ready.", "small"));
                _updateBox.Children.Add(Ui.Button("Update and restart", "allow", "UpdateInstall", () => Install(), "small"));
                _updateBox.Children.Add(Ui.Wrap(
                    "The wallet closes for a few seconds and opens again. Your settings stay.", "muted", "small"));
                break;
            case UpdateState.Downloading:
                _updateBox.Children.Add(Ui.Text($"Downloading {updater.NewVersion}… {updater.Percent}%", "muted", "small"));
                _updateBox.Children.Add(new ProgressBar { Minimum = 0, Maximum = 100, Value = updater.Percent, Classes = { "meter" } });
                break;
            case UpdateState.Failed:
                _updateBox.Children.Add(Ui.Wrap(updater.Error ?? "The update did not work.", "muted", "small"));
                break;
        }

        if (_w.Registration is { } registration)
        {
            var folder = AppContext.BaseDirectory;
            // IsChecked is set before the handler is attached, so filling in the box writes
            // nothing; each later toggle writes the setting at once.
            var startup = new CheckBox { Content = "Start with Windows", IsChecked = registration.StartsWithWindows(folder), Margin = new Thickness(0, 6, 0, 0) };
            AutomationProperties.SetAutomationId(startup, "StartWithWindows");
            startup.IsCheckedChanged += (_, _) => registration.SetStartWithWindows(folder, startup.IsChecked == true);
            _updateBox.Children.Add(startup);
        }
        else if (_w.LinuxRegistration is { } linux)
        {
            var folder = AppContext.BaseDirectory;
            var startup = new CheckBox
            {
                Content = "Start at login",
                IsChecked = linux.StartsAtLogin(folder),
                Margin = new Thickness(0, 6, 0, 0)
            };
            AutomationProperties.SetAutomationId(startup, "StartAtLogin");
            startup.IsCheckedChanged += (_, _) => linux.SetStartAtLogin(folder, startup.IsChecked == true);
            _updateBox.Children.Add(startup);
        }
    }

    // The note is added with the opacity that is left of its time; the post
    // after it lowers the opacity to nothing, which the transition fades.
    // A timer renders the section again when the notice has run out.
    private void AddNewestNotice()
    {
        if (_newestSince is not { } since)
        {
            return;
        }

        var left = NoticeFade - (DateTime.UtcNow - since);
        if (left <= TimeSpan.Zero)
        {
            return;
        }

        var note = Ui.Wrap("This is the newest version.", "muted", "small");
        // The share of the time still left, e.g. 3 seconds in gives 4/7, about 0.57, then fading
        // over the last 4 seconds.
        note.Opacity = Math.Clamp(left / NoticeFade, 0, 1);
        note.Transitions = new Transitions { new DoubleTransition { Property = Visual.OpacityProperty, Duration = left } };
        _updateBox.Children.Add(note);
        // Posted at Background priority so the note is shown at its starting opacity first; only
        // then does the drop to 0 run through the transition.
        Dispatcher.UIThread.Post(() => note.Opacity = 0, DispatcherPriority.Background);
        // The extra 150 ms puts this render after the end of the time, so the note is left out.
        DispatcherTimer.RunOnce(RenderUpdates, left + TimeSpan.FromMilliseconds(150));
    }

    private void Check() => _w.Updater.CheckAsync();
    private void Install() => _w.Updater.InstallAsync();

    private void OpenDownloadPage()
    {
        try
        {
            // Process.Start may return null; otherwise the handle is only disposed, not waited on.
            Process.Start(new ProcessStartInfo(DownloadPage) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _w.Ui.ShowInfo(new InfoModel("Updates",
                "Could not open the browser. Go to https://downloads.example/wallet yourself.", null, null));
        }
    }

    private void OnUpdaterChanged() =>
        Dispatcher.UIThread.Post(RenderUpdates);
}
