/*
 * Implements the wallet's Windows tray interface: a tray icon with a menu, a badge that follows
 * the engine's unseen count, and the toast and window dialogs the engine, registry and agents ask
 * the visitor to answer. Each question dialog goes through PromptAsync, which queues it on one of
 * two single-slot semaphores (agent or visitor), waits at most 30 seconds for its turn, and runs
 * the window on the Avalonia UI thread through OnUi. Service events and fire-and-forget window
 * work are posted with PostSafe, which logs exceptions instead of letting them escape. The
 * settings and help windows are kept as single instances whose fields are cleared when they close.
 * UpdateBadge does nothing until CreateTray has set _tray.
 */
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Protocol;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Sources;
using Calrizo.Wallet.Store;

namespace Calrizo.Wallet.Desktop;

/// Windows notification area experience: a tray icon, small windows, and nothing else.
[SupportedOSPlatform("windows")]
internal sealed class DesktopUi : IWalletUi, IAgentConsentUi, IEndpointConfirmationUi, ISecretDeletionUi
{
    private readonly WalletServices _w;
    private TrayIcon? _tray;
    private WindowIcon? _icon;
    private WindowIcon? _badgeIcon;
    private SettingsWindow? _settings;
    private HelpWindow? _help;
    private PreparingHandle? _preparing;
    /// <summary>
    /// Number of agent-initiated prompts waiting or showing, changed with Interlocked in
    /// PromptAsync; agent windows read it live through a Volatile.Read callback.
    /// </summary>
    private int _waitingAgentPrompts;
    private int _waitingVisitorPrompts;
    /// <summary>
    /// Each semaphore allows one open dialog per channel; later callers wait in PromptAsync.
    /// </summary>
    private readonly SemaphoreSlim _agentPromptQueue = new(1, 1);
    private readonly SemaphoreSlim _visitorPromptQueue = new(1, 1);
    /// <summary>
    /// Guards both _keyWindows and _keyHistory, which RequestApiKeyEntryAsync reads and changes
    /// together.
    /// </summary>
    private readonly object _keyGate = new();
    /// <summary>
    /// Source ids that currently have an agent-initiated API-key window open.
    /// </summary>
    private readonly HashSet<string> _keyWindows = new(StringComparer.Ordinal);
    /// <summary>
    /// Per actor, the times of agent-initiated API-key windows, oldest first, trimmed to the last
    /// hour before each check.
    /// </summary>
    private readonly Dictionary<string, Queue<DateTimeOffset>> _keyHistory = new(StringComparer.Ordinal);

    public DesktopUi(WalletServices services)
    {
        _w = services;
    }

    public void CreateTray(Avalonia.Application app, Action quit)
    {
        // The plain and badge icons are loaded once; UpdateBadge swaps between them.
        _icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Calrizo.Wallet/Assets/tray.ico")));
        _badgeIcon = new WindowIcon(AssetLoader.Open(
            new Uri("avares://Calrizo.Wallet/Assets/tray-badge.ico")));

        var menu = new NativeMenu();
        var sites = new NativeMenuItem("Open the wallet");
        sites.Click += (_, _) => OpenSettings("sites");
        var activity = new NativeMenuItem("Activity");
        activity.Click += (_, _) => OpenSettings("activity");
        var help = new NativeMenuItem("Help");
        help.Click += (_, _) => OpenHelp();
        var connect = new NativeMenuItem("Connect your AI agent");
        connect.Click += (_, _) => OpenSettings("connect");
        var quitItem = new NativeMenuItem("Quit");
        quitItem.Click += (_, _) => quit();
        menu.Items.Add(sites);
        menu.Items.Add(activity);
        menu.Items.Add(help);
        menu.Items.Add(connect);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(quitItem);

        _tray = new TrayIcon
        {
            Icon = _icon,
            ToolTipText = "Agent wallet",
            Menu = menu,
            IsVisible = true,
        };
        // A click on the tray clears the engine's badge state before opening the sites page.
        _tray.Clicked += (_, _) => { _w.Engine.ClearBadge(); OpenSettings("sites"); };
        TrayIcon.SetIcons(app, new TrayIcons { _tray });

        // Service events may be raised off the UI thread, so each handler posts its work; the
        // settings window is invalidated so it redraws.
        _w.Engine.SitesChanged += () => PostSafe(UpdateBadge);
        _w.Store.Changed += () => PostSafe(() => _settings?.Invalidate());
        _w.Activity.Added += _ => PostSafe(() => _settings?.Invalidate());
        _w.Secrets.Changed += () => PostSafe(() => _settings?.Invalidate());
        _w.Direct.Changed += () => PostSafe(() => _settings?.Invalidate());
        _w.Registry.Changed += _ => PostSafe(() => _settings?.Invalidate());
        // Sets the icon and tooltip to the current unseen count right after the tray exists.
        UpdateBadge();
    }

