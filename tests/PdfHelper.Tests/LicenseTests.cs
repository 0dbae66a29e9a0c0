using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SolvaLio.PdfHelper.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void TrialGivesThreeUsesPerDay()
        {
            // 昨天用满 3 次，不算在今天头上。
            Config.Set("trialDate", DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"));
            // Trial counts are per calendar day: three uses recorded yesterday must not reduce
            // today's allowance, so the count starts again at 3.
            Config.Set("trialUsed", "3");
            Assert.Equal(3, License.RemainingToday());
            // Each Consume lowers the remaining count by exactly one, and the status text follows
            // the same number.
            for (int left = 2; left >= 0; left--)
            {
                License.Consume();
                Assert.Equal(left, License.RemainingToday());
                Assert.Equal("今日剩余 " + left + " 次", License.StatusText());
            }
            // Consuming with nothing left keeps the count at 0 rather than going negative.
            License.Consume();
            Assert.Equal(0, License.RemainingToday());
        }

        [Fact]
        public void RedeemCodeRefusedByServiceLeavesTrial()
        {
            string msg;
            // With no server configured, Activate fails without a network call, and the message
            // names the missing setting.
            Config.Set("licenseServer", "");
            Assert.False(License.Activate("ABCD-1234", out msg));
            Assert.Contains("licenseServer", msg);

            // 授权服务的替身：stubs/license/server.js，端口 0 由系统挑空闲端口，听上后打印 "listening <端口>"。
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "license", "server.js"))) dir = Path.GetDirectoryName(dir);
            var psi = new ProcessStartInfo("node") { RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(dir, "stubs", "license", "server.js"));
            psi.ArgumentList.Add("0");
            using (var node = Process.Start(psi))
            {
                try
                {
                    // Reading the first output line blocks until the stub is listening, so
                    // Activate never races the server's startup.
                    string port = node.StandardOutput.ReadLine().Substring("listening ".Length);
                    Config.Set("licenseServer", "http://127.0.0.1:" + port + "/");
                    Assert.False(License.Activate("ABCD-1234", out msg));
                    Assert.Contains("一律拒绝", msg);
                    // A refused code must leave the trial in place.
                    Assert.False(License.Activated);
                }
                finally { node.Kill(); }
            }
        }
    }
}
