/*
 * Starts and stops the desktop program. OnStartup sets up dump handling, puts the base directory
 * and its inputsdk subfolder at the front of PATH, and hooks the global exception handlers. It
 * then builds the main window, starts the message server and the web view manager, and either
 * shows the window or starts hidden in the tray. On exit, ShutdownApp removes the tray icon, posts
 * a shutdown notice, stops the message server, releases the dump client and ends the process.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using HuyaFX.UILibrary;
using Application = System.Windows.Application;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxDefaultButton = System.Windows.Forms.MessageBoxDefaultButton;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;


using HuyaFX.Log;
using System.Reflection;
using HuyaFX;
using Logging = HuyaFX.Log.Logging;
using System.Text;
using HuyaFX.Dispatcher;
using CP.MainFrame.Module.Public.Model;
using CP.MsgMgr;
using CP.MsgMgr.Model;
using System.Diagnostics;

namespace DraviTec
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Built once by CreateTrayIcon and disposed in ShutdownApp. It stays null if building the
        /// icon failed, which the null-conditional dispose allows for.
        /// </summary>
        private System.Windows.Forms.NotifyIcon _notifyIcon = null;

        private void EnableEncoding()
        {
            // Lets Encoding.GetEncoding find legacy Windows code-page encodings, which .NET Core
            // does not register by default. This runs last in OnStartup, so the startup steps
            // before it cannot use them.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        // Window启动时的逻辑处理
        private void OnStartup(object sender, StartupEventArgs e)
        {
            // Called before the try so dump handling is in place even if the rest of startup
            // throws; ShutdownApp calls UnInit to match.
            DumpClient.Init();

            try
            {
                // The base directory and its inputsdk folder are searched before the old PATH, so
                // native libraries there are found first. The change applies only to this process
                // and any children it starts.
                Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + ";" + AppDomain.CurrentDomain.BaseDirectory + "\\" + "inputsdk" + ";" + Environment.GetEnvironmentVariable("PATH"));

                // Both handlers are attached before any window or service is created, so faults
                // while creating them are caught too.
                AppDomain.CurrentDomain.UnhandledException += OnUnhandledException; // 线程异常捕捉
                Current.DispatcherUnhandledException += OnHandleDispatcherUnhandledException;

                MainWindow mainWindow = new MainWindow();
                Application.Current.MainWindow = mainWindow;


                CP.MsgMgr.MsgServer.Instance.BeginAsync();

                // init web view manager
                CefWebViewManager.Instance.Initialize();

                // Only the first argument is checked, and it must match exactly: "app.exe
                // -minitray" starts hidden, while "app.exe -MiniTray" shows the window.
                if (e.Args.Length >= 1 && e.Args[0] == "-minitray")
                {
                    mainWindow.Hide();
                }
                else
                {
                    mainWindow.Show();
                }

                // The icon is created in both branches; after a hidden start it is the only way to
                // bring the window up.
                CreateTrayIcon();

                EnableEncoding();
            }
            catch (Exception ex)
            {
                // A failed start is logged and ends the app, which would otherwise keep running
                // with no window or tray icon to reach it.
                Logging.Impl.Exception(ex.ToString());
                Shutdown();
            }

        }

        // 引用模式下，UI线层异常捕捉
        private void OnHandleDispatcherUnhandledException(
            object sender,
            System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // The empty catch stops a logging failure from escaping the handler, so e.Handled is
            // still set.
            try
            {
                if (e.Exception != null)
                {
                    Logging.Impl.Exception((e.Exception.InnerException ?? e.Exception).ToString());
                }
            }
            catch
            {

            }
            // Every UI-thread exception is marked handled so the app keeps running. The inner
            // exception is logged where there is one, else the exception itself.
            e.Handled = true;
        }

        // 线程异常
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                string stackTraceText = "";
                try
                {
                    // 打印异常调用栈
                    if (e.ExceptionObject != null)
                    {
                        // ExceptionObject is typed as object, so StackTrace is read by reflection.
                        // Any object without that property gives null here.
                        var stackTrace = e.ExceptionObject.GetType().GetProperty("StackTrace")
                            ?.GetValue(e.ExceptionObject);
                        stackTraceText += stackTrace != null ? stackTrace.ToString() : null;
                    }
                }
                catch
                {

                }
                // Nothing is logged when no trace could be read, for example for a non-Exception
                // object or a trace that is empty.
                if (string.IsNullOrEmpty(stackTraceText))
                {
                    return;
                }

                Logging.Impl.Error(" UnhandledExceptionEventArgs" + stackTraceText);
            }
            catch
            {

            }
        }

        // xaml界面退出事件
        private void OnExit(object sender, ExitEventArgs e)
        {
            // Every exit passes MainWindowClose as the reason, whatever actually ended the app.
            ShutdownApp(AppShutdownReason.MainWindowClose);
        }

        private void ShutdownApp(AppShutdownReason reason)
        {
            try
            {
                _notifyIcon?.Dispose();

                // Listeners get the shutdown reason before the message server is ended on the next
                // line.
                ThDispatcher.Current.PostMessage(new AppShutdownNotify
                {
                    Reason = reason
                });

                CP.MsgMgr.MsgServer.Instance.End();
            }
            finally
            {
                // This is in the finally block, so the process still exits with code 0 even if
                // disposing, posting or ending the server throws.
                Logging.Impl.Info($"App Shutdown by Reason => {reason}");
                // Environment.Exit below ends the process, so the dump client is released here.
                DumpClient.UnInit();
                System.Environment.Exit(0);
            }

        }

        private void CreateTrayIcon()
        {
            try
            {
                // Makes repeated calls do nothing, so only one tray icon is ever created.
                if (_notifyIcon != null)
                {
                    return;
                }

                System.Windows.Forms.ContextMenuStrip contextMenu =
                    new System.Windows.Forms.ContextMenuStrip();

                System.Windows.Forms.ToolStripMenuItem showMenu =
                    new System.Windows.Forms.ToolStripMenuItem("显示");

                showMenu.Click += (sender, args) =>
                {
                    if (Application.Current.MainWindow == null)
                        return;

                    // A minimized window is restored first, because Show alone would leave it
                    // visible but still minimized.
                    if(Application.Current.MainWindow.WindowState == WindowState.Minimized)
                    {
                        Application.Current.MainWindow.WindowState = WindowState.Normal;
                    }

                    Application.Current.MainWindow?.Show();
                };

                contextMenu.Items.Add(showMenu);

                System.Windows.Forms.ToolStripMenuItem exitMenu =
                    new System.Windows.Forms.ToolStripMenuItem("退出");

                exitMenu.Click += (sender, args) =>
                {
                    // Exit only closes the main window; it does not call ShutdownApp directly.
                    Application.Current.MainWindow?.Close();
                };

                contextMenu.Items.Add(exitMenu);

                _notifyIcon =
                    new System.Windows.Forms.NotifyIcon
                    {
                        Text = "YOWA云游戏",
                        Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath),
                        Visible = true,

                        ContextMenuStrip = contextMenu
                    };

                // A left click does the same restore-and-show as the Show menu item; a right click
                // opens the context menu instead.
                _notifyIcon.MouseClick += (sender, args) =>
                {
                    if (args.Button == System.Windows.Forms.MouseButtons.Left
                    && Application.Current.MainWindow != null)
                    {
                        if (Application.Current.MainWindow.WindowState == WindowState.Minimized)
                        {
                            Application.Current.MainWindow.WindowState = WindowState.Normal;
                        }

                        Application.Current.MainWindow?.Show();
                    }
                };
            }
            catch(Exception ex)
            {
                // Only the message is logged. If building the icon failed, _notifyIcon stays null,
                // so a later call tries again.
                Logging.Impl.Exception(ex.Message);
            }
        }
    }
}
