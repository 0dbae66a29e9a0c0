using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text;

namespace SolvaLio.PdfHelper
{
    /// <summary>
    /// 授权：试用版每天免费 3 次，按本机日期计数，记在 Config（trialDate = 日期，trialUsed = 当天已用次数），重启不清零。
    /// 兑换码由卖家的授权服务核验，服务不在本程序内：地址取设置项 licenseServer（程序里不写死），
    /// 兑换码以纯文本 POST 到 {licenseServer}/activate，2xx 表示接受，回应正文是授权信息；否则正文是拒绝原因。
    /// 只有本次运行中授权服务接受了兑换码才算已激活，激活状态不落盘。
    /// </summary>
    public static class License
    {
        const int DailyFree = 3;
        /// <summary>
        /// The field is volatile because Activate writes it on a worker thread while the UI thread
        /// reads it.
        /// </summary>
        static volatile bool _activated;

        public static bool Activated { get { return _activated; } }

        /// <summary>激活时授权服务回给的授权信息（「查看授权信息」里显示）。</summary>
        public static string Info { get; private set; }

        /// <summary>
        /// The key is the local calendar day, so the free count starts over at local midnight.
        /// </summary>
        static string Today() { return DateTime.Now.ToString("yyyy-MM-dd"); }

        // 记录的日期不是今天，就是今天还没用过。
        static int UsedToday()
        {
            if (Config.Get("trialDate", "") != Today()) return 0;
            int n;
            // A missing, unparsable, zero or negative count reads as 0.
            return int.TryParse(Config.Get("trialUsed", "0"), out n) && n > 0 ? n : 0;
        }

        public static int RemainingToday()
        {
            // The result never goes below 0, even if more than three uses were recorded.
            return Math.Max(0, DailyFree - UsedToday());
        }

        /// <summary>成功处理一次后调用（批量算一次）；已激活时不计数。</summary>
        public static void Consume()
        {
            if (Activated) return;
            // On a new day UsedToday returns 0, so the first use writes trialUsed=1 along with
            // today's date. Each Set rewrites the whole config file.
            int used = UsedToday() + 1;
            Config.Set("trialDate", Today());
            Config.Set("trialUsed", used.ToString());
        }

        public static string StatusText()
        {
            return Activated ? "已激活 · 不限次数" : "今日剩余 " + RemainingToday() + " 次";
        }

        static string Server()
        {
            // Trailing slashes are trimmed so that the appended "/activate" and "/buy" get exactly
            // one slash.
            return Config.Get("licenseServer", "").Trim().TrimEnd('/');
        }

        /// <summary>没设置购买页地址时给用户看的提示。</summary>
        public const string NoBuyPage = "没有设置购买页地址（设置项 licenseServer），暂时无法打开购买页面。";

        /// <summary>在浏览器打开购买页 {licenseServer}/buy；没设置地址或打不开时返回 false。</summary>
        public static bool OpenBuyPage()
        {
            string server = Server();
            if (server.Length == 0) return false;
            // UseShellExecute lets the shell open the address in the default browser.
            try { Process.Start(new ProcessStartInfo(server + "/buy") { UseShellExecute = true }); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>把兑换码交给授权服务核验（阻塞至多 15 秒，别在界面线程上调）。message 是给用户看的结果。</summary>
        public static bool Activate(string code, out string message)
        {
            code = (code ?? "").Trim();
            if (code.Length == 0) { message = "请输入兑换码。"; return false; }
            string server = Server();
            if (server.Length == 0) { message = "没有设置授权服务地址（设置项 licenseServer），暂时无法激活。"; return false; }
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                using (var resp = http.PostAsync(server + "/activate", new StringContent(code, Encoding.UTF8, "text/plain")).GetAwaiter().GetResult())
                {
                    // The body is read on failure too, because the service's refusal text is what
                    // the user sees.
                    string body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult().Trim();
                    if (!resp.IsSuccessStatusCode)
                    {
                        message = body.Length > 0 ? body : "兑换码无效（授权服务返回 " + (int)resp.StatusCode + "）。";
                        return false;
                    }
                    // Info is written before the volatile flag, so a thread that sees Activated as
                    // true also sees Info.
                    Info = body.Length > 0 ? body : "兑换码 " + code;
                    _activated = true;
                    message = "激活成功";
                    return true;
                }
            }
            catch (Exception ex)
            {
                message = "连不上授权服务：" + ex.Message;
                return false;
            }
        }
    }
}
