/*
 * Asks the person to confirm a runtime endpoint and hands their answer back as a task. The
 * constructor turns the request into a view: the canonical endpoint becomes a host:port authority,
 * with notes on locality, encryption, resolved addresses, a non-ASCII host warning and the queue
 * count. Allow, deny, Escape and closing the window all complete the same task source, and the
 * first answer wins. If the window closes before an answer, the result is false, so callers only
 * await Result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// The first runtime handshake asks the label the person already knows, with the canonical name
/// beside it. Nothing can be saved behind this window: denial or closing fails the request closed.
/// </summary>
internal sealed class EndpointConfirmationWindow : Window
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline inside the click
    /// handler or the Closed event that completes the task.
    /// </summary>
    readonly TaskCompletionSource<bool> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Set by Closed, so that Answer does not post a second Close for a window that is already
    /// closed.
    /// </summary>
    bool _closed;

    public EndpointConfirmationWindow(EndpointConfirmationRequest request, Func<int>? waitingCount = null)
    {
        Title = request.IsLoopback ? "Confirm local runtime" : "Confirm another computer";
        Width = 560;
        MinWidth = 500;
        Background = Brushes.White;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        CanResize = false;
        ShowActivated = true;
        WindowLayout.Prepare(this, minimumBodyHeight: 300);
        var owner = SourceLabels.Clean(request.AgentName) ?? "your AI agent";
        var canonical = request.CanonicalEndpoint;
        // If the canonical string does not parse, the host falls back to the raw string, the port
        // to 80 and encrypted to false.
        var endpointUri = Uri.TryCreate(canonical, UriKind.Absolute, out var uri) ? uri : null;
        var host = endpointUri?.DnsSafeHost ?? canonical;
        // DnsSafeHost gives an IPv6 address without brackets. For example, "::1" becomes "[::1]",
        // so the ":port" added after it stays unambiguous.
        if (host.Contains(':', StringComparison.Ordinal) && !host.StartsWith("[", StringComparison.Ordinal))
        {
            host = $"[{host}]";
        }

        var port = endpointUri is null || endpointUri.IsDefaultPort
            ? endpointUri?.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) == true
                ? 443
                : 80
            : endpointUri.Port;
        // Invariant culture keeps the port as plain digits whatever the user's locale is.
        var authority = $"{host}:{port.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        var encrypted = endpointUri?.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ?? false;
        var locality = request.IsLoopback
            ? "This runtime is on this computer."
            : $"This is another computer. The connection is {(encrypted ? "encrypted." : "not encrypted.")}";
        var resolution = request.ResolvedAddresses.Count > 0
            ? (Control)Ui.Column(4, Ui.Text("Resolved addresses", "label"), Ui.Box("field", Ui.Wrap(string.Join(", ", request.ResolvedAddresses), "mono", "small")))
            : Ui.Wrap("The name did not resolve during confirmation; the wallet will fail closed if it cannot verify it later.", "muted", "small");
        var nonAscii = request.ContainsNonAsciiHost
            ? Ui.Column(3,
                Ui.Wrap("This name contains letters that may look like other letters:", "muted", "small"),
                Ui.Box("field", Ui.Wrap(host, "mono", "small")))
            : (Control)Ui.Text(string.Empty, "small");

        var queued = waitingCount?.Invoke() ?? 0;
        // The count includes this window, so a count of 3 shows "2 more waiting." A count of 0 or
        // 1 shows an empty line.
        var queueNote = queued > 1 ? Ui.Wrap($"{queued - 1} more waiting.", "muted", "small") : Ui.Text(string.Empty, "small");

        var allow = Ui.Button("Allow this source", "allow", "EndpointAllow", () => Answer(true), "small");
        var deny = Ui.Button("Do not add", "deny", "EndpointDeny", () => Answer(false), "small");

        var body = Ui.Column(13,
            Ui.Text(request.IsLoopback ? "Confirm local runtime" : "Confirm another computer", "h1"),
            Ui.Wrap($"Your agent {owner} wants to send your text to:", "muted"),
            Ui.Box("field", Ui.Wrap(canonical, "mono", "small")),
            Ui.Text("Canonical host", "label"),
            Ui.Box("field", Ui.Wrap(authority, "mono", "small")),
            Ui.Wrap(locality, "muted"),
            nonAscii,
            Ui.Text("Model", "label"),
            Ui.Box("field", Ui.Wrap(request.Model, "mono")),
            resolution,
            Ui.Wrap("Nothing is saved or contacted until you allow this source. The wallet will remember this exact source and endpoint.", "muted", "small"),
            queueNote);
        body.Margin = new Thickness(30, 26, 30, 24);
        var buttons = Ui.Row(8, allow, deny);
        buttons.Margin = new Thickness(30, 0, 30, 24);
        Content = Ui.Column(0, WindowLayout.Body(this, body, desiredHeight: 92, minimumBodyHeight: 300), buttons);

        // Escape answers "do not add"; Enter and Space are marked handled.
        KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                e.Handled = true;
                Answer(false);
            }
            else if (e.Key is Avalonia.Input.Key.Enter or Avalonia.Input.Key.Space)
            {
                e.Handled = true;
            }
        };
        Opened += (_, _) =>
        {
            Activate();
            Focus();
        };
        Closed += (_, _) =>
        {
            _closed = true;
            // Does nothing if Answer already set a result; otherwise closing counts as a denial.
            _result.TrySetResult(false);
        };
    }

    public Task<bool> Result => _result.Task;

    void Answer(bool value)
    {
        // Only the first call sets the result, so a later Escape or second click changes nothing.
        _result.TrySetResult(value);
        if (!_closed)
        {
            // Close is posted through DesktopUi.PostSafe instead of being called inside the click
            // or key handler.
            DesktopUi.PostSafe(Close);
        }
    }
}
