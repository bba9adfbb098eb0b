/*
 * Appends timestamped lines to per-channel log files under the local application data folder, each
 * also copied to a same-named file next to the executable, and turns those logs into a redacted
 * diagnostic summary. App, Bridge and Web all go through WriteLine, while SingBox appends raw
 * lines unchanged to its own file. BuildDiagnosticLog filters and groups what the files hold,
 * using TunnelStats to separate core errors from ordinary events. Every file access takes the one
 * shared lock, and I/O failures are swallowed so that logging never throws to callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace OBSARIX.VPN
{
    /// <summary>
    /// Потокобезопасный логгер приложения с раздельными файлами
    /// (app.log / bridge.log / singbox.log / web.log) в %LOCALAPPDATA%\OBSARIX\Logs,
    /// плюс дублирование в рядом лежащие файлы.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Single lock shared by every read, write and clear, so within this process a report or
        /// clear never interleaves with a half-written append.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Paths are fixed once by the static constructor and never change afterwards.
        /// </summary>
        public static string LogDirectory { get; }
        public static string AppLogPath { get; }
        public static string BridgeLogPath { get; }
        public static string SingBoxLogPath { get; }
        public static string WebLogPath { get; }

        // Строки, которые не попадают в диагностический отчёт (служебный трафик и штатные шаги).
        private static readonly string[] DiagNoise = new[]
        {
            "inbound connection", "outbound connection", "inbound packet connection",
            "outbound packet connection", "inbound DNS packet", "found process path",
            "dns: exchanged", "dns: cached", "URI-схема",
            // Отладочные шаги запуска: штатный успешный путь, а не признак сбоя
            "Создание экземпляра MainForm", "Конструктор MainForm", "MainForm создана",
            "Подключение виртуального хоста", "Загрузка https://localhost"
        };

        /// <summary>
        /// Matches terminal color escape sequences such as ESC[31m, which are stripped before
        /// classification and output.
        /// </summary>
        private static readonly Regex DiagAnsi = new Regex(@"\x1b\[[0-9;]*m");
        /// <summary>
        /// Redacts a Windows profile root such as C:\Users\someone to %USERPROFILE%, keeping
        /// whatever follows it.
        /// </summary>
        private static readonly Regex DiagUserPath = new Regex(@"[A-Za-z]:\\Users\\[^\\]+", RegexOptions.IgnoreCase);
        private static readonly Regex DiagMac = new Regex(@"gateway_mac \S+");
        private static readonly Regex DiagDomain = new Regex(@"(exchange failed for )\S+");
        private static readonly Regex DiagTarget = new Regex(@"(open connection to )\S+");

        /// <summary>
        /// Creating the directory here is only best effort; if it fails, WriteSafe tries again on
        /// each write.
        /// </summary>
        static Logger()
        {
            LogDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "OBSARIX", "Logs");
            AppLogPath = Path.Combine(LogDirectory, "app.log");
            BridgeLogPath = Path.Combine(LogDirectory, "bridge.log");
            SingBoxLogPath = Path.Combine(LogDirectory, "singbox.log");
            WebLogPath = Path.Combine(LogDirectory, "web.log");

            try
            {
                if (!Directory.Exists(LogDirectory))
                {
                    Directory.CreateDirectory(LogDirectory);
                }
            }
            catch
            {
                // Игнорируем ошибки при создании каталога
            }
        }

        /// <summary>
        /// Formats the line once, then writes the same text to the primary path and to the
        /// application-directory copy; a failure on one target does not stop the other.
        /// </summary>
        private static void WriteLine(string filePath, string level, string text)
        {
            lock (_lock)
            {
                // Uses local time with milliseconds, for example [2024-01-02 03:04:05.678] [INFO]
                // text.
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                string line = $"[{timestamp}] [{level}] {text}";

                // Each target opens, appends one line and closes, so nothing stays open between
                // calls; FileShare.ReadWrite lets other readers keep the file open during the
                // append.
                void WriteSafe(string path)
                {
                    try
                    {
                        string dir = Path.GetDirectoryName(path);
                        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                        // Write with shared ReadWrite access
                        using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        using (var sw = new StreamWriter(fs, Encoding.UTF8))
                        {
                            sw.WriteLine(line);
                        }
                    }
                    catch
                    {
                        // Ignore file sharing issues
                    }
                }

                // Write to primary Log directory
                WriteSafe(filePath);

                // Write secondary copy in the application directory
                try
                {
                    // The copy keeps only the file name, so app.log under the log directory is
                    // mirrored as app.log in the base directory.
                    string fileName = Path.GetFileName(filePath);
                    string appDirPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                    WriteSafe(appDirPath);
                }
                catch
                {
                    // Ignore secondary copy
                }
            }
        }

        /// <summary>
        /// Level is free text and is written inside brackets exactly as given.
        /// </summary>
        public static void App(string text, string level = "INFO")
        {
            WriteLine(AppLogPath, level, text);
        }

        public static void Bridge(string text, string level = "INFO")
        {
            WriteLine(BridgeLogPath, level, text);
        }

        /// <summary>
        /// Defaults to LOG rather than INFO, unlike App and Bridge.
        /// </summary>
        public static void Web(string text, string level = "LOG")
        {
            WriteLine(WebLogPath, level, text);
        }

        /// <summary>
        /// Записывает сырую строку вывода процесса sing-box в singbox.log.
        /// Timestamp и уровень (INFO/WARNING/ERROR/FATAL/...) уже содержатся
        /// внутри самой строки в формате Go log.
        /// </summary>
        public static void SingBox(string rawLine)
        {
            // Unlike WriteLine, this adds no timestamp or level and writes no
            // application-directory copy.
            lock (_lock)
            {
                try
                {
                    File.AppendAllText(SingBoxLogPath, rawLine + Environment.NewLine, Encoding.UTF8);
                }
                catch
                {
                    // Игнорируем ошибки записи
                }
            }
        }

        /// <summary>
        /// Returns the tail of the file rather than the head; with maxChars 2000 and a
        /// 5000-character file it returns characters 3000 to 4999.
        /// </summary>
        public static string GetRecentSingBoxLogs(int maxChars = 2000)
        {
            lock (_lock)
            {
                try
                {
                    if (!File.Exists(SingBoxLogPath))
                    {
                        return "(нет записей лога sing-box)";
                    }

                    string content = File.ReadAllText(SingBoxLogPath, Encoding.UTF8);
                    if (content.Length <= maxChars)
                    {
                        return content;
                    }

                    // A negative maxChars makes Substring throw, which the catch below turns into
                    // the error string.
                    return content.Substring(content.Length - maxChars);
                }
                catch (Exception ex)
                {
                    // Errors come back as text rather than exceptions, so callers can display the
                    // result directly.
                    return "Ошибка чтения лога sing-box: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Собирает компактный диагностический отчёт из уже существующих
        /// логов: события приложения без отладочных строк, события ядра текущего сеанса
        /// и уникальные ошибки ядра с количеством повторений. Пути и MAC-адреса скрыты.
        /// </summary>
        public static string BuildDiagnosticLog(int eventLines = 40, int errorLines = 15)
        {
            // The lock is held for the whole report, so no writer can append while the files are
            // being read.
            lock (_lock)
            {
                var sb = new StringBuilder();
                try
                {
                    // Filters first, then keeps only the last eventLines matching lines, so debug
                    // and noise lines do not use up the quota.
                    var appEvents = File.Exists(AppLogPath)
                        ? File.ReadLines(AppLogPath, Encoding.UTF8)
                            .Where(l => !l.Contains("[DEBUG]") && IsDiagEvent(l))
                            .TakeLast(eventLines).ToList()
                        : new List<string>();

                    var coreEvents = new List<string>();
                    // Error lines are grouped by key; each entry holds the latest raw line for its
                    // key and how many times the key occurred.
                    var errorData = new Dictionary<string, (string Line, int Count)>();
                    var errorOrder = new List<string>();
                    if (File.Exists(SingBoxLogPath))
                    {
                        foreach (var raw in File.ReadLines(SingBoxLogPath, Encoding.UTF8))
                        {
                            // Strips color codes first so that classification, grouping keys and
                            // output all see plain text.
                            string l = DiagAnsi.Replace(raw, "");
                            var c = TunnelStats.Classify(l);

                            // A null result from TunnelStats.Classify marks a line as an ordinary
                            // event, which then also has to pass the noise filter.
                            if (c == null)
                            {
                                if (IsDiagEvent(l))
                                {
                                    coreEvents.Add(l);
                                }
                            }
                            else
                            {
                                // Two errors with the same class but different reasons produce
                                // separate keys and are counted separately.
                                string key = c.Key + ": " + TunnelStats.ReasonOf(l);
                                errorData[key] = errorData.TryGetValue(key, out var v) ? (l, v.Count + 1) : (l, 1);
                                // Removing and re-adding moves the key to the end, so the order
                                // follows the last occurrence; the sequence A, B, A gives order B,
                                // A, with A counted twice.
                                errorOrder.Remove(key);
                                errorOrder.Add(key);
                            }
                        }
                    }

                    sb.AppendLine($"=== События приложения (последние {eventLines}) ===");
                    appEvents.ForEach(l => sb.AppendLine(SanitizeDiag(l)));
                    sb.AppendLine();
                    sb.AppendLine($"=== События ядра, текущая сессия (последние {eventLines}) ===");
                    // The whole core log is scanned, so the section covers everything written
                    // since ClearSingBoxLog last emptied the file.
                    coreEvents.TakeLast(eventLines).ToList().ForEach(l => sb.AppendLine(SanitizeDiag(l)));
                    sb.AppendLine();
                    sb.AppendLine("=== Ошибки ядра (уникальные, последний случай и количество) ===");
                    // The placeholder appears only when no errors exist at all, not when
                    // errorLines is zero.
                    if (errorOrder.Count == 0)
                    {
                        sb.AppendLine("нет");
                    }
                    // Takes the errorLines most recently seen keys and prints each with its count,
                    // for example ×3 followed by the latest line.
                    foreach (var key in errorOrder.TakeLast(errorLines))
                    {
                        var v = errorData[key];
                        sb.AppendLine($"×{v.Count} {SanitizeDiag(v.Line)}");
                    }
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"Ошибка чтения логов: {ex.Message}");
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Blank lines are dropped, and the noise phrases are matched as case-sensitive ordinal
        /// substrings anywhere in the line.
        /// </summary>
        private static bool IsDiagEvent(string line)
        {
            return !string.IsNullOrWhiteSpace(line) && !DiagNoise.Any(n => line.Contains(n, StringComparison.Ordinal));
        }

        /// <summary>
        /// Applied only to report output; the files on disk keep the full text.
        /// </summary>
        private static string SanitizeDiag(string line)
        {
            line = DiagUserPath.Replace(line, "%USERPROFILE%");
            line = DiagMac.Replace(line, "gateway_mac <скрыт>");
            // The captured prefix is kept and only the following token is hidden, so "open
            // connection to host:443" becomes "open connection to <адрес>".
            line = DiagDomain.Replace(line, "$1<домен>");
            return DiagTarget.Replace(line, "$1<адрес>");
        }

        /// <summary>
        /// Очищает файл лога sing-box.
        /// </summary>
        public static void ClearSingBoxLog()
        {
            // Truncates the file instead of deleting it, so the path stays valid for later appends
            // and reads.
            lock (_lock)
            {
                try
                {
                    if (File.Exists(SingBoxLogPath))
                    {
                        File.WriteAllText(SingBoxLogPath, string.Empty, Encoding.UTF8);
                    }
                }
                catch
                {
                    // Игнорируем ошибки записи
                }
            }
        }
    }
}
