/*
 * Shows an already saved capture image with its file name and pixel size. It lets the user copy
 * the image, copy its path, open its folder and, when a save callback is given, save it. _path is
 * the file that all these actions use, and a successful save replaces it with the returned path.
 * The info line keeps its base text in _infoBase so a timer can restore it after a short
 * confirmation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using PelsaTo.App.Helpers;

namespace PelsaTo.App;

/// <summary>キャプチャ・切り抜きの結果プレビュー。保存済みのファイルを表示し、
/// クリップボードへのコピー / フォルダを開く（エクスプローラーでファイル選択）操作を提供する。
/// onSave あり（キャプチャ側）のときは「保存」ボタンを表示し、押下で保存して path を切替える。</summary>
public partial class CapturePreviewWindow : Window
{
    private string _path;
    private readonly bool _english;
    private readonly Func<string>? _onSave;
    /// <summary>
    /// Last text set through SetInfo; the path-copied confirmation reverts to this.
    /// </summary>
    private string _infoBase = "";
    private System.Windows.Threading.DispatcherTimer? _copiedRevert;   // パス行「コピーしました」を戻すタイマー

    public CapturePreviewWindow(string path, bool english, Func<string>? onSave = null)
    {
        _path = path;
        _english = english;
        _onSave = onSave;
        InitializeComponent();
        Title = english ? "Capture preview" : "プレビュー";
        BtnSave.Content = english ? "Save" : "保存";
        BtnCopy.Content = english ? "Copy to clipboard" : "クリップボードにコピー";
        BtnOpenFolder.Content = english ? "Open folder" : "フォルダを開く";
        BtnClose.Content = english ? "Close" : "閉じる";
        if (onSave != null) { BtnSave.Visibility = Visibility.Visible; }
        InfoText.ToolTip = english ? "Click to copy the file path" : "クリックでファイルパスをコピー";

        try
        {
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; // ファイルを掴まない
            // new Uri throws for a relative path, and loading can fail; in either case the catch
            // shows the error text instead of the image.
            bmp.UriSource = new Uri(path);
            bmp.EndInit();
            bmp.Freeze();
            PreviewImage.Source = bmp;
            SetInfo($"{Path.GetFileName(path)}    {bmp.PixelWidth}x{bmp.PixelHeight}");
        }
        catch (Exception ex)
        {
            SetInfo((english ? "Could not load preview: " : "プレビューを読み込めません: ") + ex.Message);
        }
    }

    /// <summary>説明行の固定部分（「コピーしました」表示の後にこの内容へ戻す）。</summary>
    private void SetInfo(string text) { _infoBase = text; InfoText.Text = text; }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The callback returns the saved path, or null or empty on failure. After a success the
        // button is disabled so the same capture is not saved twice, and copy and open-folder act
        // on the new file.
        var p = _onSave?.Invoke();
        if (!string.IsNullOrEmpty(p))
        {
            _path = p;
            SetInfo((_english ? "Saved: " : "保存しました: ") + p);
            BtnSave.IsEnabled = false;
        }
        else
        {
            SetInfo(_english ? "Save failed." : "保存に失敗しました。");
        }
    }

    private void InfoText_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // If the clipboard cannot be written, nothing on screen changes.
        if (!ClipboardText.TryWriteWithRetry(_path, 40, 25)) { return; }
        InfoText.Text = _english ? "Path copied ✓" : "パスをコピーしました ✓";
        // Stopping the previous timer keeps an earlier click from restoring the text before the
        // new 1.5 seconds have passed.
        _copiedRevert?.Stop();
        _copiedRevert = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        _copiedRevert.Tick += (_, _) => { _copiedRevert.Stop(); InfoText.Text = _infoBase; };
        _copiedRevert.Start();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (ClipboardImage.Copy(_path))
        {
            // The button keeps the confirmation label; it is not reverted.
            BtnCopy.Content = _english ? "Copied ✓" : "コピーしました ✓";
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Any error starting Explorer is ignored. The path is wrapped in quotes so that spaces in
        // it are kept.
        try
        {
            // explorer.exe /select,"<path>" — 開いたフォルダ内のファイルを選択状態で表示する
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _path + "\"") { UseShellExecute = true });
        }
        catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
