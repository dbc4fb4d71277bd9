/*
 * Shows help topics from HelpCatalog in a sidebar list, with the chosen topic's text in a
 * scrolling body. Each topic's key is stored in its list item's Tag. Selecting an item stores that
 * key in _topic and calls Render. Render turns the topic text into controls using a few line
 * prefixes and replaces the body content. ResizeBodyToViewport then pins that content to the
 * viewer's width so long lines wrap instead of scrolling sideways.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Calrizo.Wallet.Help;

namespace Calrizo.Wallet.Desktop;

internal sealed class HelpWindow : Window
{
    private readonly ListBox _topics = new() { SelectionMode = SelectionMode.Single };
    private readonly ScrollViewer _body = new()
    {
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
    };
    private readonly TextBlock _title = Ui.Text("Help", "h1");
    /// <summary>
    /// The key of the topic currently shown. The constructor replaces it with a validated value,
    /// and the selection handler updates it.
    /// </summary>
    private string _topic = "overview";

    public HelpWindow(string? topic = null)
    {
        Title = "Agent wallet help";
        Width = 900;
        Height = 650;
        MinWidth = 700;
        MinHeight = 480;
        Background = Brushes.White;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = new WindowIcon(
            AssetLoader.Open(new Uri("avares://Calrizo.Wallet/Assets/app.ico")));
        foreach (string item in HelpCatalog.Topics)
        {
            // The Tag holds the topic key read back by the selection handler, while Content and
            // the automation name show the title.
            var listed = new ListBoxItem { Content = HelpCatalog.Title(item), Tag = item };
            AutomationProperties.SetAutomationId(listed, "HelpTopic-" + item);
            AutomationProperties.SetName(listed, HelpCatalog.Title(item));
            _topics.Items.Add(listed);
        }
        _topics.Classes.Add("sidebar");
        _topics.SelectionChanged += (_, _) =>
        {
            if (_topics.SelectedItem is ListBoxItem { Tag: string item })
            {
                _topic = item;
                Render();
            }
        };
        // Keep wrapped text as wide as the visible area.
        _body.SizeChanged += (_, _) => ResizeBodyToViewport();
        AutomationProperties.SetAutomationId(_topics, "HelpTopics");
        StackPanel sidebarContent = Ui.Column(
            12,
            Ui.Text("Help", "h2"),
            Ui.Wrap("Plain words about the wallet and your AI.", "muted", "small"),
            _topics);
        sidebarContent.Margin = new Avalonia.Thickness(16, 18, 12, 16);
        Avalonia.Controls.Border sidebar = new()
        {
            Child = sidebarContent,
            Background = Ui.Brush("Field"),
            BorderBrush = Ui.Brush("WinRule"),
            BorderThickness = new Avalonia.Thickness(0, 0, 1, 0),
            Width = 220,
        };
        Control body = Ui.Column(12, _title, _body);
        body.Margin = new Avalonia.Thickness(28, 22, 28, 26);
        Content = Ui.Columns("Auto,*", sidebar, body);
        // A null or unknown topic falls back to "overview".
        _topic = HelpCatalog.Topics.Contains(topic ?? "", StringComparer.Ordinal)
            ? topic!
            : "overview";
        // An index of -1 is clamped to the first item. Changing the selection may already call
        // Render through the handler, and the explicit Render that follows makes sure the body is
        // drawn either way.
        _topics.SelectedIndex = Math.Max(0, HelpCatalog.Topics.ToList().IndexOf(_topic));
        Render();
    }

    private void Render()
    {
        // CRLF is converted to LF before splitting, so a blank line is seen as length 0 and not as
        // a lone carriage return.
        string[] lines = HelpCatalog.Get(_topic).Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n');
        var children = new StackPanel { Spacing = 9 };
        foreach (string line in lines)
        {
            // A "# " line sets the heading above the body and adds nothing to the body, so the
            // last such line wins. "## " lines become subheadings and "- " lines become bullets.
            // Fence lines are dropped, but the lines between fences render as ordinary text with
            // backticks removed. An empty line becomes a 3-pixel spacer.
            if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                _title.Text = line[2..].Trim();
            }
            else if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                children.Children.Add(Ui.Text(line[3..].Trim(), "h2"));
            }
            else if (line.StartsWith("- ", StringComparison.Ordinal))
            {
                children.Children.Add(Ui.Wrap("• " + line[2..], "muted"));
            }
            else if (!line.StartsWith("```", StringComparison.Ordinal))
            {
                children.Children.Add(line.Length == 0
                    ? new Avalonia.Controls.Border { Height = 3 }
                    : Ui.Wrap(line.Replace("`", "", StringComparison.Ordinal), "muted"));
            }
        }
        _body.Content = children;
        ResizeBodyToViewport();
    }

    /// <summary>
    /// The bounds are 0 wide before the first layout pass, so the width is left alone until
    /// SizeChanged calls this again.
    /// </summary>
    private void ResizeBodyToViewport()
    {
        if (_body.Content is Control content && _body.Bounds.Width > 0)
        {
            content.Width = _body.Bounds.Width;
        }
    }
}
