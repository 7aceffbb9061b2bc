/*
 * Starts the WPF application and shows the main window. It also routes unhandled exceptions to
 * error message boxes: those raised on the UI dispatcher, on other threads and in unobserved
 * tasks. The three handlers are attached in OnStartup before the base call, so they are already in
 * place when base startup raises the Startup event.
 */
using System;
using System.Windows;
using System.Threading.Tasks;

namespace DrameRo.FileShredder.UI
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            base.OnStartup(e);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            var window = new MainWindow();
            MainWindow = window;
            window.Show();
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("程序遇到错误：\n" + e.Exception.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message
            // instead of letting WPF shut it down.
            e.Handled = true;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; in that case ex is null and the message
            // ends with no detail.
            var ex = e.ExceptionObject as Exception;
            MessageBox.Show("程序遇到严重错误：\n" + ex?.Message, "严重错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            MessageBox.Show("后台任务错误：\n" + e.Exception.Message, "任务错误", MessageBoxButton.OK, MessageBoxImage.Error);
            // SetObserved stops the runtime from escalating the unobserved task exception any
            // further.
            e.SetObserved();
        }
    }
}