    private void UpdateBadge()
    {
        if (_tray is null) return;
        var unseen = _w.Engine.UnseenQuiet;
        // For example, UnseenQuiet of 2 shows the badge icon and the "asked without a click"
        // tooltip; 0 restores the plain icon.
        var showBadge = unseen > 0;
        _tray.Icon = showBadge ? _badgeIcon : _icon;
        _tray.ToolTipText = showBadge
            ? "Agent wallet: a site asked without a click"
            : "Agent wallet";
    }

    public Task<NoticeAnswer> ShowNoticeAsync(NoticeModel model, CancellationToken ct) =>
        PromptAsync(ct, false, async () =>
        {
            var window = ToastWindow.Request(model);
            window.CloseOn(ct);
            window.Show();
            var answer = await window.Result;
            // "sites" both opens the settings window and counts as a one-time decline; any unknown
            // result, such as a closed toast, counts as Dismissed.
            if (answer == "sites") OpenSettings("sites");
            return answer switch
            {
                "show" => NoticeAnswer.AllowOnce,
                "decline" => NoticeAnswer.DeclineOnce,
                "sites" => NoticeAnswer.DeclineOnce,
                "block" => NoticeAnswer.Block,
                _ => NoticeAnswer.Dismissed,
            };
        }, NoticeAnswer.Dismissed);

    public Task<ConsentAnswer> ShowConsentAsync(ConsentModel model, CancellationToken ct) =>
        PromptAsync(ct, false, async () =>
        {
            var window = new ConsentWindow(
                model,
                page =>
                {
                    // The window's navigation callback sends "add-model" to its own window and any
                    // other page name to the settings window; model search is only offered when an
                    // OpenRouter key is set and the catalog has loaded.
                    if (page == "add-model") OpenAddModel();
                    else OpenSettings(page);
                },
                query => _w.Engine.SearchNewModels(query),
                _w.Engine.HasOpenRouterKey() && _w.Engine.Catalog.Loaded);
            window.CloseOn(ct);
            window.Show();
            return await window.Result;
        }, ConsentAnswer.Declined);

    public Task<PaidAnswer> AskPaidAsync(PaidModel model, CancellationToken ct) =>
        PromptAsync(ct, false, async () =>
        {
            var toast = ToastWindow.Paid(model);
            toast.CloseOn(ct);
            toast.Show();
            // Anything other than "once" or "always", including a closed toast, is a decline.
            return (await toast.Result) switch
            {
                "once" => PaidAnswer.AllowOnce,
                "always" => PaidAnswer.AllowAndRemember,
                _ => PaidAnswer.Declined,
            };
        }, PaidAnswer.Declined);

    public void ShowInfo(InfoModel model) =>
        PostSafe(() => ToastWindow.Info(model, OpenSettings).Show());

    public IDisposable ShowPreparing(PreparingModel model)
    {
        // If the handle is disposed before the posted creation runs, Done is already set and no
        // toast is shown.
        var handle = new PreparingHandle();
        _preparing = handle;
        PostSafe(() =>
        {
            if (handle.Done) return;
            handle.Toast = ToastWindow.Preparing(model);
            handle.Toast.Show();
        });
        return handle;
    }

    public void QuietRequest(string origin) => PostSafe(UpdateBadge);

