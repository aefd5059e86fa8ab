/*
 * Captures one key or mouse combination for a hotkey. Each key press and each accepted mouse press
 * is caught in the preview phase. It is turned into text such as Ctrl+Shift+Q using the current
 * modifier state and then checked with HotkeyService.TryParse. OK is enabled only while the last
 * combination parsed. Esc and Cancel close the dialog with DialogResult false.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using PelsaTo.App.Services;

namespace PelsaTo.App;

/// <summary>ホットキー変更用のキー押下キャプチャ。次に押した組み合わせを HotkeyService.TryParse の
/// 構文（例: Ctrl+Shift+Q）に整形し、検証済みの場合のみ OK を有効にする。マウスは中ボタン・X1・X2 を
/// 受け付ける（左右クリックは不可）。</summary>
public partial class HotkeyCaptureDialog : Window
{
    /// <summary>
    /// Null until a combination parses, and set back to null when a later one fails.
    /// </summary>
    public string? Result { get; private set; }

    public HotkeyCaptureDialog(string action, string current)
    {
        InitializeComponent();
        bool en = Helpers.Loc.Lang == "en";
        Title = (en ? "Set hotkey — " : "ホットキー変更 — ") + action;
        Instruction.Text = en
            ? "Press the new combination. Keyboard: a modifier (Ctrl/Shift/Alt/Win) + a key. Mouse: middle / X1(back) / X2(forward) buttons, alone or with modifiers (left/right click excluded)."
            : "新しい組み合わせを押してください。キーボード：修飾キー(Ctrl/Shift/Alt/Win)＋通常キー。マウス：中ボタン／X1(戻る)／X2(進む)を単体または修飾キー付きで（左右クリックは不可）。";
        CancelBtn.Content = en ? "Cancel" : "キャンセル";
        ComboText.Text = string.IsNullOrWhiteSpace(current) ? (en ? "(unset)" : "(未設定)") : current;
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewMouseDown += OnPreviewMouseDown;
    }

    private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        var name = e.ChangedButton switch
        {
            MouseButton.Middle => "MButton",
            MouseButton.XButton1 => "XButton1",
            MouseButton.XButton2 => "XButton2",
            _ => null
        };
        // Left and right clicks are not handled, so the OK and Cancel buttons still receive them.
        if (name is null) { return; }
        e.Handled = true;
        SetCombo(name);
    }

    /// <summary>修飾キー＋キー名（or マウスボタン名）から HotkeyService 互換の組み合わせ文字列を作り検証する。</summary>
    private void SetCombo(string keyName)
    {
        // Modifiers are read at the moment of the press and are always written in the order Ctrl,
        // Shift, Alt, Win, so holding Shift and Ctrl with Q gives Ctrl+Shift+Q.
        var mods = Keyboard.Modifiers;
        var parts = new List<string>();
        if (mods.HasFlag(ModifierKeys.Control)) { parts.Add("Ctrl"); }
        if (mods.HasFlag(ModifierKeys.Shift)) { parts.Add("Shift"); }
        if (mods.HasFlag(ModifierKeys.Alt)) { parts.Add("Alt"); }
        if (mods.HasFlag(ModifierKeys.Windows)) { parts.Add("Win"); }
        parts.Add(keyName);

        var combo = string.Join("+", parts);
        ComboText.Text = combo;
        if (HotkeyService.TryParse(combo, out _, out _, out var perr))
        {
            Result = combo;
            OkBtn.IsEnabled = true;
            Hint.Text = "";
        }
        else
        {
            Result = null;
            OkBtn.IsEnabled = false;
            // The parser's error message, if there is one, tells the user why OK stays disabled.
            Hint.Text = perr ?? "";
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;   // Alt+ 押下は SystemKey で来る

        // 修飾キー(左右)・Win・Alt 単体は通常キーが押されるまで無視
        bool isModifier = key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift
                          || key is Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin or Key.System;
        // Marking a press of a modifier alone as handled keeps it away from focused controls; the
        // shown combination changes only when a normal key arrives.
        if (isModifier) { e.Handled = true; return; }

        if (key == Key.Escape)   // Esc はキャンセル
        {
            e.Handled = true;
            DialogResult = false;
            Close();
            return;
        }

        // Handling keys in the preview phase captures keys like Enter or Space instead of letting
        // them activate the focused button. The name is the Key enum text, for example F5, or D1
        // for the top-row 1.
        e.Handled = true;
        SetCombo(key.ToString());
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Guards against OK being pressed while the last combination was invalid.
        if (Result is null) { return; }
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
