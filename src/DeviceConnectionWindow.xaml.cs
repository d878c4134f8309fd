/*
 * Dialog that lets the user connect and disconnect the shared ButtplugManager and send test
 * commands to its device slots. The manager passed in serves as both the handler target and the
 * DataContext, so the XAML binds directly to its properties such as DeviceSlots. Button handlers
 * are async void and await the manager; a failed connect is the only case that shows a dialog
 * here.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ToyPlayer.Services;

namespace ToyPlayer
{
    public partial class DeviceConnectionWindow : Window
    {
        private ButtplugManager _manager;

        public DeviceConnectionWindow(ButtplugManager manager)
        {
            InitializeComponent();
            _manager = manager;
            DataContext = _manager;
        }

        private async void Connect_Click(object sender, RoutedEventArgs e)
        {
            // The endpoint is fixed, and ConnectAsync reports failure through its return value,
            // which triggers the warning that lists checks for the local server and port.
            bool success = await _manager.ConnectAsync("ws://localhost:12345");

            if (!success)
            {
                MessageBox.Show(
                    "Intiface Centralへの接続に失敗しました。\n\n" +
                    "以下を確認してください：\n" +
                    "1. Intiface Centralが起動していること\n" +
                    "2. Intiface Centralのサーバーが開始されていること\n" +
                    "3. ポート12345が使用可能であること",
                    "接続エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private async void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            await _manager.DisconnectAsync();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        // Test buttons for device slots
        private async void TestChannel1_Click(object sender, RoutedEventArgs e)
        {
            // Each test button carries its DeviceSlot in Tag, and TestDevice takes that slot's
            // index in DeviceSlots; a slot no longer in the list gives -1 and is skipped.
            if (sender is Button button && button.Tag is DeviceSlot slot)
            {
                int slotIndex = _manager.DeviceSlots.IndexOf(slot);
                if (slotIndex >= 0)
                {
                    await _manager.TestDevice(slotIndex, 0);
                }
            }
        }

        private async void TestChannel2_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is DeviceSlot slot)
            {
                int slotIndex = _manager.DeviceSlots.IndexOf(slot);
                if (slotIndex >= 0)
                {
                    await _manager.TestDevice(slotIndex, 1);
                }
            }
        }

        private async void TestBothChannels_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is DeviceSlot slot)
            {
                int slotIndex = _manager.DeviceSlots.IndexOf(slot);
                if (slotIndex >= 0)
                {
                    // -1 is the value this window passes for the both-channels test, against 0 and
                    // 1 for the single-channel buttons.
                    await _manager.TestDevice(slotIndex, -1);
                }
            }
        }

        protected override async void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
        }
    }
}
