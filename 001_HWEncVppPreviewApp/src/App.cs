/*
 * Connects the desktop main window to its view model and keeps the window from closing until
 * settings are saved and the view model is disposed. When the window opens, it starts view-model
 * initialization, applies the stored window size on the UI thread, and schedules cleanup at
 * background priority. Two local flags shared by the handlers control shutdown: closing means a
 * shutdown is under way, so late initialization results are dropped, and mayClose lets the final
 * programmatic Close through.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using HWEncVppPreview.App.ViewModels;
using HWEncVppPreview.App.Views;

namespace HWEncVppPreview.App;

public class App : Avalonia.Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm = new MainWindowViewModel();
            var window = new MainWindow
            {
                DataContext = vm
            };
            // The first cancelled close sets closing, so later close requests are cancelled again
            // without starting a second save.
            bool closing = false;
            bool mayClose = false;
            window.Opened += (_, _) =>
            {
                _ = InitializeAndApplySizeAsync();
                // 生成物の削除は窓表示を優先し一拍遅らせて行う
                Dispatcher.UIThread.Post(
                    Services.NativeExtractionCleanupService.Start,
                    DispatcherPriority.Background);
            };
            window.Closing += (_, e) =>
            {
                // mayClose is set on the UI thread just before the programmatic Close, so only
                // that call skips cancellation.
                if (mayClose)
                {
                    return;
                }
                e.Cancel = true;
                if (closing)
                {
                    return;
                }
                closing = true;
                _ = SettleAndCloseAsync();
            };
            desktop.MainWindow = window;

            async Task InitializeAndApplySizeAsync()
            {
                try
                {
                    // After ConfigureAwait(false) the code may run off the UI thread, which is why
                    // window and view-model updates below are posted through the Dispatcher.
                    await vm.InitializeAsync(true).ConfigureAwait(false);
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (closing)
                        {
                            return;
                        }
                        window.Width = vm.WindowWidth;
                        window.Height = vm.WindowHeight;
                    });
                }
                catch (Exception ex)
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (!closing)
                        {
                            vm.ErrorText = ex.Message;
                        }
                    });
                }
            }

            async Task SettleAndCloseAsync()
            {
                // The size is read before the first await, while still on the UI thread that
                // raised Closing.
                double width = window.Width;
                double height = window.Height;
                try
                {
                    await vm.SaveSettingsAsync(width, height).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // 終了時の状態保存に失敗しても、アプリケーションの終了処理は中断しない
                }
                finally
                {
                    // Dispose runs even when saving fails, and the close is posted even when
                    // Dispose throws, so an error in either step still ends with the window
                    // closing.
                    try
                    {
                        await vm.DisposeAsync().ConfigureAwait(false);
                    }
                    finally
                    {
                        Dispatcher.UIThread.Post(() =>
                        {
                            mayClose = true;
                            window.Close();
                        });
                    }
                }
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
