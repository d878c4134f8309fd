/*
 * Installs an application-wide handler at startup that shows the message and stack trace of any
 * unhandled UI-thread exception in an error dialog.
 */
using System.Windows;

namespace ToyPlayer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // エラーハンドリングを追加
            this.DispatcherUnhandledException += (sender, args) =>
            {
                System.Windows.MessageBox.Show(
                    $"エラーが発生しました:\n\n{args.Exception.Message}\n\n" +
                    $"スタックトレース:\n{args.Exception.StackTrace}",
                    "エラー",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                // Marking the exception handled keeps the application running after the dialog
                // closes, instead of letting WPF terminate it.
                args.Handled = true;
            };
        }
    }
}
