using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Everywhere;
using Calrizo.Wallet.Protocol;
using Calrizo.Wallet.Sources;
using Calrizo.Wallet.Registry;
using Microsoft.Win32;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// The wallet's Avalonia desktop host: tray with menu, the wallet windows, and prompt
/// queues so agent prompts and visitor prompts each show one at a time.
/// </summary>
internal sealed class DesktopUi : IWalletUi, IAgentConsentUi, IEndpointConfirmationUi,
    ISecretDeletionUi
{
    private readonly WalletServices _w;
    private TrayIcon? _tray;
    private WindowIcon? _icon, _badgeIcon;

    // Single instances of the long-lived windows, so the tray opens the one the visitor
    // already has instead of stacking copies.
    private SettingsWindow? _settings;
    private HelpWindow? _help;

    public DesktopUi(WalletServices services) => _w = services;

    public void CreateTray(global::Avalonia.Application app, Action quit)
    {
        // The same asset names are loaded with the .ico extension on Windows and .png elsewhere.
        string ext = OperatingSystem.IsWindows() ? "ico" : "png";
        _icon = new WindowIcon(global::Avalonia.Platform.AssetLoader.Open(new Uri($"avares://Calrizo.Wallet/Assets/tray.{ext}")));
        _badgeIcon = new WindowIcon(global::Avalonia.Platform.AssetLoader.Open(new Uri($"avares://Calrizo.Wallet/Assets/tray-badge.{ext}")));
        if (LinuxDesktop.ShowTrayIcon)
        {
            var menu = new NativeMenu();
            var open = new NativeMenuItem("Open the wallet");
            open.Click += (_, _) => OpenSettings("sites");
            var activity = new NativeMenuItem("Activity");
            activity.Click += (_, _) => OpenSettings("activity");
            var help = new NativeMenuItem("Help");
            help.Click += (_, _) => OpenHelp();
            var connect = new NativeMenuItem("My MCP");
            connect.Click += (_, _) => OpenSettings("connect");
            var update = new NativeMenuItem("Check for updates");
            update.Click += (_, _) => { OpenSettings("sites"); if (_w.Updater.CanUpdateItself) _w.Updater.CheckAsync(); };
            var quitItem = new NativeMenuItem("Quit");
            quitItem.Click += (_, _) => quit();
            menu.Items.Add(open); menu.Items.Add(activity); menu.Items.Add(help);
            menu.Items.Add(connect);
            menu.Items.Add(update);
            menu.Items.Add(new NativeMenuItemSeparator());
            menu.Items.Add(quitItem);
            _tray = new TrayIcon { Icon = _icon, ToolTipText = "Agent wallet", Menu = menu, IsVisible = true };
            // The badge is cleared before Settings opens, so the icon resets as soon as the tray
            // is clicked.
            _tray.Clicked += (_, _) => { _w.Engine.ClearBadge(); OpenSettings("sites"); };
            TrayIcon.SetIcons(app,
                new TrayIcons
                {
                    _tray
                });
        }

        // A no-prompt connection lands in the quiet log; tell the visitor there is News.
        _w.Engine.SitesChanged += () => PostSafe(UpdateBadge);
        // So does a webpage's own request from the everywhere layer, which only writes the
        // store. Without this the panel goes stale until a window is reopened.
        _w.Store.Changed += () => PostSafe(() => _settings?.Invalidate());
        _w.Activity.Added += _ => PostSafe(() => _settings?.Invalidate());
        _w.Secrets.Changed += () => PostSafe(() => _settings?.Invalidate());
        _w.Direct.Changed += () => PostSafe(() => _settings?.Invalidate());
        _w.Registry.Changed += _ => PostSafe(() => _settings?.Invalidate());
        if (_w.Everywhere is { } host)
            host.StatusChanged += () => PostSafe(() => _settings?.Invalidate());
        // The events above are wired even without a tray. This call sets the starting icon, and
        // UpdateBadge returns early when no tray exists.
        UpdateBadge();
    }

    private void UpdateBadge()
    {
        // With no tray, there is no badge to show.
        if (_tray is null) return;
        int unseen = _w.Engine.UnseenQuiet;
        _tray.Icon = unseen > 0 ? _badgeIcon : _icon;
        _tray.ToolTipText = unseen > 0 ? "Agent wallet: a site asked without a click" : "Agent wallet";
    }

    // ---- Prompts ------------------------------------------------------------------
    public Task<NoticeAnswer> ShowNoticeAsync(NoticeModel model, CancellationToken ct) =>
        PromptAsync(ct, false, async () =>
        {
            ToastWindow window = ToastWindow.Request(model);
            window.CloseOn(ct);
            window.Show();
            string? answer = await window.Result;
            // "sites" opens the settings page and then counts as a decline. Null or unknown
            // answers count as timed out.
            if (answer == "sites") OpenSettings("sites");
            return answer switch
            {
                "show" => NoticeAnswer.Show,
                "decline" => NoticeAnswer.Decline,
                "sites" => NoticeAnswer.Decline,
                "block" => NoticeAnswer.Block,
                _ => NoticeAnswer.TimedOut
            };
        }, NoticeAnswer.TimedOut);

    public Task<ConsentAnswer> ShowConsentAsync(ConsentModel model, CancellationToken ct) =>
        PromptAsync(ct, false, async () =>
        {
            // The page "add-model" opens its own window, and every other page goes to Settings.
            // The last flag is true only with an OpenRouter key and a loaded catalog.
            var window = new ConsentWindow(model,
                page => { if (page is "add-model") OpenAddModel(); else OpenSettings(page); },
                (query, spec, skill) => _w.Engine.SearchNewModels(query, spec, CatalogFilter.Unrestricted, 30, skill),
                _w.Engine.HasOpenRouterKey() && _w.Engine.Catalog.Loaded);
            window.CloseOn(ct);
            window.Show();
            return await window.Result;
        }, ConsentAnswer.Declined);

    public Task<PaidAnswer> AskPaidAsync(PaidModel model, CancellationToken ct) =>
        PromptAsync(ct, false, async () =>
        {
            ToastWindow window = ToastWindow.Paid(model);
            window.CloseOn(ct);
            window.Show();
            // Any answer other than "once" or "always", including a window closed through ct,
            // refuses.
            return await window.Result switch
            {
                "once" => PaidAnswer.Once,
                "always" => PaidAnswer.Always,
                _ => PaidAnswer.Refuse
            };
        }, PaidAnswer.Refuse);

    /// <summary>The "I'll raise it" ask: the visitor picks an easier cap, in dollars, so its
    /// number is never asked to behave like an invoice limit. Null when they changed nothing.</summary>
    public Task<decimal?> AskRaiseAsync(RaiseModel model, CancellationToken ct) =>
        OnUi<decimal?>(async () =>
        {
            ToastWindow window = ToastWindow.Raise(model);
            window.CloseOn(ct);
            window.Show();
            string? answer = await window.Result;
            if (answer == "limits") OpenSettings(model.SettingsPage);
            // Only "raise:<index>" with an index inside Raises yields a value. With three raises,
            // "raise:2" picks the last one, while "raise:3", "raise:-1", a close or any other
            // answer give null.
            return answer is not null && answer.StartsWith("raise:", StringComparison.Ordinal)
                         && int.TryParse(answer["raise:".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)
                         && i >= 0 && i < model.Raises.Count
                ? model.Raises[i].Value
                : null;
        });

    public Task<GuardAnswer> AskGuardAsync(GuardPrompt model, CancellationToken ct) =>
        PromptAsync(ct, false, async () =>
        {
            // The panel sees how many other visitor prompts are waiting behind it.
            var window = new GuardWindow(model, () => Volatile.Read(ref _waitingVisitorPrompts));
            window.Show();
            using CancellationTokenRegistration linked = ct.Register(() => PostSafe(window.Close));
            return await window.Result;
        },
        GuardAnswer.Hold);

    public void ShowInfo(InfoModel model) =>
        PostSafe(() =>
            ToastWindow.Info(model, page => OpenSettings(page)).Show());

    public IDisposable ShowPreparing(PreparingModel model)
    {
        var handle = new PreparingHandle();
        _preparing = handle;
        PostSafe(() =>
        {
            // Every downloader finishes in its own finally; opening afterwards would leave
            // a second box spinning for nobody.
            if (handle.Done) return;
            handle.Toast = ToastWindow.Preparing(model);
            handle.Toast.Show();
        });
        return handle;
    }

    /// <summary>
    /// The origin is not used here. Only the badge is refreshed.
    /// </summary>
    public void QuietRequest(string origin) => PostSafe(UpdateBadge);

    // ---- Agent registry ------------------------------------------------------------

    private int _waitingAgentPrompts;

    /// <summary>Visitor prompts (dialogs and explanations) waiting right now. Agent requests
    /// never wait behind one of these, and an agent waiting for an answer is not counted
    /// here.</summary>
    private int _waitingVisitorPrompts;

    /// <summary>Agent prompts show one at a time.</summary>
    private readonly SemaphoreSlim _agentPromptQueue = new(1, 1);

    /// <summary>Visitor prompts show one at a time, apart from the agent lane.</summary>
    private readonly SemaphoreSlim _visitorPromptQueue = new(1, 1);
    /// <summary>
    /// Guards both _keyWindows and _keyHistory. They are changed together, under this lock only.
    /// </summary>
    private readonly object _keyGate = new();
    private readonly HashSet<string> _keyWindows = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Queue<DateTimeOffset>> _keyHistory = new(StringComparer.Ordinal);

    public async Task<AgentConsentAnswer> AskAgentAsync(AgentConsentModel model, CancellationToken ct)
    {
        try
        {
            // It waits up to 30 seconds for its turn behind an agent prompt already open;
            // a queue that stays busy is reported back to the agent.
            AgentConsentAnswer answer = await PromptAsync(ct, true, async () =>
                {
                    var window = new AgentConsentWindow(model, () => Volatile.Read(ref _waitingAgentPrompts));
                    window.Show();
                    using CancellationTokenRegistration linked = ct.Register(() => PostSafe(window.Close));
                    return await window.Result;
                },
                new AgentConsentAnswer(AgentConsentDecision.Denied, false)
                    { Error = "The visitor was busy answering another request; try again later." });
            // PromptAsync turns cancellation into the "busy" fallback, so a closed connection is
            // reported as closed instead of as busy.
            if (ct.IsCancellationRequested)
                return new AgentConsentAnswer(AgentConsentDecision.Denied, false)
                    { Error = "The agent connection closed before the visitor answered." };
            return answer;
        }
        catch (RegistryPromptBusyException busy) { return new AgentConsentAnswer(AgentConsentDecision.Denied, false) { Error = busy.Message }; }
    }

    public async Task<RegistryOperationResult> RequestApiKeyEntryAsync(ApiKeyEntryRequest request, CancellationToken ct)
    {
        // API-key entry over the agent surface is where error-recovery loops cost real
        // money. Per-agent budget and one open window per source, both enforced before
        // the first window shows.
        string agent = request.AgentId ?? request.Actor;
        lock (_keyGate)
        {
            // An early return from this lock happens before the try below, so the finally never
            // removes a slot that another request for the same source still holds.
            if (request.AgentInitiated && !_keyWindows.Add(request.SourceId))
                return RegistryOperationResult.Failure(
                    "An API-key entry window for this source is already open. Wait for the visitor to finish.");
            if (request.AgentInitiated)
            {
                if (!_keyHistory.TryGetValue(agent, out Queue<DateTimeOffset>? history))
                    _keyHistory[agent] = history = new Queue<DateTimeOffset>();
                while (history.Count > 0 && history.Peek() < DateTimeOffset.UtcNow.AddHours(-1)) history.Dequeue();
                // This is a sliding one-hour window per agent. With entries at minutes 0, 20 and
                // 40, a fourth attempt at minute 50 is refused. At minute 61 the first entry has
                // expired, so the attempt goes through. An attempt counts even if the visitor
                // cancels it.
                if (history.Count >= 3)
                {
                    // A refused attempt gives back the source slot taken just above, so that
                    // source is not left locked.
                    _keyWindows.Remove(request.SourceId);
                    return RegistryOperationResult.Failure(
                        "This agent has opened the API-key field three times in the last hour. Ask the visitor to use My models in the wallet.");
                }

                history.Enqueue(DateTimeOffset.UtcNow);
            }
        }

        // The inner try turns a busy lane into a failure result. The outer finally frees the
        // per-source slot on every path, including faults.
        try
        {
            try
            {
                // Same lead-the-queue discipline as a connection: the entry belongs to one person
                // and one source, and an agent closing it refuses that one connection only.
                // No timeout of their own: the window waits for the visitor however long they take,
                // while an agent that goes away still closes it through `ct`.
                return await PromptAsync(ct, request.AgentInitiated, async () =>
                    {
                        var window = new ApiKeyEntryWindow(request.SourceName, () => Volatile.Read(ref _waitingAgentPrompts));
                        window.Show();
                        using CancellationTokenRegistration linked = ct.Register(() => PostSafe(window.Close));
                        string? key = await window.Result;
                        if (key is null)
                            return RegistryOperationResult.Failure(
                                "The visitor cancelled the API-key entry. Ask them to try again in the wallet.");
                        // A save failure is shown to the visitor as well as returned.
                        RegistryOperationResult saved =
                            await _w.Registry.SetApiKeyAsync(request.SourceId, key, request.Actor, request.FullAccess, true);
                        if (!saved.Ok)
                            ShowInfo(new InfoModel("API key", saved.Message, null, null));
                        return saved;
                    },
                    RegistryOperationResult.Failure(
                        "The visitor was busy answering another request; try again later."));
            }
            catch (RegistryPromptBusyException busy)
            {
                return RegistryOperationResult.Failure(busy.Message);
            }
        }
        finally
        {
            if (request.AgentInitiated) lock (_keyGate) _keyWindows.Remove(request.SourceId);
        }
    }

    /// <summary>
    /// This uses the agent lane. Cancellation yields false, while a busy lane surfaces as
    /// RegistryPromptBusyException.
    /// </summary>
    public Task<bool> ConfirmEndpointAsync(EndpointConfirmationRequest request, CancellationToken ct) =>
        PromptAsync(ct, true, async () =>
        {
            var window = new EndpointConfirmationWindow(request, () => Volatile.Read(ref _waitingAgentPrompts));
            window.Show();
            using CancellationTokenRegistration linked = ct.Register(() => PostSafe(window.Close));
            return await window.Result;
        },
        false);

    public Task<bool> ConfirmSecretDeletionAsync(SecretDeletionRequest request, CancellationToken ct) =>
        PromptAsync(ct, true, async () =>
        {
            var window = new SecretDeleteWindow(request.SourceName,
                () => Volatile.Read(ref _waitingAgentPrompts));
            window.Show();
            using CancellationTokenRegistration linked = ct.Register(() => PostSafe(window.Close));
            return await window.Result;
        },
        false);

    // ---- Windows surface ------------------------------------------------------------
    public void OpenSettings(string? page = null) =>
        PostSafe(() =>
        {
            if (_settings is null)
            {
                _settings = new SettingsWindow(_w);
                // Clearing the field on close makes the next call build a fresh window instead of
                // touching a closed one.
                _settings.Closed += (_, _) => _settings = null;
                _settings.Show();
            }

            _settings.Show(page);
            // A minimized window would be activated without becoming visible.
            if (_settings.WindowState == WindowState.Minimized)
                _settings.WindowState = WindowState.Normal;
            _settings.Activate();
            MacActivation.BringToFront();
        });

    /// <summary>Marks the open settings window for drawing again, as a change of the settings does.</summary>
    public void Refresh() => _settings?.Invalidate();

    public void OpenHelp(string? topic = null) =>
        PostSafe(() =>
        {
            // The topic only applies when the window is built. An existing Help window is brought
            // forward unchanged.
            if (_help is null)
            {
                _help = new HelpWindow(topic);
                _help.Closed += (_, _) => _help = null;
                _help.Show();
            }
            else _help.Activate();

            MacActivation.BringToFront();
        });

    public void OpenAddModel(string? sourceId = null) =>
        PostSafe(() =>
        {
            // Unlike Settings and Help, every call opens a new window.
            new AddModelWindow(_w, sourceId).Show();
            MacActivation.BringToFront();
        });

    public void OpenAddAgent() =>
        PostSafe(() =>
        {
            new AddAgentWindow(_w).Show();
            MacActivation.BringToFront();
        });

    // ---- Marshalling to the UI thread -----------------------------------------------
    internal static void PostSafe(Action action)
    {
        // PostSafe never throws to its caller except OutOfMemoryException. A failure of Post
        // itself is logged the same way as a failure of the action.
        try
        {
            Dispatcher.UIThread.Post(() =>
            {
                // A fire-and-forget post swallows an exception inside Avalonia and every
                // caller sees success. Catch and record it instead.
                try { action(); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { ErrorLog.Write(WalletPaths.Home, ex); }
            });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ErrorLog.Write(WalletPaths.Home, ex);
        }
    }

    /// <summary>
    /// Both lanes share this path. The waiting counter covers the whole time a caller holds or
    /// waits for its lane, including while its own window is open, and the finally always undoes
    /// it. Cancellation, whether while queued or inside the window, returns the busy value instead
    /// of throwing. Any other fault from the work still propagates.
    /// </summary>
    private async Task<T> PromptAsync<T>(CancellationToken ct, bool agentInitiated, Func<Task<T>> work,
        T busy)
    {
        if (agentInitiated) Interlocked.Increment(ref _waitingAgentPrompts);
        else Interlocked.Increment(ref _waitingVisitorPrompts);
        bool acquired = false;
        SemaphoreSlim queue = agentInitiated ? _agentPromptQueue : _visitorPromptQueue;
        try
        {
            // Each lane allows one window at a time. A caller gives up after 30 seconds in line.
            // ConfigureAwait(false) is harmless because the work itself is marshalled again
            // through OnUi.
            acquired = await queue.WaitAsync(TimeSpan.FromSeconds(30), ct)
                .ConfigureAwait(false);
            if (!acquired)
            {
                // On the agent lane, a timeout throws instead of returning busy. Callers that do
                // not catch RegistryPromptBusyException, such as the endpoint and deletion
                // confirmations, let it reach their own caller.
                if (agentInitiated) throw new RegistryPromptBusyException();
                ShowInfo(new InfoModel("Wallet busy", "Close the open wallet window first.", null,
                    null));
                return busy;
            }

            return await OnUi(work).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return busy; }
        finally
        {
            // Release only what was taken. An extra Release on a semaphore with a maximum of 1
            // throws SemaphoreFullException.
            if (acquired) queue.Release();
            if (agentInitiated) Interlocked.Decrement(ref _waitingAgentPrompts);
            else Interlocked.Decrement(ref _waitingVisitorPrompts);
        }
    }

    private static async Task<T> OnUi<T>(Func<Task<T>> work)
    {
        try
        {
            return await Dispatcher.UIThread.InvokeAsync(work)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ErrorLog.Write(WalletPaths.Home, ex);
            // The fault is logged here and still rethrown, so the awaiting prompt sees it.
            throw;
        }
    }

    /// <summary>The "setting up your model" notice, and how it goes away when the work is done.</summary>
    private PreparingHandle? _preparing;

    private sealed class PreparingHandle : IDisposable
    {
        /// <summary>
        /// Set from whatever thread disposes, and read on the UI thread, hence volatile.
        /// </summary>
        public volatile bool Done;

        // Disposal can arrive before the window is built (a bundle that is already whole,
        // or the wallet asking elsewhere); the flag stops the late-built copy from sticking around.
        public ToastWindow? Toast;

        public void Dispose()
        {
            // Both posts run in order on the UI thread. If Dispose comes first, the open step sees
            // Done and builds nothing. If it comes later, the dismiss sees the built Toast.
            Done = true;
            PostSafe(() => Toast?.Dismiss());
        }
    }
}