    public async Task<AgentConsentAnswer> AskAgentAsync(
        AgentConsentModel model,
        CancellationToken ct)
    {
        try
        {
            // Agent prompts never return the busy value on timeout (PromptAsync throws instead),
            // so this value is only returned on cancellation and is then replaced below.
            var answer = await PromptAsync(ct, true, async () =>
            {
                var window = new AgentConsentWindow(
                    model,
                    () => Volatile.Read(ref _waitingAgentPrompts));
                window.Show();
                // Cancelling closes the window on the UI thread; the registration is removed when
                // the lambda returns.
                using var close = ct.Register(() => PostSafe(window.Close));
                return await window.Result;
            }, new AgentConsentAnswer(AgentConsentDecision.ReadOnly, false)
            {
                Error = "The visitor was busy answering another request; try again later.",
            });
            // Distinguishes a closed agent connection from a real answer or the generic busy
            // message.
            if (ct.IsCancellationRequested)
            {
                return new AgentConsentAnswer(AgentConsentDecision.ReadOnly, false)
                {
                    Error = "The agent connection closed before the visitor answered.",
                };
            }
            return answer;
        }
        catch (RegistryPromptBusyException exception)
        {
            return new AgentConsentAnswer(AgentConsentDecision.ReadOnly, false) { Error = exception.Message };
        }
    }

    public async Task<RegistryOperationResult> RequestApiKeyEntryAsync(
        ApiKeyEntryRequest request,
        CancellationToken ct)
    {
        // Rate limits are counted per AgentId, falling back to Actor when there is none.
        var actor = request.AgentId ?? request.Actor;
        lock (_keyGate)
        {
            // Only agent-initiated requests reserve the source; a second agent request for the
            // same source fails at once, while visitor requests skip both checks.
            if (request.AgentInitiated && !_keyWindows.Add(request.SourceId))
            {
                return RegistryOperationResult.Failure(
                    "An API-key entry window for this source is already open. Wait for the visitor to finish.");
            }
            if (request.AgentInitiated)
            {
                if (!_keyHistory.TryGetValue(actor, out var history))
                    _keyHistory[actor] = history = new Queue<DateTimeOffset>();
                // With windows opened at minutes 0, 20 and 40, a request at minute 50 still sees
                // three and is refused; after minute 60 the first expires and the next one is
                // allowed.
                while (history.Count > 0 && history.Peek() < DateTimeOffset.UtcNow.AddHours(-1))
                    history.Dequeue();
                if (history.Count >= 3)
                {
                    // Undo the reservation made by Add just above before refusing.
                    _keyWindows.Remove(request.SourceId);
                    return RegistryOperationResult.Failure(
                        "This agent has opened the API-key field three times in the last hour. Ask the visitor to use Sources in the wallet.");
                }
                // A window counts toward the limit as soon as it is granted, even if the visitor
                // later cancels it.
                history.Enqueue(DateTimeOffset.UtcNow);
            }
        }
        try
        {
            // Visitor-initiated entries use the visitor queue and get the busy value on timeout;
            // agent-initiated ones use the agent queue.
            return await PromptAsync(ct, request.AgentInitiated, async () =>
            {
                var window = new ApiKeyEntryWindow(
                    request.SourceName,
                    () => Volatile.Read(ref _waitingAgentPrompts));
                window.Show();
                using var close = ct.Register(() => PostSafe(window.Close));
                var key = await window.Result;
                if (key is null) return RegistryOperationResult.Failure(
                    "The visitor cancelled the API-key entry. Ask them to try again in the wallet.");
                var result = await _w.Registry.SetApiKeyAsync(
                    request.SourceId,
                    key,
                    request.Actor,
                    request.FullAccess,
                    true);
                // A failed save is shown to the visitor as an info toast and also returned to the
                // caller.
                if (!result.Ok) ShowInfo(new InfoModel("API key", result.Message));
                return result;
            }, RegistryOperationResult.Failure("The visitor was busy answering another request; try again later."));
        }
        catch (RegistryPromptBusyException exception)
        {
            return RegistryOperationResult.Failure(exception.Message);
        }
        finally
        {
            // The reservation is released whether the entry succeeded, failed, timed out or threw.
            if (request.AgentInitiated)
            {
                lock (_keyGate) _keyWindows.Remove(request.SourceId);
            }
        }
    }

    public Task<bool> ConfirmEndpointAsync(
        EndpointConfirmationRequest request,
        CancellationToken ct) =>
        PromptAsync(ct, true, async () =>
        {
            var window = new EndpointConfirmationWindow(
                request,
                () => Volatile.Read(ref _waitingAgentPrompts));
            window.Show();
            using var close = ct.Register(() => PostSafe(window.Close));
            return await window.Result;
        }, false);

    public Task<bool> ConfirmSecretDeletionAsync(
        SecretDeletionRequest request,
        CancellationToken ct) =>
        PromptAsync(ct, true, async () =>
        {
            var window = new SecretDeleteWindow(
                request.SourceName,
                () => Volatile.Read(ref _waitingAgentPrompts));
            window.Show();
            using var close = ct.Register(() => PostSafe(window.Close));
            return await window.Result;
        }, false);

