/*
 * Hosts the audio mixer view in a window that keeps the 440x380 design aspect ratio, whether the
 * size comes from saved settings, the resize grip or screen clamping. The constructor restores the
 * saved bounds, starts the view and sets up how the window closes. Losing focus closes it, except
 * while the view's device picker is open; then the close waits until the picker reports that it
 * has closed. On Closed the view is disposed and the final position and size go to the caller's
 * callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PelsaTo.App.Services;

namespace PelsaTo.App;

/// <summary>
/// 音量ミキサーの通常表示。タイトルバーのドラッグで移動でき、
/// 右下グリップで縦横比を保ったまま、画面内に収まる範囲でサイズ調整できる。
/// 閉じた時の位置・サイズを保存し、次回の通常表示で再現する。
/// </summary>
public partial class AudioMixerWindow : Window
{
    private const double DesignW = 440, DesignH = 380;
    /// <summary>
    /// Sizes keep this ratio: a window 500 wide gets a height of 500 / Aspect ≈ 431.8.
    /// </summary>
    private const double Aspect = DesignW / DesignH;   // 1.1578947368421053
    private const double MinW = 340;

    private readonly AudioMixerView _view;
    private readonly double? _savedX, _savedY, _savedW, _savedH;
    private readonly Action<double, double, double, double> _onSaved;  // 終了時に位置・サイズを保存
    /// <summary>
    /// Set in Closing so the Deactivated handler does not call Close again while the window is
    /// already closing.
    /// </summary>
    private bool _closing;

    public AudioMixerWindow(AudioMixerService svc, bool english, double? savedX, double? savedY, double? savedW, double? savedH, Action<double, double, double, double> onSaved)
    {
        InitializeComponent();
        if (english) { TitleText.Text = "Audio Mixer"; }
        DragHint.ToolTip = english ? "Drag to move" : "ドラッグで移動";
        ResizeGrip.ToolTip = english ? "Drag to resize" : "ドラッグでサイズ変更";
        _view = new AudioMixerView(svc, MixerHost, english, showMicBoost: false);
        _savedX = savedX; _savedY = savedY; _savedW = savedW; _savedH = savedH;
        _onSaved = onSaved;

        ResizeGrip.DragDelta += ResizeGrip_DragDelta;

        ApplyInitialBounds();
        _view.Start();

        // 表示時にフォーカス
        Loaded += (_, _) => { Activate(); };
        // 描画確定後に幅・高さが正確に反映されてから画面内に収まるよう位置補正
        // （Loaded 時点ではレイアウトパス前のことがあり ActualHeight が未確定で、
        //  内容が伸び切る前に位置補正すると下方にはみ出す事があったため）。
        ContentRendered += (_, _) => ClampToWorkArea();
        Closing += (_, _) => _closing = true;
        // Regaining focus cancels a deferred close, for example when the user comes back to the
        // mixer after using the picker.
        Activated += (_, _) => { _dismissPending = false; };
        Deactivated += (_, _) =>
        {
            if (_closing) { return; }
            // While the device picker is open, the close is only recorded here and carried out
            // later by the PickerClosed handler.
            if (_view.IsPickerOpen) { _dismissPending = true; return; }
            Close();
        };
        // デバイス選択ダイアログ（別ウィンドウ）が閉じた時、保留していた自動クローズを行う
        _view.PickerClosed += () =>
        {
            // Closes only if focus stayed elsewhere; if the mixer got focus back, Activated has
            // already cleared the flag.
            if (!_closing && _dismissPending && !IsActive) { Close(); }
        };
        Closed += (_, _) =>
        {
            // タイマー停止・COM コールバック解除
            _view.Dispose();
            // A throwing save callback is ignored so it cannot disrupt the close.
            try { _onSaved?.Invoke(Left, Top, Width, Height); }
            catch { }
        };
    }

    private void ApplyInitialBounds()
    {
        // A null, zero or negative saved width keeps the size from the markup. The saved height is
        // not used, because the height is recomputed from the width: a saved width of 300 becomes
        // 340, with a height of about 293.6.
        if (_savedW is double w && w > 0)
        {
            Width = Math.Max(MinW, w);
            Height = Width / Aspect;
        }
        if (_savedX is double x && _savedY is double y)
        {
            Left = x; Top = y;
        }
        else
        {
            CenterOnScreen();
        }
        // Saved coordinates can lie outside the current work area, so they are pulled back inside
        // it.
        ClampToWorkArea();
    }

    private void CenterOnScreen()
    {
        var wa = SystemParameters.WorkArea;
        // Before the first layout pass ActualWidth and ActualHeight are 0, so the requested Width
        // and Height are used instead.
        double w = ActualWidth > 0 ? ActualWidth : Width;
        double h = ActualHeight > 0 ? ActualHeight : Height;
        Left = wa.Left + (wa.Width - w) / 2;
        Top = wa.Top + (wa.Height - h) / 2;
    }

    private bool _dismissPending;   // デバイス選択ダイアログ表示中にフォーカスを失い、保留した自動クローズ

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            // DragMove throws if the left button is no longer down when it runs; that case is
            // ignored.
            try { DragMove(); }
            catch { }
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape) { Close(); }
    }

    private void ResizeGrip_DragDelta(object sender, DragDeltaEventArgs e)
    {
        var wa = SystemParameters.WorkArea;   // タスクバーを除いた範囲
        double maxW = wa.Width;
        double maxH = wa.Height;

        // Only the horizontal drag counts. The width is clamped to between MinW and the work-area
        // width, and the height follows from it. If that height is still too tall, the width is
        // derived back from the work-area height; a work area 400 high caps the window at about
        // 463.2 by 400.
        double w = Width + e.HorizontalChange;   // 縦横比固定なので幅の変化から高さを決める
        w = Math.Max(MinW, Math.Min(maxW, w));
        double h = w / Aspect;
        if (h > maxH)
        {
            h = maxH;
            w = h * Aspect;
        }
        Width = w;
        Height = h;
        ClampToWorkArea();
    }

    /// <summary>
    /// Shrinks the size first, then moves the edges. Right and bottom are corrected before left and
    /// top, so if the window is still larger than the area, its top-left corner stays on screen.
    /// </summary>
    private void ClampToWorkArea()
    {
        var wa = SystemParameters.WorkArea;
        if (Width > wa.Width) { Width = wa.Width; Height = Width / Aspect; }
        if (Height > wa.Height) { Height = wa.Height; Width = Height * Aspect; }
        double w = ActualWidth > 0 ? ActualWidth : Width;
        double h = ActualHeight > 0 ? ActualHeight : Height;
        if (Left + w > wa.Right) { Left = wa.Right - w; }
        if (Top + h > wa.Bottom) { Top = wa.Bottom - h; }
        if (Left < wa.Left) { Left = wa.Left; }
        if (Top < wa.Top) { Top = wa.Top; }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
