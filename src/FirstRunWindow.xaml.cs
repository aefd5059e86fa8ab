/*
 * Runs the first-start guide. It preselects checkboxes from the current settings and the language
 * from the OS UI culture, and previews language and font changes live. The choices are written
 * back into the shared AppSettings only when Start is pressed. CPU and GPU each have one checkbox
 * that stands for both usage and temperature. Closing without Start stores only the currently
 * previewed language and leaves FirstRunCompleted unset.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PelsaTo.App.Helpers;
using PelsaTo.App.Models;

namespace PelsaTo.App;

/// <summary>初回起動時に、言語・オーバーレイに表示する監視項目・フォントを選ばせるガイド。</summary>
public partial class FirstRunWindow : Window
{
    private readonly AppSettings _settings;
    private bool _ready;   // 初期化中の言語切替プレビュー発火を抑止

    public FirstRunWindow(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        // 現在の設定を初期チェック状態にする
        ChkFps.IsChecked = settings.Fps.Enabled;
        // Checked if either the usage or the temperature flag is on. Ok_Click then sets both flags
        // to the checkbox state, so usage on with temperature off becomes both on.
        ChkCpu.IsChecked = settings.Monitoring.CpuUsage || settings.Monitoring.CpuTemperature;
        ChkGpu.IsChecked = settings.Monitoring.GpuUsage || settings.Monitoring.GpuTemperature;
        ChkVram.IsChecked = settings.Monitoring.VramUsage;
        ChkRam.IsChecked = settings.Monitoring.RamUsage;
        ChkNet.IsChecked = settings.Monitoring.NetworkUsage;

        // OS の表示言語を初期選択する（日本語なら ja、それ以外は英語に倒す）。
        String osLang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("ja", StringComparison.OrdinalIgnoreCase) ? "ja" : "en";
        Loc.SetLang(osLang);
        // Selects item 1 for English and item 0 otherwise; the language applied later is read from
        // the selected item's Tag.
        CmbLang.SelectedIndex = osLang == "en" ? 1 : 0;

        // 選択変更で即プレビュー（OK前でも選択言語でUIが差し替わる）
        CmbLang.SelectionChanged += (_, _) =>
        {
            if (!_ready) { return; }
            Loc.SetLang((CmbLang.SelectedItem as ComboBoxItem)?.Tag as string ?? "ja");
            Localize();
        };
        SelectByTag(CmbFont, settings.Basic.UiFont);
        ApplyFontPreview();
        CmbFont.SelectionChanged += (_, _) => { if (_ready) { ApplyFontPreview(); } };
        // From here the selection handlers react, and one Localize call labels the window for the
        // initial language.
        _ready = true;
        Localize();
    }

    private static void SelectByTag(ComboBox c, string? tag)
    {
        foreach (var o in c.Items)
        {
            // Tags are compared as strings. When no item matches, including a null or unknown
            // saved font, the first item is selected.
            if (o is ComboBoxItem it && (string?)it.Tag == tag) { c.SelectedItem = it; return; }
        }
        c.SelectedIndex = 0;
    }

    private void ApplyFontPreview()
    {
        string? tag = (CmbFont.SelectedItem as ComboBoxItem)?.Tag as string;
        FontFamily = AppFonts.Ui(tag);   // ウィンドウ配下の要素は FontFamily を継承する
    }

    private void Localize()
    {
        bool en = Loc.Lang == "en";
        Title = en ? "PELSATO — Setup" : "PELSATO セットアップ";
        TitleText.Text = en ? "Welcome" : "ようこそ";
        LangLabel.Text = en ? "Language" : "言語";
        FontLabel.Text = en ? "Font" : "フォント";
        foreach (var o in CmbFont.Items)
        {
            if (o is ComboBoxItem it)
            {
                // Every item whose Tag is not "Dot" is labelled as the default font.
                it.Content = (string?)it.Tag == "Dot" ? (en ? "Dot (DotGothic16)" : "ドット (DotGothic16)")
                           : (en ? "Default" : "既定");
            }
        }
        ItemsLabel.Text = en ? "Items shown on the overlay" : "オーバーレイに表示する項目";
        OkBtn.Content = en ? "Start" : "開始";
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // A missing selection or Tag falls back to Japanese here, and to "Default" for the font
        // below.
        string lang = (CmbLang.SelectedItem as ComboBoxItem)?.Tag as string ?? "ja";
        _settings.Basic.Language = lang;
        Loc.SetLang(lang);

        _settings.Fps.Enabled = ChkFps.IsChecked == true;
        bool cpu = ChkCpu.IsChecked == true, gpu = ChkGpu.IsChecked == true;
        _settings.Monitoring.CpuUsage = cpu; _settings.Monitoring.CpuTemperature = cpu;
        _settings.Monitoring.GpuUsage = gpu; _settings.Monitoring.GpuTemperature = gpu;
        _settings.Monitoring.VramUsage = ChkVram.IsChecked == true;
        _settings.Monitoring.RamUsage = ChkRam.IsChecked == true;
        _settings.Monitoring.NetworkUsage = ChkNet.IsChecked == true;
        string font = (CmbFont.SelectedItem as ComboBoxItem)?.Tag as string ?? "Default";
        _settings.Basic.UiFont = font;
        _settings.Overlay.Font = font;   // オーバーレイ文字のフォントも同じ選択を初期値にする

        _settings.Basic.FirstRunCompleted = true;   // 次回以降このガイドは出さない
        // Setting DialogResult closes a window that was shown with ShowDialog.
        DialogResult = true;
    }

    /// <summary>OK以外で閉じた場合は、現在の表示言語を設定の言語にする。</summary>
    protected override void OnClosed(EventArgs e)
    {
        // Loc.Lang here is either the OS-based initial language or the last previewed selection,
        // so a cancelled guide keeps the language the user last saw.
        if (DialogResult != true) { _settings.Basic.Language = Loc.Lang; }
        base.OnClosed(e);
    }
}
