/*
 * A window that lists nodes, imports share links, and starts or stops the sing-box kernel for the
 * selected node. Nodes live in the saved AppState as their Raw link strings and are parsed again
 * into list items when the window opens. Each handler that changes nodes, selection, route mode or
 * theme writes the state back through Store.Save at once. The window owns one SingBoxRunner, which
 * Connect toggles between StartAsync and Stop, and which closing the window stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuietTunnel.Core;

namespace QuietTunnel;

public partial class MainWindow : Window
{
    /// <summary>
    /// These fixed loopback ports are passed to the kernel for its SOCKS and HTTP inbounds and are
    /// shown in the status text.
    /// </summary>
    private const int SocksPort = 10808;
    private const int HttpPort = 10809;

    private readonly AppState _state = Store.Load();
    private readonly SingBoxRunner _runner = new();

    public MainWindow()
    {
        InitializeComponent();
        // Stored links that no longer parse are skipped without a message. They stay in
        // _state.Nodes and are saved back unchanged.
        foreach (string raw in _state.Nodes)
            if (ShareLinkParser.TryParse(raw, out NodeItem? node, out _)) LstNodes.Items.Add(node);
        // The selection is matched by Raw. When nothing matches, FirstOrDefault gives null and no
        // node is selected.
        LstNodes.SelectedItem = LstNodes.Items.Cast<NodeItem>().FirstOrDefault(n => n.Raw == _state.Selected);
        RbSmart.IsChecked = _state.Mode == (int)RouteMode.Smart;
        // RbGlobal is set as the inverse of RbSmart, so a stored Mode other than 1 shows as
        // Global.
        RbGlobal.IsChecked = !RbSmart.IsChecked;
        ChkDark.IsChecked = _state.Dark;
        App.ApplyTheme(_state.Dark);
    }

    private void LstNodes_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Restoring the stored selection at start saves nothing, so a failed write can't keep the
        // window from opening.
        if (LstNodes.SelectedItem is not NodeItem node || node.Raw == _state.Selected) return;
        _state.Selected = node.Raw;
        Store.Save(_state);
    }

    private void BtnImport_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ImportWindow { Owner = this };
        if (dialog.ShowDialog() != true) return;
        string text = dialog.InputText;
        // Subscription content is base64 of the links, one a line.
        if (ShareLinkParser.TryBase64(text, out string decoded) && decoded.Contains("://")) text = decoded;

        var failures = new List<string>();
        // Failures are collected with the trimmed line and the parser's error, then reported
        // together after the whole import.
        foreach (string line in text.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            if (!ShareLinkParser.TryParse(line, out NodeItem? node, out string error))
            {
                failures.Add($"{line.Trim()}\n  {error}");
                continue;
            }
            // Duplicates are found by Raw, so a link that is already stored, or repeated within
            // one import, is added only once.
            if (_state.Nodes.Contains(node!.Raw)) continue;
            _state.Nodes.Add(node.Raw);
            LstNodes.Items.Add(node);
        }
        // The state is saved even when nothing was added, and any failures are shown only after
        // the save.
        Store.Save(_state);
        if (failures.Count > 0)
            MessageBox.Show("以下内容导入失败：\n" + string.Join("\n", failures), "QuietTunnel", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void Mode_Click(object sender, RoutedEventArgs e)
    {
        // Both radio buttons share this handler; RbSmart is read after the click has already
        // changed it.
        _state.Mode = (int)(RbSmart.IsChecked == true ? RouteMode.Smart : RouteMode.Global);
        Store.Save(_state);
    }

    private void ChkDark_Click(object sender, RoutedEventArgs e)
    {
        _state.Dark = ChkDark.IsChecked == true;
        App.ApplyTheme(_state.Dark);
        Store.Save(_state);
    }

    /// <summary>
    /// A failure to start is left to App's DispatcherUnhandledException handler, which shows it.
    /// </summary>
    private async void BtnConnect_Click(object sender, RoutedEventArgs e)
    {
        if (_runner.IsRunning)
        {
            _runner.Stop();
            TxtStatus.Text = "未连接";
            BtnConnect.Content = "Connect";
            return;
        }
        if (LstNodes.SelectedItem is not NodeItem node) { TxtStatus.Text = "请先选择节点"; return; }
        // If the start fails, the status and button text stay as they were, and StartAsync has
        // already stopped the kernel.
        await _runner.StartAsync(node, (RouteMode)_state.Mode, SocksPort, HttpPort);
        TxtStatus.Text = $"已连接 {node.Name}：SOCKS 127.0.0.1:{SocksPort}，HTTP 127.0.0.1:{HttpPort}";
        BtnConnect.Content = "Disconnect";
    }

    /// <summary>
    /// Stops the kernel so it does not outlive the window.
    /// </summary>
    private void Window_Closed(object sender, EventArgs e) => _runner.Stop();
}
