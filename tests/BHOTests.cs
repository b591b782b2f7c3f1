using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using mshtml;
using QHDom;
using QHDom.Example;
using WindowsLive.Writer.Interop.SHDocVw;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QHDom.Tests
{
    // Through the example host, as Internet Explorer joins the add-on: registry, site, page, events.
    public class BHOTests
    {
        private const string BookmarksUrl = "http://www.google.com/bookmarks/";
        private static readonly string Page = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bookmarks.html"));
        /// <summary>
        /// A fresh folder per instance; xUnit creates one instance per test, so no test sees
        /// another's thumbnails.
        /// </summary>
        private readonly string _cache = Path.Combine(Path.GetTempPath(), "qh-cache-" + Guid.NewGuid());
        private readonly InternetExplorer _browser = new InternetExplorer();

        public BHOTests()
        {
            Directory.CreateDirectory(_cache);
            // The environment variable and the registry are shared by every test, which is why the
            // assembly attribute runs the tests one at a time. Deleting QuickHistoryActive, with
            // false so that a missing key does not throw, makes each test a first use.
            Environment.SetEnvironmentVariable("QH_URL_CACHE", _cache);
            Registry.CurrentUser.DeleteSubKeyTree("QuickHistoryActive", false);
        }

        private IObjectWithSite Start()
        {
            Program.Regasm(typeof(BHO).Assembly, typeof(ComRegisterFunctionAttribute));
            // Single throws unless exactly one class of the assembly is both registered and
            // created.
            return Program.Attach(typeof(BHO).Assembly, _browser).Single();
        }

        // opens the page and waits for its captures
        private IHTMLDocument3 Load(string url = BookmarksUrl, string html = null)
        {
            _browser.Navigate(url, html ?? Page);
            WaitForCaptures();
            return (IHTMLDocument3)_browser.Document;
        }

        private void Fire(string eventName, string id)
        {
            Program.Fire(_browser, eventName, id);
            WaitForCaptures();
        }

        private void WaitForCaptures()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 20 ms while the page still shows the BHO.urlReloading marker. After 30 s
            // it gives up silently, and the asserts that follow report the failure.
            while (Program.Html(_browser).Contains(BHO.urlReloading) && watch.Elapsed < TimeSpan.FromSeconds(30))
                Thread.Sleep(20);
        }

        private static string StoredActive()
        {
            // A missing key or value makes this throw rather than return a default.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("QuickHistoryActive"))
                return key.GetValue("IsActive").ToString();
        }

        private static string Src(IHTMLDocument3 doc, int i) => (string)doc.getElementById("qh_thumb_img_" + i).getAttribute("src");

        [Fact]
        public void RegisterServerWritesBothKeysAndUnregisterServerRemovesThem()
        {
            // Uses the same braced, upper-case form that Regasm builds for the CLSID path, so the
            // keys written by the register function can be found.
            string clsid = "{" + typeof(BHO).GUID.ToString().ToUpper() + "}";
            Program.Regasm(typeof(BHO).Assembly, typeof(ComRegisterFunctionAttribute));
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid))
                Assert.Equal("Quick History for Google 0.3", key.GetValue(null));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Program.BHOKEYNAME + @"\" + clsid))
                Assert.Equal("True", key.GetValue("Active").ToString());

            Program.Regasm(typeof(BHO).Assembly, typeof(ComUnregisterFunctionAttribute));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Program.BHOKEYNAME + @"\" + clsid));
            Assert.Empty(Program.Attach(typeof(BHO).Assembly, _browser));
        }

        [Fact]
        public void GetSiteHandsBackTheBrowserAndSetSiteNullStopsListening()
        {
            IObjectWithSite bho = Start();
            Guid iid = typeof(IWebBrowser2).GUID;
            IntPtr site;
            bho.GetSite(ref iid, out site);
            Assert.Same(_browser, Marshal.GetObjectForIUnknown(site));

            // After SetSite(null) the add-on no longer hears DocumentComplete, so the page loads
            // without its options bar.
            bho.SetSite(null);
            Assert.Null(Load().getElementById("qh_div_bkmk"));
        }

        [Fact]
        public void BookmarksPageGetsTheOptionsBarTheScriptElementsAndActiveOnFirstUse()
        {
            Start();
            IHTMLDocument3 doc = Load();
            HTMLDocument html = (HTMLDocument)_browser.Document;

            // The options bar is expected between search and bkmk_list. The page must end with one
            // stylesheet link and five scripts in all.
            Assert.Equal(new[] { "gbar", "search", "qh_div_bkmk", "bkmk_list" },
                ((IHTMLElementCollection)html.body.children).Cast<IHTMLElement>().Select(e => e.id));
            Assert.Single(html.getElementsByTagName("link"));
            Assert.Equal(5, html.getElementsByTagName("script").Length);
            // The constructor cleared the stored state, so first use turns the add-on on and
            // writes True.
            Assert.True(((IHTMLInputElement)doc.getElementById("isActive")).@checked);
            Assert.Equal("True", StoredActive());
        }

        [Theory]
        [InlineData("http://www.example.com/bookmarks/", null)]
        [InlineData("http://www.google.com/history/", null)]
        [InlineData("http://www.google.com/notebook/bookmarks", null)]
        [InlineData(BookmarksUrl, "<html><head></head><body><div></div><div></div><div id='qh_div_bkmk'></div></body></html>")]
        public void OtherPagesAndEnhancedPagesStayAsTheyAre(string url, string html)
        {
            Start();
            Load(url, html);
            // Html returns only the html element's outerHTML, so the whole page text, trailing
            // whitespace aside, must equal it; any change by the add-on breaks the match. The last
            // case already has qh_div_bkmk.
            Assert.Equal((html ?? Page).TrimEnd(), Program.Html(_browser));
        }

        [Fact]
        public void ActiveClickStoresTheStateAndActiveOffAddsNoThumbnail()
        {
            Start();
            Load();
            // The stub checks or unchecks the box before handlers run, so this click turns it off
            // and the add-on stores False.
            Fire("onclick", "isActive");
            Assert.Equal("False", StoredActive());

            IHTMLDocument3 doc = Load();
            Assert.False(((IHTMLInputElement)doc.getElementById("isActive")).@checked);
            Assert.Null(doc.getElementById("qh_thumb_div_0"));

            Fire("onclick", "isActive");
            Assert.Equal("True", StoredActive());
        }

        [Fact]
        public void FirstLoadCapturesEachBookmarkIntoTheCacheAndTheNextLoadShowsIt()
        {
            Start();
            IHTMLDocument3 doc = Load();
            string[] links = { "http://www.example.org/page?id=7", "http://www.example.net/", "http://www.example.com/" };
            string[] files = new string[links.Length];
            for (int i = 0; i < links.Length; i++)
            {
                IHTMLElement view = doc.getElementById("bkmk_view_" + i);
                // Goes two levels up from the view link, then to that element's first child, whose
                // own first child must be the thumbnail div with the same index.
                IHTMLElement cell = (IHTMLElement)((IHTMLDOMNode)view.parentElement.parentElement).firstChild;
                Assert.Equal("qh_thumb_div_" + i, ((IHTMLElement)((IHTMLDOMNode)cell).firstChild).id);

                files[i] = Src(doc, i);
                // On the first load, src is a bare path in the cache folder, and the captured
                // image is 400 by 400.
                Assert.Equal(_cache, Path.GetDirectoryName(files[i]));
                using (Image thumb = Image.FromFile(files[i]))
                    Assert.Equal(new Size(400, 400), thumb.Size);
                Assert.Equal(links[i], doc.getElementById("qh_thumb_img_" + i).parentElement.getAttribute("href"));
            }

            doc = Load();
            for (int i = 0; i < links.Length; i++)
            {
                Assert.Equal("file:///" + files[i], Src(doc, i));
                Assert.Equal(links[i], doc.getElementById("qh_thumb_img_" + i).parentElement.getAttribute("href"));
            }
        }

        [Fact]
        public void HoverShowsTheReloadButtonAndItsClickCapturesAgain()
        {
            Start();
            IHTMLDocument3 doc = Load();
            string before = Src(doc, 0);

            Fire("onmouseover", "qh_thumb_div_0");
            Assert.Equal("visible", doc.getElementById("qh_reload_div_0").style.visibility);
            Fire("onmouseout", "qh_thumb_div_0");
            Assert.Equal("hidden", doc.getElementById("qh_reload_div_0").style.visibility);

            // Clicking reload captures again into a new file, which the next load then shows.
            Fire("onclick", "qh_reload_img_0");
            string after = Src(doc, 0);
            Assert.NotEqual(before, after);
            Assert.True(File.Exists(after));
            Assert.Equal("file:///" + after, Src(Load(), 0));
        }
    }
}
