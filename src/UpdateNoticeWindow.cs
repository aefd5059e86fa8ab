/*
 * Builds an update-notice dialog entirely in code from an UpdateInfo, showing the new version, the
 * user's current version, an optional release date and a summary in English or Japanese. Colours
 * come from dynamic resource keys such as WinFace and Accent, so they follow whatever theme is
 * loaded. The caller reads Skip once the window has closed to learn whether the user chose to skip
 * this version.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using PelsaTo.App.Services;

namespace PelsaTo.App;

// アップデート通知。WinFace テーマ。
public sealed class UpdateNoticeWindow : Window
{
    /// <summary>
    /// True only after the skip button is clicked. Later, the download button and the title-bar
    /// close all leave it false.
    /// </summary>
    public bool Skip { get; private set; }

    public UpdateNoticeWindow(UpdateInfo info, string currentVersion, bool english)
    {
        Title = english ? "New version" : "新しいバージョン";
        // Width is fixed and height follows the content, so the window shrinks when the summary
        // box is left out.
        Width = 460; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        // A resource reference is resolved at runtime, so these brushes update if the theme
        // dictionary is swapped while the window is open.
        SetResourceReference(BackgroundProperty, "WinFace");

        var panel = new StackPanel { Margin = new Thickness(20, 18, 20, 16) };
        var title = new TextBlock
        {
            Text = english ? $"PELSATO {info.Version} is available" : $"PELSATO {info.Version} が公開されています",
            FontSize = 16, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        panel.Children.Add(title);

        // The release date is appended after a full-width separator only when it is not blank.
        var versions = new TextBlock
        {
            Text = (english ? $"You have {currentVersion}" : $"お使いのバージョン: {currentVersion}")
                   + (string.IsNullOrWhiteSpace(info.Released) ? "" : $"　/　{info.Released}"),
            Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap
        };
        versions.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        panel.Children.Add(versions);

        // No fallback between languages: in English with an empty SummaryEn, no box appears even
        // if SummaryJa has text.
        var summary = english ? info.SummaryEn : info.SummaryJa;
        if (!string.IsNullOrWhiteSpace(summary))
        {
            var box = new Border
            {
                Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(12, 9, 12, 10),
                CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1)
            };
            box.SetResourceReference(Border.BackgroundProperty, "Raised");
            box.SetResourceReference(Border.BorderBrushProperty, "EdgeSoft");
            var body = new TextBlock { Text = summary, TextWrapping = TextWrapping.Wrap };
            body.SetResourceReference(TextBlock.ForegroundProperty, "Text");
            box.Child = body;
            panel.Children.Add(box);
        }

        // Buttons
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        var skip = new Button { Content = english ? "Skip this version" : "このバージョンは通知しない", Padding = new Thickness(10, 5, 10, 5) };
        skip.Click += (_, _) => { Skip = true; Close(); };
        row.Children.Add(skip);
        var later = new Button { Content = english ? "Later" : "後で", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(14, 5, 14, 5) };
        later.Click += (_, _) => Close();
        row.Children.Add(later);
        var open = new Button { Content = english ? "Open download page" : "ダウンロードページを開く", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(14, 5, 14, 5) };
        open.Click += (_, _) =>
        {
            // Only absolute http or https addresses are used. A relative value like "releases" or
            // a file: URI goes to the fixed page instead.
            var url = Uri.TryCreate(info.Url, UriKind.Absolute, out var uri)
                      && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                ? uri.AbsoluteUri
                : "https://downloads.example/apps/pelsato";
            // Shell execute opens the URL in the default browser. A launch failure is swallowed
            // and the window still closes.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
            Close();
        };
        row.Children.Add(open);

        panel.Children.Add(row);
        Content = panel;
    }
}