    public void OpenSettings(string? page = null) => PostSafe(() =>
    {
        // A new settings window is built only when none is open; the Closed handler clears the
        // field so the next call builds another.
        if (_settings is null)
        {
            _settings = new SettingsWindow(_w);
            _settings.Closed += (_, _) => _settings = null;
            _settings.Show();
        }
        // Navigates to the requested page, then restores a minimized window and brings it forward.
        _settings.Show(page);
        if (_settings.WindowState == WindowState.Minimized)
            _settings.WindowState = WindowState.Normal;
        _settings.Activate();
    });

    public void OpenHelp(string? topic = null) => PostSafe(() =>
    {
        // The topic applies only when the help window is first created; an open one is just
        // activated.
        if (_help is null)
        {
            _help = new HelpWindow(topic);
            _help.Closed += (_, _) => _help = null;
            _help.Show();
        }
        else
        {
            _help.Activate();
        }
    });

    /// <summary>
    /// Each call opens a new, untracked window.
    /// </summary>
    public void OpenAddModel(string? sourceId = null) =>
        PostSafe(() => new AddModelWindow(_w, sourceId).Show());

    internal static void PostSafe(Action action)
    {
        // Exceptions from posting and from the action itself are both written to the error log
        // under the wallet home; OutOfMemoryException is left to propagate.
        try
        {
            Dispatcher.UIThread.Post(() =>
            {
                try { action(); }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                { ErrorLog.Write(WalletPaths.Home, exception); }
            });
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ErrorLog.Write(WalletPaths.Home, exception);
        }
    }

    private static async Task<T> OnUi<T>(Func<Task<T>> work)
    {
        try
        {
            // Runs the window work on the UI thread and awaits its task; continuing with
            // ConfigureAwait(false) lets the caller resume off the UI thread.
            return await Dispatcher.UIThread.InvokeAsync(work).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            ErrorLog.Write(WalletPaths.Home, exception);
            // The failure is logged and rethrown, so PromptAsync and its callers still see it.
            throw;
        }
    }

    /// Shows dialogs one at a time across requests and bounds an unattended human
    /// wait, so an agent cannot make an unbounded number of windows appear faster
    /// than the visitor can answer them. The waiter cap is separate per channel so
    /// an automatic secret-deletion request cannot occupy the human's consent queue.
    private async Task<T> PromptAsync<T>(
        CancellationToken ct,
        bool agentInitiated,
        Func<Task<T>> work,
        T busy)
    {
        // The waiting count goes up before the wait, so an open window's count includes this
        // caller and anyone queued behind it.
        if (agentInitiated) Interlocked.Increment(ref _waitingAgentPrompts);
        else Interlocked.Increment(ref _waitingVisitorPrompts);
        var acquired = false;
        var queue = agentInitiated ? _agentPromptQueue : _visitorPromptQueue;
        try
        {
            acquired = await queue.WaitAsync(
                    TimeSpan.FromSeconds(30), ct)
                .ConfigureAwait(false);
            // On a 30-second timeout, agent prompts throw so their callers can report busy, while
            // visitor prompts show a toast and return the busy value.
            if (!acquired)
            {
                if (agentInitiated) throw new RegistryPromptBusyException();
                ShowInfo(new InfoModel("Wallet busy", "Close the open wallet window first."));
                return busy;
            }
            return await OnUi(work).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return busy;
        }
        finally
        {
            // Release only what was acquired; releasing after a timeout or cancellation would
            // exceed the semaphore's limit of one.
            if (acquired) queue.Release();
            if (agentInitiated) Interlocked.Decrement(ref _waitingAgentPrompts);
            else Interlocked.Decrement(ref _waitingVisitorPrompts);
        }
    }

    private sealed class PreparingHandle : IDisposable
    {
        /// <summary>
        /// Volatile because Dispose may set it off the UI thread while the posted creation reads
        /// it.
        /// </summary>
        public volatile bool Done;
        public ToastWindow? Toast;

        public void Dispose()
        {
            Done = true;
            // Posted after any earlier creation post, so a toast that was shown is dismissed on
            // the UI thread.
            PostSafe(() => Toast?.Dismiss());
        }
    }
}
