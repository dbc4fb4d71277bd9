/*
 * Shows an agent's request to send text to an endpoint and returns the user's decision as a
 * Task<bool> through Result. The constructor parses the canonical endpoint and builds from it a
 * host:port line, a note on whether the connection is encrypted and a warning for lookalike
 * letters, then lays out the window and connects the buttons and the Escape key to Answer. Answer
 * completes the task and posts Close. The Closed handler completes it with false, so closing the
 * window any other way counts as a denial. Both use TrySetResult, so the first answer wins.
 */
using System.Globalization;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Calrizo.Wallet.Registry;

namespace Calrizo.Wallet.Desktop;

internal sealed class EndpointConfirmationWindow : Window
{
    /// <summary>
    /// RunContinuationsAsynchronously stops code awaiting Result from running inline inside Answer
    /// or the Closed handler while the window is still handling the event.
    /// </summary>
    private readonly TaskCompletionSource<bool> _result =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set by the Closed handler so that Answer does not post a second Close for a window that is
    /// already closed.
    /// </summary>
    private bool _closed;

    public EndpointConfirmationWindow(
        EndpointConfirmationRequest request,
        Func<int>? waitingCount = null)
    {
        Title = request.IsLoopback ? "Confirm local runtime" : "Confirm another computer";
        Width = 560;
        MinWidth = 500;
        // Sit on the app's own white surface.
        Background = Brushes.White;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        CanResize = false;
        ShowActivated = true;
        WindowLayout.Prepare(this, 300);

        string agent = Sources.SourceLabels.Clean(request.AgentName) ?? "your AI agent";
        string endpoint = request.CanonicalEndpoint;
        // If parsing fails, canonical stays null. Later code reads it only through null checks and
        // falls back to the raw endpoint string.
        Uri canonical = Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? parsed)
            ? parsed
            : null!;
        string host = canonical?.DnsSafeHost ?? endpoint;
        // A host that contains a colon and has no leading bracket is wrapped in brackets, so the
        // port suffix stays unambiguous: ::1 becomes [::1]:80.
        if (host.Contains(':', StringComparison.Ordinal) &&
            !host.StartsWith("[", StringComparison.Ordinal))
        {
            host = $"[{host}]";
        }
        int port = canonical is null || canonical.IsDefaultPort
            ? canonical?.Scheme.Equals(
                  Uri.UriSchemeHttps,
                  StringComparison.OrdinalIgnoreCase) == true
              ? 443
              : 80
            : canonical.Port;
        string directAddress =
            $"{host}:{port.ToString(CultureInfo.InvariantCulture)}";
        // Only a parsed https scheme counts as encrypted. The scope text mentions encryption only
        // for non-loopback endpoints.
        bool encrypted = canonical?.Scheme.Equals(
                Uri.UriSchemeHttps,
                StringComparison.OrdinalIgnoreCase) == true;
        string scope = request.IsLoopback
            ? "This runtime is on this computer."
            : "This is another computer. The connection is " +
              (encrypted ? "encrypted." : "not encrypted.");
        // When no addresses were resolved, a note explaining this replaces the address field, so
        // an empty box is never shown.
        Control addresses = request.ResolvedAddresses.Count > 0
            ? Ui.Column(
                4,
                Ui.Text("Resolved addresses", "label"),
                Ui.Box(
                    "field",
                    Ui.Wrap(
                        string.Join(", ", request.ResolvedAddresses),
                        "mono",
                        "small")))
            : Ui.Wrap(
                "The name did not resolve during confirmation; the wallet will fail closed if it cannot verify it later.",
                "muted",
                "small");
        // An empty small text fills the warning's place in the column when the host is plain
        // ASCII.
        Control warning = request.ContainsNonAsciiHost
            ? Ui.Column(
                3,
                Ui.Wrap(
                    "This name contains letters that may look like other letters:",
                    "muted",
                    "small"),
                Ui.Box("field", Ui.Wrap(host, "mono", "small")))
            : Ui.Text("", "small");

        StackPanel layout;
        // The count includes this request, so a total of 3 shows "2 more waiting." A missing
        // callback or a total of 1 or less leaves an empty line.
        TextBlock waiting = waitingCount?.Invoke() is { } waitingTotal && waitingTotal > 1
            ? Ui.Wrap($"{waitingTotal - 1} more waiting.", "muted", "small")
            : Ui.Text("", "small");
        Button allow = Ui.Button(
            "Allow this source",
            "allow",
            "EndpointAllow",
            () => Answer(true),
            "small");
        Button deny = Ui.Button(
            "Do not add",
            "deny",
            "EndpointDeny",
            () => Answer(false),
            "small");
        layout = Ui.Column(
            13,
            Ui.Text(
                request.IsLoopback
                    ? "Confirm local runtime"
                    : "Confirm another computer",
                "h1"),
            Ui.Wrap($"Your agent {agent} wants to send your text to:", "muted"),
            Ui.Box("field", Ui.Wrap(endpoint, "mono", "small")),
            Ui.Text("Canonical host", "label"),
            Ui.Box("field", Ui.Wrap(directAddress, "mono", "small")),
            Ui.Wrap(scope, "muted"),
            warning,
            Ui.Text("Model", "label"),
            Ui.Box("field", Ui.Wrap(request.Model, "mono")),
            addresses,
            Ui.Wrap(
                "Nothing is saved or contacted until you allow this source. The wallet will remember this exact source and endpoint.",
                "muted",
                "small"),
            waiting);
        layout.Margin = new Avalonia.Thickness(30, 26, 30, 24);
        // Primary-left is the platform standard.
        var actions = Ui.Row(8, allow, deny);
        actions.Margin = new Avalonia.Thickness(30, 0, 30, 24);
        Content = Ui.Column(
            0,
            WindowLayout.Body(this, layout, 92, 300),
            actions);

        // Escape answers false. Enter and Space are marked handled here and give no answer.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Answer(false);
            }
            else if (e.Key is Key.Enter or Key.Space)
            {
                e.Handled = true;
            }
        };
        Opened += (_, _) =>
        {
            Activate();
            Focus();
        };
        // Closing by any route completes the task with false. If Answer already set a value,
        // TrySetResult leaves that value unchanged.
        Closed += (_, _) =>
        {
            _closed = true;
            _result.TrySetResult(false);
        };
    }

    public Task<bool> Result => _result.Task;

    /// <summary>
    /// The result is set before Close is posted, so the false from the Closed handler cannot
    /// replace the chosen answer. _closed skips the post when the window is already gone.
    /// </summary>
    private void Answer(bool value)
    {
        _result.TrySetResult(value);
        if (!_closed)
        {
            DesktopUi.PostSafe(Close);
        }
    }
}
