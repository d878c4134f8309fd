/*
 * Connects to a Buttplug server over a websocket, keeps the list of devices it reports, and lets
 * the UI bind those devices to four fixed slots for test runs and playback intensities.
 * ButtplugManager owns the client and handles its device events on the WPF dispatcher. It mirrors
 * them into AvailableDevices, whose changes then rebuild AvailableDevicesWithEmpty for pickers.
 * DeviceSlot holds the assigned device, a memo and a channel-swap flag, and raises change
 * notifications for every derived property. TestDevice and ControlDevice both pick one actuator
 * kind per device and map the requested channel through the swap flag before sending commands;
 * ControlDevice does nothing until ConnectAsync has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Buttplug.Client;
using Buttplug.Core.Messages;

namespace ToyPlayer.Services;

/// <summary>
/// デバイスラッパークラス（フィールド参照用）
/// </summary>
public class DeviceWrapper
{
    public ButtplugClientDevice Device { get; set; }
    /// <summary>
    /// A null Device shows as the placeholder label, which is how the empty picker entry at index 0
    /// of AvailableDevicesWithEmpty gets visible text.
    /// </summary>
    public string Name => Device?.Name ?? "（なし）";
}

/// <summary>
/// デバイススロット情報（UI表示用）
/// </summary>
public class DeviceSlot : INotifyPropertyChanged
{
    private string _slotNumber;
    private ButtplugClientDevice _device;
    private string _memo = "";
    /// <summary>
    /// Read by TestDevice and ControlDevice, which swap logical channels 0 and 1 while it is set;
    /// the setter only raises a notification and sends nothing to the device.
    /// </summary>
    private bool _isChannelReversed = false;  // ヒサゴプロの2チャンネル逆転フラグ
    private bool _isTesting = false;  // チャンネルテスト中フラグ

    public DeviceSlot(string slotNumber)
    {
        _slotNumber = slotNumber;
    }

    public string SlotNumber
    {
        get => _slotNumber;
        set { _slotNumber = value; OnPropertyChanged(); }
    }

    public ButtplugClientDevice Device
    {
        get => _device;
        set
        {
            _device = value;
            // Every derived property that reads Device is raised here, because bindings would
            // otherwise keep showing the old name, info, channel flag and test availability.
            OnPropertyChanged();
            OnPropertyChanged(nameof(DeviceName));
            OnPropertyChanged(nameof(DeviceInfo));
            OnPropertyChanged(nameof(HasDevice));
            OnPropertyChanged(nameof(HasTwoChannels));
            OnPropertyChanged(nameof(CanTest));
        }
    }

    public string Memo
    {
        get => _memo;
        set { _memo = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// チャンネル逆転フラグ（ヒサゴプロのみ）
    /// </summary>
    public bool IsChannelReversed
    {
        get => _isChannelReversed;
        set
        {
            _isChannelReversed = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// チャンネルテスト中かどうか
    /// </summary>
    public bool IsTesting
    {
        get => _isTesting;
        set
        {
            // CanTest depends on this flag, so it is raised too: test buttons bound to CanTest
            // stay disabled while a test runs.
            _isTesting = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanTest));
        }
    }

    public string DeviceName => Device?.Name ?? "未接続";

    public bool HasDevice => Device != null;

    /// <summary>
    /// 2ch対応バイブかどうか
    /// 動的に実際のデバイスの能力をチェック
    /// </summary>
    public bool HasTwoChannels
    {
        get
        {
            if (Device == null) return false;
            // The slot counts as two-channel if vibrate, rotate or oscillate has at least two
            // actuators; linear actuators are not considered in this check.
            return Device.VibrateAttributes.Count >= 2 ||
                   Device.RotateAttributes.Count >= 2 ||
                   Device.OscillateAttributes.Count >= 2;
        }
    }

    /// <summary>
    /// テスト可能かどうか
    /// </summary>
    public bool CanTest => Device != null && !IsTesting;

    /// <summary>
    /// デバイスの実際のチャンネル数を動的に計算
    /// </summary>
    private int GetChannelCount()
    {
        // Returns the largest actuator count among the four kinds, so a device with 2 vibrate and
        // 1 rotate actuator gives 2, and one with no actuators gives 0.
        if (Device == null) return 0;

        int maxChannels = 0;

        if (Device.VibrateAttributes.Count > maxChannels)
            maxChannels = Device.VibrateAttributes.Count;
        if (Device.RotateAttributes.Count > maxChannels)
            maxChannels = Device.RotateAttributes.Count;
        if (Device.LinearAttributes.Count > maxChannels)
            maxChannels = Device.LinearAttributes.Count;
        if (Device.OscillateAttributes.Count > maxChannels)
            maxChannels = Device.OscillateAttributes.Count;

        return maxChannels;
    }

    public string DeviceInfo
    {
        get
        {
            if (Device == null) return "デバイスが接続されていません";

            // Each actuator kind present adds a header with its count and one line per channel,
            // numbered from 1, with the step count; kinds with no actuators add nothing.
            var info = new System.Text.StringBuilder();
            info.AppendLine($"名前: {Device.Name}");
            info.AppendLine($"インデックス: {Device.Index}");

            // 振動系（Vibrate）
            if (Device.VibrateAttributes.Count > 0)
            {
                info.AppendLine($"振動 (Vibrate): {Device.VibrateAttributes.Count}ch");
                for (int i = 0; i < Device.VibrateAttributes.Count; i++)
                {
                    var attr = Device.VibrateAttributes[i];
                    info.AppendLine($"  Ch{i + 1}: ステップ数 {attr.StepCount}");
                }
            }

            // 回転系（Rotate）
            if (Device.RotateAttributes.Count > 0)
            {
                info.AppendLine($"回転 (Rotate): {Device.RotateAttributes.Count}ch");
                for (int i = 0; i < Device.RotateAttributes.Count; i++)
                {
                    var attr = Device.RotateAttributes[i];
                    info.AppendLine($"  Ch{i + 1}: ステップ数 {attr.StepCount}");
                }
            }

            // リニア系
            if (Device.LinearAttributes.Count > 0)
            {
                info.AppendLine($"リニア (Linear): {Device.LinearAttributes.Count}ch");
                for (int i = 0; i < Device.LinearAttributes.Count; i++)
                {
                    var attr = Device.LinearAttributes[i];
                    info.AppendLine($"  Ch{i + 1}: ステップ数 {attr.StepCount}");
                }
            }

            // Oscillate系（ヒサゴプロなどの揺動デバイス）
            if (Device.OscillateAttributes.Count > 0)
            {
                info.AppendLine($"振動 (Oscillate): {Device.OscillateAttributes.Count}ch");
                for (int i = 0; i < Device.OscillateAttributes.Count; i++)
                {
                    var attr = Device.OscillateAttributes[i];
                    info.AppendLine($"  Ch{i + 1}: ステップ数 {attr.StepCount}");
                }
            }

            // Every line ends with AppendLine, so TrimEnd removes the trailing newline after the
            // last entry.
            return info.ToString().TrimEnd();
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// Buttplug.io管理クラス
/// デバイス接続と制御を管理
/// </summary>
public class ButtplugManager : INotifyPropertyChanged
{
    /// <summary>
    /// Null before the first connect and after every disconnect; ConnectAsync always replaces it
    /// with a new client.
    /// </summary>
    private ButtplugClient _client;
    private bool _isConnected;
    private string _statusMessage = "未接続";

    /// <summary>
    /// Fixed at four entries by the constructor; every slot index check below compares against its
    /// Count.
    /// </summary>
    public ObservableCollection<DeviceSlot> DeviceSlots { get; }
    /// <summary>
    /// Filled only through the client event handlers on the UI thread and cleared by
    /// DisconnectAsync.
    /// </summary>
    public ObservableCollection<ButtplugClientDevice> AvailableDevices { get; }
    /// <summary>
    /// Derived from AvailableDevices by UpdateAvailableDevicesWithEmpty; callers should treat it as
    /// read-only.
    /// </summary>
    public ObservableCollection<DeviceWrapper> AvailableDevicesWithEmpty { get; }

    public ButtplugClient Client => _client;

    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            _isConnected = value;
            OnPropertyChanged();
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            _statusMessage = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Creates the four slots and both device lists, and wires the list-sync handler once for the
    /// manager's lifetime.
    /// </summary>
    public ButtplugManager()
    {
        // 4つのデバイススロットを初期化
        DeviceSlots = new ObservableCollection<DeviceSlot>
        {
            new DeviceSlot("スロット1"),
            new DeviceSlot("スロット2"),
            new DeviceSlot("スロット3"),
            new DeviceSlot("スロット4")
        };

        AvailableDevices = new ObservableCollection<ButtplugClientDevice>();
        AvailableDevicesWithEmpty = new ObservableCollection<DeviceWrapper>();
        // Index 0 always holds the empty wrapper; UpdateAvailableDevicesWithEmpty keeps it and
        // each remaining device's wrapper, so a picker's selection survives a change.
        AvailableDevicesWithEmpty.Add(new DeviceWrapper { Device = null });

        // AvailableDevicesの変更を監視して、AvailableDevicesWithEmptyを自動更新
        AvailableDevices.CollectionChanged += (s, e) => UpdateAvailableDevicesWithEmpty();
    }

    /// <summary>
    /// Buttplug.ioサーバーに接続
    /// </summary>
    public async Task<bool> ConnectAsync(string address = "ws://localhost:12345")
    {
        try
        {
            // A second ConnectAsync first tears down the old client through DisconnectAsync, so
            // the old client's handlers stop writing into the shared collections before the new
            // client is created.
            StatusMessage = "接続中...";

            if (_client != null)
            {
                await DisconnectAsync();
            }

            _client = new ButtplugClient("ToyPlayer");
            // Handlers are attached before connecting and scanning, so devices reported during
            // connection or an early scan are already captured.
            _client.DeviceAdded += OnDeviceAdded;
            _client.DeviceRemoved += OnDeviceRemoved;
            _client.ServerDisconnect += OnServerDisconnect;

            var connector = new ButtplugWebsocketConnector(new Uri(address));
            // A failure while connecting or starting the scan lands in the catch, which returns
            // false and puts the exception message into StatusMessage.
            await _client.ConnectAsync(connector);

            // デバイススキャン開始
            await _client.StartScanningAsync();

            // IsConnected turns true only after scanning has started, which is the point from
            // which ControlDevice and StopAllDevicesAsync act.
            IsConnected = true;
            StatusMessage = "接続成功";
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = $"接続失敗: {ex.Message}";
            IsConnected = false;
            return false;
        }
    }

    /// <summary>
    /// 切断
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (_client != null)
        {
            try
            {
                // Errors from the client's own disconnect are swallowed, so handler removal and
                // slot clearing still run when the connection is already gone.
                await _client.DisconnectAsync();
            }
            catch { }

            // Detaching before dropping the reference keeps late events from this client from
            // reaching the manager.
            _client.DeviceAdded -= OnDeviceAdded;
            _client.DeviceRemoved -= OnDeviceRemoved;
            _client.ServerDisconnect -= OnServerDisconnect;
            _client = null;
        }

        // Clearing fires CollectionChanged, which removes every wrapper but the empty item.
        AvailableDevices.Clear();
        // Setting each slot to null raises the slot's change notifications, so the UI shows every
        // slot as disconnected.
        foreach (var slot in DeviceSlots)
        {
            slot.Device = null;
        }

        IsConnected = false;
        StatusMessage = "未接続";
    }

    /// <summary>
    /// デバイス追加イベント
    /// </summary>
    private void OnDeviceAdded(object sender, DeviceAddedEventArgs e)
    {
        // UI スレッドで実行
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Client events can arrive off the UI thread, and these collections are bound to the
            // UI, so the add runs through the dispatcher; the add then fires CollectionChanged,
            // which appends a picker wrapper.
            AvailableDevices.Add(e.Device);
            StatusMessage = $"デバイス追加: {e.Device.Name}";
        });
    }

    /// <summary>
    /// デバイス削除イベント
    /// </summary>
    private void OnDeviceRemoved(object sender, DeviceRemovedEventArgs e)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Matching is by device Index rather than by reference, and any slot holding a device
            // with that index is cleared as well; the status line is written even when no device
            // matched.
            var device = AvailableDevices.FirstOrDefault(d => d.Index == e.Device.Index);
            if (device != null)
            {
                AvailableDevices.Remove(device);

                // スロットからも削除
                foreach (var slot in DeviceSlots)
                {
                    if (slot.Device?.Index == e.Device.Index)
                    {
                        slot.Device = null;
                    }
                }
            }

            StatusMessage = $"デバイス削除: {e.Device.Name}";
        });
    }

    /// <summary>
    /// サーバー切断イベント
    /// </summary>
    private void OnServerDisconnect(object sender, EventArgs e)
    {
        // The status is set after DisconnectAsync completes because DisconnectAsync itself sets
        // the not-connected text, which would otherwise overwrite this message.
        Application.Current.Dispatcher.Invoke(async () =>
        {
            await DisconnectAsync();
            StatusMessage = "サーバーから切断されました";
        });
    }

    /// <summary>
    /// AvailableDevicesWithEmptyを更新（空の項目を先頭に追加）
    /// </summary>
    private void UpdateAvailableDevicesWithEmpty()
    {
        // いなくなったデバイスのみ削除
        foreach (var wrapper in AvailableDevicesWithEmpty.Skip(1)
                     .Where(w => !AvailableDevices.Contains(w.Device)).ToList())
        {
            // Skip(1) keeps the empty entry at index 0, and ToList takes a snapshot first, because
            // removing from a collection while enumerating it throws.
            AvailableDevicesWithEmpty.Remove(wrapper);
        }

        // 実際のデバイスを追加
        foreach (var device in AvailableDevices)
        {
            // Only devices without a wrapper get a new one, appended at the end; for example, with
            // [empty, A, B], removing B and adding C gives [empty, A, C], with A's wrapper object
            // kept.
            if (!AvailableDevicesWithEmpty.Any(w => w.Device == device))
            {
                AvailableDevicesWithEmpty.Add(new DeviceWrapper { Device = device });
            }
        }
    }

    /// <summary>
    /// デバイスをスロットに割り当て
    /// </summary>
    public void AssignDeviceToSlot(int slotIndex, ButtplugClientDevice device)
    {
        // An out-of-range index is silently ignored, and passing a null device clears the slot.
        if (slotIndex >= 0 && slotIndex < DeviceSlots.Count)
        {
            DeviceSlots[slotIndex].Device = device;
        }
    }

    /// <summary>
    /// デバイスをテスト（2秒間動作、チャンネル指定可能）
    /// </summary>
    /// <param name="channel">-1:全体, 0:ch1, 1:ch2</param>
    public async Task TestDevice(int slotIndex, int channel)
    {
        // Returns without doing anything for an invalid slot or an empty slot; otherwise the run
        // lasts at least 2 seconds before Stop is called.
        if (slotIndex < 0 || slotIndex >= DeviceSlots.Count) return;
        var slot = DeviceSlots[slotIndex];
        var device = slot.Device;
        if (device == null) return;

        try
        {
            // CanTest stays false for the whole run because of this flag, and the finally block
            // resets it even when a command throws.
            slot.IsTesting = true;
            double testValue = 0.5;  // テスト強度 50%

            // チャンネル逆転が有効な場合、chの値を実際のデバイスチャンネルに変換
            int actualChannel = channel;
            // Only channels 0 and 1 are swapped, and -1 passes through unchanged; for example,
            // with the flag set, channel 0 becomes actualChannel 1.
            if (slot.IsChannelReversed && channel >= 0 && channel <= 1)
            {
                actualChannel = (channel == 0) ? 1 : 0;  // 0なら1、1なら0に反転
            }

            // デバイスが対応する制御タイプを判定して実行
            if (device.VibrateAttributes.Count > 0)
            {
                // The kinds are tried in the order vibrate, rotate, linear, oscillate, and only
                // the first kind the device has is exercised; if actualChannel is out of range,
                // nothing is sent, but the delay and Stop still run.
                if (channel == -1)
                {
                    // 全体テスト: 両方のチャンネルを振動
                    await device.VibrateAsync(testValue);
                }
                else
                {
                    // 個別チャンネルテスト（指定されたch以外は停止）
                    if (actualChannel < device.VibrateAttributes.Count)
                    {
                        // One subcommand per vibrate index, where only actualChannel gets 0.5; for
                        // example, with two vibrators and actualChannel 1 the values are [0, 0.5].
                        var subcommands = new List<ScalarCmd.ScalarSubcommand>();
                        for (uint i = 0; i < device.VibrateAttributes.Count; i++)
                        {
                            double value = (i == actualChannel) ? testValue : 0.0;
                            subcommands.Add(new ScalarCmd.ScalarSubcommand(i, value, ActuatorType.Vibrate));
                        }
                        await device.ScalarAsync(subcommands);
                    }
                }
            }
            else if (device.RotateAttributes.Count > 0)
            {
                if (channel == -1)
                {
                    // 全体テスト: 両方のチャンネルを回転
                    await device.RotateAsync(testValue, true);
                }
                else
                {
                    // 個別チャンネルテスト（複数チャンネル対応）
                    if (actualChannel < device.RotateAttributes.Count)
                    {
                        // The list position stands for the rotator index; every entry turns
                        // clockwise, and only actualChannel gets speed 0.5.
                        var rotateCommands = new List<RotateCmd.RotateCommand>();
                        for (uint i = 0; i < device.RotateAttributes.Count; i++)
                        {
                            double speed = (i == actualChannel) ? testValue : 0.0;
                            rotateCommands.Add(new RotateCmd.RotateCommand(speed, true));
                        }
                        await device.RotateAsync(rotateCommands);
                    }
                }
            }
            else if (device.LinearAttributes.Count > 0)
            {
                if (channel == -1)
                {
                    // 全体テスト: 両方のチャンネルを前後動作
                    for (int i = 0; i < 2; i++)
                    {
                        // Runs two cycles of moving to position 1.0 and then 0.0, each move 500 ms
                        // followed by a 500 ms wait, which adds about 2 seconds before the shared
                        // 2-second delay.
                        await device.LinearAsync(500, 1.0);  // 前
                        await Task.Delay(500);
                        await device.LinearAsync(500, 0.0);  // 後
                        await Task.Delay(500);
                    }
                }
                else
                {
                    // 個別チャンネルテスト（指定したチャンネルのみ、他は0）
                    if (actualChannel < device.LinearAttributes.Count)
                    {
                        for (int i = 0; i < 2; i++)
                        {
                            // 指定したチャンネルのみ動作
                            var vectorCommands = new List<LinearCmd.VectorCommand>();
                            // Only the chosen axis goes to 1.0 and the others go to 0.0; all axes
                            // then return to 0.0, and the cycle repeats twice.
                            for (uint j = 0; j < device.LinearAttributes.Count; j++)
                            {
                                double pos = (j == actualChannel) ? 1.0 : 0.0;
                                vectorCommands.Add(new LinearCmd.VectorCommand(pos, 500));
                            }
                            await device.LinearAsync(vectorCommands);
                            await Task.Delay(500);

                            // 全チャンネルを0に戻す
                            var zeroCommands = new List<LinearCmd.VectorCommand>();
                            for (uint j = 0; j < device.LinearAttributes.Count; j++)
                            {
                                zeroCommands.Add(new LinearCmd.VectorCommand(0.0, 500));
                            }
                            await device.LinearAsync(zeroCommands);
                            await Task.Delay(500);
                        }
                    }
                }
            }
            else if (device.OscillateAttributes.Count > 0)
            {
                // ヒサゴプロなどOscillate系デバイス
                if (channel == -1)
                {
                    // 全体テスト: 両方のチャンネルを動作
                    await device.OscillateAsync(testValue);
                }
                else
                {
                    // 個別チャンネルテスト（複数チャンネル対応）
                    if (actualChannel < device.OscillateAttributes.Count)
                    {
                        // Built the same way as the vibrate case, but with the Oscillate actuator
                        // type, so only the selected oscillator receives 0.5.
                        var subcommands = new List<ScalarCmd.ScalarSubcommand>();
                        for (uint i = 0; i < device.OscillateAttributes.Count; i++)
                        {
                            double value = (i == actualChannel) ? testValue : 0.0;
                            subcommands.Add(new ScalarCmd.ScalarSubcommand(i, value, ActuatorType.Oscillate));
                        }
                        await device.ScalarAsync(subcommands);
                    }
                }
            }

            // 2秒間動作させる
            await Task.Delay(2000);

            // 停止
            await device.Stop();
        }
        catch (Exception ex)
        {
            // Failures only reach debug output; the caller gets no signal, and the finally block
            // still clears IsTesting.
            System.Diagnostics.Debug.WriteLine($"Device test failed: {ex.Message}");
        }
        finally
        {
            slot.IsTesting = false;
        }
    }

    /// <summary>
    /// デバイスを制御（CSV再生中に使用）
    /// </summary>
    /// <param name="channel">-1:全体, 0:ch1, 1:ch2</param>
    /// <param name="value">強度 (0.0 ~ 1.0)</param>
    public async Task ControlDevice(int slotIndex, int channel, double value)
    {
        // Called repeatedly during playback; it returns without sending when the slot is invalid
        // or empty, or when there is no connection.
        if (slotIndex < 0 || slotIndex >= DeviceSlots.Count) return;
        var slot = DeviceSlots[slotIndex];
        var device = slot.Device;
        if (device == null || !IsConnected) return;

        try
        {
            // デバイスのチャンネル数と制御タイプを判定
            int channelCount = 0;
            ActuatorType actType;

            // The kind is chosen in the order vibrate, rotate, oscillate; a device with only
            // linear actuators returns here and receives nothing.
            if (device.VibrateAttributes.Count > 0)
            {
                channelCount = device.VibrateAttributes.Count;
                actType = ActuatorType.Vibrate;
            }
            else if (device.RotateAttributes.Count > 0)
            {
                channelCount = device.RotateAttributes.Count;
                actType = ActuatorType.Rotate;
            }
            else if (device.OscillateAttributes.Count > 0)
            {
                channelCount = device.OscillateAttributes.Count;
                actType = ActuatorType.Oscillate;
            }
            else
            {
                return; // 対応していないデバイス
            }

            // チャンネル逆転が有効な場合、chの値を実際のデバイスチャンネルに変換
            int actualChannel = channel;
            // The swap needs at least two channels: channel 0 maps to 1, any other non-negative
            // channel maps to 0, and -1 is left as is.
            if (slot.IsChannelReversed && channel >= 0 && channelCount >= 2)
            {
                actualChannel = (channel == 0) ? 1 : 0;  // 0なら1、1なら0に反転
            }

            var subcommands = new List<ScalarCmd.ScalarSubcommand>();

            // Channel -1 sends the same value to every index; for example, three vibrators and
            // value 0.4 give three subcommands of 0.4.
            if (channel == -1)
            {
                // 全体制御: 全チャンネルに同じ値
                for (uint i = 0; i < channelCount; i++)
                {
                    subcommands.Add(new ScalarCmd.ScalarSubcommand(i, value, actType));
                }
            }
            else
            {
                // 個別制御: 指定チャンネルのみ動作、他は0
                if (actualChannel < 0 || actualChannel >= channelCount) return; // 無効なチャンネル

                // For example, with two channels, the swap flag set, channel 0 and value 0.7,
                // actualChannel is 1 and the values become [0, 0.7].
                for (uint i = 0; i < channelCount; i++)
                {
                    double v = ((int)i == actualChannel) ? value : 0.0;
                    subcommands.Add(new ScalarCmd.ScalarSubcommand(i, v, actType));
                }
            }

            if (subcommands.Count > 0)
            {
                // 回転のみのデバイスはScalarCmdを受け付けないためRotateCmdで送る
                if (actType == ActuatorType.Rotate)
                {
                    // Each subcommand's scalar becomes a clockwise RotateCommand at the same list
                    // position, so the per-index values are kept.
                    await device.RotateAsync(subcommands.Select(c => new RotateCmd.RotateCommand(c.Scalar, true)).ToList());
                }
                else
                {
                    await device.ScalarAsync(subcommands);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are written to debug output only, so a failing device does not interrupt the
            // caller's playback loop.
            System.Diagnostics.Debug.WriteLine($"Device control failed: {ex.Message}");
        }
    }

    /// <summary>
    /// 全デバイス停止
    /// </summary>
    public async Task StopAllDevicesAsync()
    {
        // Does nothing when no client exists or the manager is not connected; errors from the stop
        // request are logged and swallowed.
        if (_client != null && IsConnected)
        {
            try
            {
                await _client.StopAllDevicesAsync();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"StopAllDevices failed: {ex.Message}");
            }
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
