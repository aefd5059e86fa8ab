/*
 * Lists running processes that have a main window with a non-blank title, one row per executable
 * name and skipping the names in Skip, so the user can pick several apps to register or to
 * exclude. The forExclude flag changes only the texts shown. LoadProcesses fills the list on load
 * and on Refresh. Commit, reached from the OK button or a double-click, stores the chosen names
 * and paths and closes the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PelsaTo.App.Helpers;

namespace PelsaTo.App
{
    /// <summary>登録アプリ / 除外の選択画面。起動中の GUI プロセスから複数選択できる。</summary>
    public partial class ProcessPickerWindow : Window
    {
        /// <summary>システム／補助プロセス。登録候補から外す（exe 名）。</summary>
        private static readonly HashSet<string> Skip = new(StringComparer.OrdinalIgnoreCase)
        {
            "explorer.exe", "dwm.exe", "applicationframehost.exe", "searchhost.exe", "searchapp.exe",
            "startmenuexperiencehost.exe", "shellexperiencehost.exe", "textinputhost.exe",
            "systemsettings.exe", "lockapp.exe", "sihost.exe", "taskmgr.exe", "widgets.exe",
            "widgetservice.exe", "gamebar.exe", "gamebarftserver.exe", "pelsato.exe", "ctfmon.exe"
        };

        /// <summary>
        /// Empty until Commit succeeds, so a cancelled dialog leaves both result lists empty.
        /// </summary>
        public IReadOnlyList<string> SelectedExecutables { get; private set; } = Array.Empty<string>();

        /// <summary>選択結果（実行名 + EXE パス。取得できなければ null）。</summary>
        public IReadOnlyList<(string Exe, string? Path)> SelectedApps { get; private set; } =
            Array.Empty<(string, string?)>();

        /// <param name="forExclude">true なら『除外に追加』として動作する。</param>
        public ProcessPickerWindow(bool forExclude = false)
        {
            InitializeComponent();
            Title = Loc.L("PELSATO — 開いているアプリ", "PELSATO — Open apps");
            HeaderText.Text = forExclude
                ? Loc.L("開いているアプリから除外に追加", "Exclude from open apps")
                : Loc.L("開いているアプリから登録", "Register from open apps");
            HintText.Text = forExclude
                ? Loc.L("選んだアプリを検出の対象外（除外）にします。オーバーレイを表示しません（複数選択可）。",
                        "The selected apps are excluded from detection (no overlay). You can select multiple.")
                : Loc.L("登録するアプリを選んでください。起動中はオーバーレイを自動表示します（複数選択可）。",
                        "Pick apps to register. Their overlay shows automatically while running. You can select multiple.");
            BtnRefresh.Content = Loc.L("更新", "Refresh");
            BtnOk.Content = forExclude ? Loc.L("除外に追加", "Exclude") : Loc.L("登録", "Register");
            BtnCancel.Content = Loc.L("キャンセル", "Cancel");
            BtnRefresh.Click += (_, _) => LoadProcesses();
            BtnOk.Click += (_, _) => Commit();
            Loaded += (_, _) => LoadProcesses();
        }

        /// <summary>リストに並べる 1 件。</summary>
        public sealed record ProcRow(string Exe, string Title, string? Path);

        private void LoadProcesses()
        {
            var rows = new List<ProcRow>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The list is rebuilt from scratch on every call, so Refresh drops processes that have
            // exited and any current selection.
            foreach (var p in Process.GetProcesses())
            {
                // A process that exits or denies access while it is being read throws here; it is
                // skipped, and the finally block disposes every Process object.
                try
                {
                    if (p.MainWindowHandle == IntPtr.Zero) continue;
                    string title = p.MainWindowTitle;
                    if (string.IsNullOrWhiteSpace(title)) continue;
                    // ProcessName has no extension, so ".exe" is appended to match the Skip
                    // entries and the names stored in settings.
                    string exe = p.ProcessName + ".exe";
                    if (Skip.Contains(exe)) continue;
                    // With several instances of one executable, only the first one enumerated
                    // produces a row and supplies its title and path.
                    if (!seen.Add(exe)) continue;
                    // フルパスを取得し、取れなければ MainModule を試す（未取得は null）
                    string? path = NativeMethods.ProcessExePath(p.Id);
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        try { path = p.MainModule?.FileName; } catch { }
                    }
                    rows.Add(new ProcRow(exe, title, path));
                }
                catch { }
                finally { p.Dispose(); }
            }
            // Rows are sorted by executable name, ignoring case.
            rows.Sort((a, b) => string.Compare(a.Exe, b.Exe, StringComparison.OrdinalIgnoreCase));
            LstProcs.ItemsSource = rows;
        }

        private void OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click commits only when it lands with a row selected.
            if (LstProcs.SelectedItem is ProcRow) Commit();
        }

        private void Commit()
        {
            // 実行名で重複をまとめ、代表のパスと一緒に採用する
            var chosen = LstProcs.SelectedItems.Cast<ProcRow>()
                .GroupBy(r => r.Exe, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
            // With nothing selected the dialog stays open.
            if (chosen.Count == 0) return;
            SelectedExecutables = chosen.Select(r => r.Exe).ToList();
            SelectedApps = chosen.Select(r => (r.Exe, (string?)r.Path)).ToList();
            // Setting DialogResult closes the window opened with ShowDialog and makes it return
            // true.
            DialogResult = true;
        }
    }
}
