using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace OBSARIX.VPN
{
    internal static class Program
    {
        /// <summary>
        /// The sender and the receiver must use the same names: the mutex detects a running copy,
        /// and SendToExistingInstance connects to the same pipe that StartPipeServer listens on.
        /// </summary>
        private const string MutexName = "OBSARIX-VPN-SingleInstance-Mutex-Global";
        private const string PipeName = "OBSARIX-VPN-DeepLink-Pipe-Global";
        /// <summary>
        /// A static field keeps the mutex open until Main's finally disposes it.
        /// </summary>
        private static Mutex? _mutex;

        [STAThread]
        static void Main(string[] args)
        {
            Logger.App("=== Main() стартовал ===", "INFO");

            string? initialUrl = null;
            if (args != null && args.Length > 0 && args[0].StartsWith("obsarix://", StringComparison.OrdinalIgnoreCase))
            {
                initialUrl = args[0];
            }

            bool createdNew;
            try
            {
                // createdNew is false when another process already holds the name. If creating the
                // mutex throws, the catch treats this process as the first one so the app still
                // starts.
                _mutex = new Mutex(true, MutexName, out createdNew);
            }
            catch
            {
                createdNew = true;
            }

            if (!createdNew)
            {
                // Запущен второй экземпляр. Отправляем URL или сигнал активации в Named Pipe.
                string msg = !string.IsNullOrEmpty(initialUrl) ? initialUrl : "ACTIVATE";
                Logger.App("Обнаружен запущенный экземпляр, отправка сообщения: " + msg, "INFO");
                // If no server accepts the message, startup falls through and this process opens
                // its own window.
                bool sent = SendToExistingInstance(msg);
                if (sent)
                {
                    Logger.App("Сообщение успешно передано работающему экземпляру, завершение текущего процесса", "INFO");
                    return;
                }
                Logger.App("Не удалось передать сообщение существующему экземпляру, продолжаем запуск", "WARN");
            }

            // ──────── Регистрируем схему obsarix:// для диплинков ────────
            RegisterUriScheme();

            try
            {
                ApplicationConfiguration.Initialize();
                // CatchException routes UI-thread exceptions to ThreadException, which only logs
                // them, so the message loop keeps running. Exceptions on other threads reach the
                // domain handler and are logged as FATAL.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                {
                    if (e.ExceptionObject is Exception ex)
                    {
                        Logger.App($"Необработанное исключение домена: {ex}", "FATAL");
                    }
                };
                Application.ThreadException += (_, e) =>
                {
                    Logger.App($"Исключение UI-потока: {e.Exception}", "ERROR");
                };

                Logger.App("Создание экземпляра MainForm...", "INFO");
                var mainForm = new MainForm(initialUrl);
                // The pipe server starts before the message loop so later launches can reach this
                // window. The handle is created first: the server's BeginInvoke needs it, and the
                // call it queues then waits for the message loop instead of being lost.
                _ = mainForm.Handle;
                StartPipeServer(mainForm);

                Logger.App("MainForm создана, запуск Application.Run", "INFO");
                Application.Run(mainForm);
                Logger.App("Application.Run завершился штатно", "INFO");
            }
            catch (Exception ex)
            {
                Logger.App($"Фатальная ошибка при запуске: {ex}", "FATAL");
                System.Windows.Forms.MessageBox.Show(
                    "Ошибка запуска OBSARIX VPN:\n" + ex.Message + "\n\nПодробности в логе:\n" + Logger.AppLogPath,
                    "Ошибка запуска OBSARIX",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Runs after Application.Run ends or startup fails. The forwarding return earlier
                // in Main exits before this try block and never reaches it.
                _mutex?.Dispose();
            }
        }

        private static void RegisterUriScheme()
        {
            try
            {
                string exePath = Environment.ProcessPath ?? Application.ExecutablePath;
                // Runs on every full launch and rewrites the keys under
                // HKCU\Software\Classes\obsarix, so the handler follows the exe if it moves. A
                // registry error is only logged, and startup continues.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\obsarix"))
                {
                    if (key != null)
                    {
                        key.SetValue("", "URL:OBSARIX Protocol");
                        // The empty "URL Protocol" value marks the key as a URL scheme. The quoted
                        // "%1" passes the whole link in as args[0].
                        key.SetValue("URL Protocol", "");
                        using (RegistryKey commandKey = key.CreateSubKey(@"shell\open\command"))
                        {
                            commandKey?.SetValue("", $"\"{exePath}\" \"%1\"");
                            Logger.App("URI-схема obsarix:// успешно зарегистрирована в HKCU", "INFO");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.App("Ошибка регистрации URI-схемы obsarix://: " + ex.Message, "WARN");
            }
        }

        private static bool SendToExistingInstance(string message)
        {
            try
            {
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // Waits at most 1500 ms for a server. A timeout or any other error goes to the
                    // catch, which returns false.
                    pipeClient.Connect(1500);
                    using (StreamWriter writer = new StreamWriter(pipeClient, Encoding.UTF8))
                    {
                        // WriteLine adds the newline that the server's ReadLineAsync waits for.
                        writer.WriteLine(message);
                        writer.Flush();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.App("Ошибка отправки через Named Pipe: " + ex.Message, "WARN");
                return false;
            }
        }

        private static void StartPipeServer(MainForm form)
        {
            // Запускаем отдельный фоновый поток для ожидания входящих диплинков
            _ = Task.Run(async () =>
            {
                // Each pass creates a server instance, serves one client and disposes it.
                // MaxAllowedServerInstances allows as many instances as the system permits.
                while (true)
                {
                    try
                    {
                        using (NamedPipeServerStream pipeServer = new NamedPipeServerStream(PipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                        {
                            await pipeServer.WaitForConnectionAsync();
                            using (StreamReader reader = new StreamReader(pipeServer, Encoding.UTF8))
                            {
                                // Only the first line of each connection is read; a null or empty
                                // line is ignored.
                                string? message = await reader.ReadLineAsync();
                                if (!string.IsNullOrEmpty(message))
                                {
                                    // BeginInvoke queues the work on the form's UI thread and
                                    // returns without waiting. message is a new local on each
                                    // pass, so each queued call sees its own text.
                                    form.BeginInvoke(new Action(() =>
                                    {
                                        if (message.StartsWith("obsarix://", StringComparison.OrdinalIgnoreCase))
                                        {
                                            form.HandleIncomingUrl(message);
                                        }
                                        else
                                        {
                                            form.ShowAndActivate();
                                        }
                                    }));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.App("Исключение в Named Pipe сервере: " + ex.Message, "WARN");
                        // The 500 ms pause stops a repeating failure from spinning the loop.
                        await Task.Delay(500);
                    }
                }
            });
        }
    }
}
