using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Xunit;

namespace AutoTwitter.Tests
{
    /// <summary>
    /// The DBTransact site served as the README serves it, on its own port.
    /// </summary>
    public class Site : IDisposable
    {
        readonly Process serve;

        public Site()
        {
            serve = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(StandIns.Root(), "DBTransact", "serve") + "\" 18080") { UseShellExecute = false });
        }

        /// <summary>
        /// The page's status and markup, asked for straight, not through the tests' proxy; the first
        /// answers wait for the server to start and compile the page.
        /// </summary>
        public string Get(string page)
        {
            WebClient client = new WebClient { Proxy = null };
            string markup = null;
            StandIns.WaitFor(() =>
            {
                try
                {
                    markup = client.DownloadString("http://127.0.0.1:18080/" + page);
                    return true;
                }
                catch (WebException ex) when (ex.Response == null || ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.BadGateway)
                {
                    return false;
                }
            });
            return markup;
        }

        public void Dispose()
        {
            // The script stops nginx and the FastCGI server when it is asked to end, not when killed.
            Process.Start("kill", serve.Id.ToString()).WaitForExit();
        }
    }

    /// <summary>
    /// In the stand-ins' collection, so that Mono has read their proxy setting before any request.
    /// </summary>
    [Collection("stand-ins")]
    public class SiteTests : IClassFixture<Site>
    {
        readonly Site site;

        public SiteTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public void DefaultPageRendersItsForm()
        {
            Assert.Contains("<form method=\"post\" action=\"Default.aspx\" id=\"form1\">", site.Get("Default.aspx"));
        }

        [Fact]
        public void TransactionPageRenders()
        {
            Assert.Contains("<title>Transaction</title>", site.Get("TransactionPage.aspx"));
        }
    }
}
