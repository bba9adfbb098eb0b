using System.IO;
using Xunit;

namespace OBSARIX.VPN.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void DeepLinkGivenAtStartIsSentToThePageOnceShown()
        {
            int from = Page.Output.Length;
            using (var form = new MainForm("obsarix://auth?token=start42"))
            {
                Page.Show(form);
                var sent = Page.WaitFor("CustomEvent('appUrlOpen'", from);
                Assert.Contains("navigate https://localhost/index.html", sent);
                Assert.Contains("{ url: \"obsarix://auth?token=start42\" }", sent);
            }
        }

        [Fact]
        public void PageCallsReachTheBridgeAndTunnelEventsComeBack()
        {
            int from = Page.Output.Length;
            using (var form = new MainForm())
            {
                Page.Show(form);
                Page.WaitFor("navigate https://localhost/index.html", from);

                Page.Type("{\"callbackId\":71,\"pluginId\":\"VlessBridge\",\"methodName\":\"getStatus\",\"options\":{}}");
                Page.WaitFor("{\"callbackId\":71,\"success\":true,\"data\":{\"status\":\"disconnected\",\"running\":false}}", from);

                from = Page.Output.Length;
                Page.Type("{\"callbackId\":72,\"pluginId\":\"VlessBridge\",\"methodName\":\"startTunnel\",\"options\":{\"config\":{\"outbounds\":[]},\"splitMode\":false}}");
                Page.WaitFor("{\"callbackId\":72,\"success\":true,\"data\":null}", from);
                Page.WaitFor("{\"eventName\":\"statusChanged\",\"data\":{\"status\":\"connected\"", from);

                Page.Type("{\"callbackId\":73,\"pluginId\":\"VlessBridge\",\"methodName\":\"teleport\",\"options\":{}}");
                Page.WaitFor("{\"callbackId\":73,\"success\":false,\"error\":{\"message\":", from);

                Page.Type("{\"callbackId\":74,\"pluginId\":\"VlessBridge\",\"methodName\":\"startTunnel\",\"options\":{}}");
                Page.WaitFor("{\"callbackId\":74,\"success\":false", from);

                Page.Type("{not json");
                Page.Type("{\"type\":\"console\",\"level\":\"WARN\",\"message\":\"page says 75\"}");
                from = Page.Output.Length;
                Page.Type("{\"callbackId\":76,\"pluginId\":\"VlessBridge\",\"methodName\":\"stopTunnel\",\"options\":{}}");
                var stopped = Page.WaitFor("{\"callbackId\":76,\"success\":true", from);
                Assert.Contains("{\"eventName\":\"statusChanged\",\"data\":{\"status\":\"disconnected\"", stopped);
                Assert.Contains("{\"eventName\":\"statsReport\",\"data\":{\"final\":true", stopped);

                Assert.Contains("[WARN] page says 75", File.ReadAllText(Logger.WebLogPath));
                Assert.Contains("[WARN] Некорректный JSON", File.ReadAllText(Logger.BridgeLogPath));
            }
        }
    }
}
