using System;
using Xunit;

namespace OBSARIX.VPN.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void DiagnosticLogKeepsEventsHidesPersonalDataAndCountsRepeats()
        {
            Logger.ClearSingBoxLog();
            Logger.App("Создание экземпляра MainForm...", "INFO");
            Logger.App(@"Диагностика 93: профиль C:\Users\ivan\AppData", "WARN");
            Logger.SingBox("INFO[0000] sing-box started (0.00s)");
            Logger.SingBox("INFO[0001] [1 0ms] inbound/tun[tun-in]: inbound connection to a.example:443");
            Logger.SingBox("INFO[0001] network: gateway_mac 00:11:22:33:44:55");
            Logger.SingBox("\x1b[31mERROR\x1b[0m[0002] dns: exchange failed for secret.example: timeout");
            Logger.SingBox("ERROR[0003] dns: exchange failed for other.example: timeout");
            Logger.SingBox("ERROR[0004] [2 1s] outbound/vless[proxy]: open connection to site.example:443: dial tcp: refused");

            var report = Logger.BuildDiagnosticLog();

            Assert.Contains(@"Диагностика 93: профиль %USERPROFILE%\AppData", report);
            Assert.DoesNotContain("ivan", report);
            Assert.DoesNotContain("Создание экземпляра MainForm", report);
            Assert.Contains("sing-box started", report);
            Assert.DoesNotContain("inbound connection", report);
            Assert.Contains("gateway_mac <скрыт>", report);
            Assert.Contains("×2 ERROR[0003] dns: exchange failed for <домен> timeout", report);
            Assert.Contains("×1 ERROR[0004] [2 1s] outbound/vless[proxy]: open connection to <адрес> dial tcp: refused", report);
            Assert.DoesNotContain("secret.example", report);
            Assert.DoesNotContain("\x1b", report);

            Assert.Equal("p: refused" + Environment.NewLine, Logger.GetRecentSingBoxLogs(10 + Environment.NewLine.Length));

            Logger.ClearSingBoxLog();
            Assert.Equal("", Logger.GetRecentSingBoxLogs());
            Assert.EndsWith("нет" + Environment.NewLine, Logger.BuildDiagnosticLog());
        }
    }
}
