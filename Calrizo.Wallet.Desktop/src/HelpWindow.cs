using Avalonia.Automation;
using Avalonia.Controls;
using System;
using System.Linq;
using Calrizo.Wallet.Help;

namespace Calrizo.Wallet.Desktop;

sealed class HelpWindow : Window
{
    readonly ListBox _topics = new(){SelectionMode=SelectionMode.Single};
    readonly ScrollViewer _body = new(){HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,HorizontalContentAlignment=Avalonia.Layout.HorizontalAlignment.Stretch};
    readonly TextBlock _title=Ui.Text("Help","h1");
    string _topic="overview";
    public HelpWindow(string? topic=null)
    {
        Title="Agent wallet help";Width=900;Height=650;MinWidth=700;MinHeight=480;Background=Avalonia.Media.Brushes.White;WindowStartupLocation=WindowStartupLocation.CenterScreen;Icon=Ui.AppIcon;
        foreach(var t in HelpCatalog.Topics){
            var item=new ListBoxItem{Content=HelpCatalog.Title(t),Tag=t};
            AutomationProperties.SetAutomationId(item,"HelpTopic-"+t);
            AutomationProperties.SetName(item,HelpCatalog.Title(t));
            _topics.Items.Add(item);
        }
        _topics.Classes.Add("sidebar");
        _topics.SelectionChanged+=(_,_)=>{if(_topics.SelectedItem is ListBoxItem{Tag:string t}){_topic=t;Render();}};
        _body.SizeChanged+=(_,_)=>ResizeBodyToViewport();
        AutomationProperties.SetAutomationId(_topics,"HelpTopics");
        var sidebar=Ui.Column(12,Ui.Text("Help","h2"),Ui.Wrap("Plain words about the wallet and your AI.","muted","small"),_topics);
        sidebar.Margin=new(16,18,12,16);var side=new Border{Child=sidebar,Background=Ui.Brush("Field"),BorderBrush=Ui.Brush("WinRule"),BorderThickness=new(0,0,1,0),Width=220};
        var right=Ui.Column(12,_title,_body);right.Margin=new(28,22,28,26);
        Content=Ui.Columns("Auto,*",side,right);
        _topic=HelpCatalog.Topics.Contains(topic??"",StringComparer.Ordinal)?topic!:"overview";
        _topics.SelectedIndex=Math.Max(0,HelpCatalog.Topics.ToList().IndexOf(_topic));Render();
    }
    void Render()
    {
        var lines=HelpCatalog.Get(_topic).Replace("\r\n","\n",StringComparison.Ordinal).Split('\n');
        var panel=new StackPanel{Spacing=9};foreach(var l in lines)
        {
            if(l.StartsWith("# ",StringComparison.Ordinal))_title.Text=l[2..].Trim();
            else if(l.StartsWith("## ",StringComparison.Ordinal))panel.Children.Add(Ui.Text(l[3..].Trim(),"h2"));
            else if(l.StartsWith("- ",StringComparison.Ordinal))panel.Children.Add(Ui.Wrap("• "+l[2..],"muted"));
            else if(!l.StartsWith("```",StringComparison.Ordinal))
            {
                if(l.Length==0)panel.Children.Add(new Border{Height=3});
                else panel.Children.Add(Ui.Wrap(l.Replace("`","",StringComparison.Ordinal),"muted"));
            }
        }
        _body.Content=panel;
        ResizeBodyToViewport();
    }
    // Long help paragraphs must fit the scroll viewport instead of extending beyond it.
    void ResizeBodyToViewport()
    {
        if(_body.Content is Control content && _body.Bounds.Width>0)
            content.Width=_body.Bounds.Width;
    }
}
