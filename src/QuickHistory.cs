using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.Security;
using System.Reflection;

using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32;
using WindowsLive.Writer.Interop.SHDocVw;
using mshtml;
using WindowsLive.Writer.Api;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace QHDom
{
    public partial class BHO : IObjectWithSite
    {
        public static string BHOKEYNAME = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects";
        public static string qhExcep = "Quick History Exception";
        static string urlQHHome = "http://addon-site.example/home.html";
        public static string urlReload = "http://addon-site.example/qh_thumb_reload3.png";
        public static string urlReloading = "http://addon-site.example/qh_loader.gif"; 

        private WindowsLive.Writer.Interop.SHDocVw.IWebBrowser2 _site;

        private WindowsLive.Writer.Interop.SHDocVw.WebBrowser _wb;

        public BHO()
        {
        }

        void IObjectWithSite.GetSite(ref Guid riid, out IntPtr ppvSite)
        {
            // On pourrait tout à fait effectuer des requêtes 
            // dans la liste des objets (variable $InterfaceList) en s'appuyant sur riid
            // Mais n'étant pas nécessaire dans notre cas. Il ne faut pas prendre cette fonction comme référence.

            IntPtr pUnk = Marshal.GetIUnknownForObject(_site);
            // The requested interface is obtained from the stored browser site. The temporary
            // IUnknown reference from GetIUnknownForObject is released right after, so the
            // reference count stays balanced.
            Marshal.QueryInterface(pUnk, ref riid, out ppvSite);
            Marshal.Release(pUnk);
        }

        [ComRegisterFunction]
        private static void RegisterServer(String registryKeyName)
        {
            String bhoName = "Quick History for Google 0.3";
            // The key name arrives as "HKEY_CLASSES_ROOT\CLSID\{...}", and the prefix
            // "HKEY_CLASSES_ROOT\CLSID\" is exactly 24 characters, so only the braced CLSID is
            // left. Unregistration depends on the same offset.
            String clsid = registryKeyName.Substring(24);
            RegistryKey clsidKey = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid);
            clsidKey.SetValue(null, bhoName);

            // On crée la clé de registre servant à enregistrer le BHO dans LocalMachine
            RegistryKey bhoKey = Registry.LocalMachine.OpenSubKey(BHOKEYNAME, true);
            RegistryKey bhoClsidKey = bhoKey.CreateSubKey(clsid);
            // Une valeur toute bête ne servant pas à grand chose
            bhoClsidKey.SetValue(null, bhoName);
            // The "Active" value is written next to the display name under the Browser Helper
            // Objects key.
            bhoClsidKey.SetValue("Active", true);
            // On ferme la clé, c'est mieux
            bhoClsidKey.Close();
            bhoKey.Close();
            clsidKey.Close();

        }

        [ComUnregisterFunction]
        private static void UnregisterServer(String registryKeyName)
        {
            String clsid = registryKeyName.Substring(24);
            RegistryKey bhoKey = Registry.LocalMachine.OpenSubKey(BHOKEYNAME, true);
            // DeleteSubKey throws if this CLSID has no entry under the Browser Helper Objects key.
            bhoKey.DeleteSubKey(clsid);
            bhoKey.Close();
            // CreateSubKey opens the existing CLSID root for writing so the class subtree can be
            // deleted.
            RegistryKey clsidRootKey = Registry.ClassesRoot.CreateSubKey("CLSID");
            clsidRootKey.DeleteSubKeyTree(clsid);
            clsidRootKey.Close();
        }

        #region ajouts

        /// <summary>
        /// This holds the pDisp of the first NavigateComplete2 until the matching DocumentComplete
        /// clears it.
        /// </summary>
        private object disp = null;

        private void _wb_NavigateComplete2QH(object pDisp, ref object URL)
        {
            // The first NavigateComplete2 of a navigation carries the top-level browser, so only
            // that pDisp is kept. Frames that complete later are ignored until it is cleared.
            if (disp == null)
                disp = pDisp;
        }

        private void _wb_DocumentCompleteQH(object pDisp, ref object URL)
        {
            // A match on the stored pDisp means the whole top-level document has loaded and not
            // just one frame. Clearing it first lets the next navigation be tracked again.
            if ((disp != null) && (disp == pDisp))
            {
                disp = null;
                // Comparisons are lower-cased. Only http Google pages whose URL contains
                // "bookmarks" and not "notebook" are changed.
                if ((_wb != null) && (_wb.LocationURL != null)
                    && _wb.LocationURL.ToLower().StartsWith("http://www.google.")
                    && _wb.LocationURL.ToLower().Contains("bookmarks")
                    && !_wb.LocationURL.ToLower().Contains("notebook")
                    && (_wb.Document != null))
                {

                    try
                    {
                        // on recupere le document actuel
                        IHTMLDocument3 doc = (IHTMLDocument3)_wb.Document;
                        IHTMLElement ele = doc.getElementById("qh_div_bkmk");
                        // The option block is only inserted when its div is absent, so a page that
                        // already holds it does not get a second table or a second set of
                        // thumbnails.
                        if (ele == null)
                        {
                            IHTMLDocument2 doc1 = (IHTMLDocument2)_wb.Document;
                            exectScript(doc1.parentWindow, jsCodeToolTip); 
                            IHTMLElement body = doc1.body;

                            //ne retient que l'id bkmk
                            int index = 0;
                            IHTMLElementCollection tabElements = (IHTMLElementCollection)body.children;
                            IHTMLElement rootElement = null;
                            foreach (IHTMLElement e in tabElements)
                            {
                                // The first two children of the body are skipped and the third
                                // becomes the insertion point. If the body has fewer than three
                                // children, rootElement stays null and the outer catch reports the
                                // exception raised on the next line.
                                if (index++ < 2)
                                    continue;

                                rootElement = e;
                                break;
                            }

                            // modifie le code html de la page en ltournant la division d'origine dans rootElement en premier fils d'une division
                            // regroupant la division d'origine et la table des options
                            rootElement.outerHTML = htmlQHTable + rootElement.outerHTML;

                            // remplissage des evenements des éléments graphiques ajoutés
                            IHTMLElement isActive = doc.getElementById("isActive");
                            // isActive click event
                            HtmlEventProxy.Create("onclick", isActive, ActiveClickHandler);

                            // temoin active => on aditionne le code d'amelioration
                            bool chkActive = readQHActive();
                            (isActive as mshtml.IHTMLInputElement).@checked = chkActive;

                            if (chkActive)
                            {
                                // Recupere l'element des bookmark
                                IHTMLElement eleHref = null;
                                IHTMLElement eleView = null;
                                IHTMLDOMNode eleRoot = null;
                                int i = 0;

                                // Bookmarks are numbered from bkmk_href_0 upward, and the scan
                                // stops at the first index that is missing. A row with no view
                                // element still advances i, so the ids created below stay aligned
                                // with the bookmark index.
                                while ((eleHref = doc.getElementById("bkmk_href_" + i)) != null)
                                {
                                    eleView = doc.getElementById("bkmk_view_" + i);
                                    if (eleView != null)
                                    {
                                        // on récupère le nœud documentaire parent
                                        eleRoot = (IHTMLDOMNode)eleView.parentElement.parentElement;
                                        if (eleRoot != null)
                                        {

                                            string reloading = urlReloading;
                                            bool cached = false;
                                            string href = eleHref.getAttribute("href", 0).ToString();
                                            // The link is stripped of Google's redirect wrapper
                                            // and URL-decoded, giving the same key that the
                                            // capture later stores under.
                                            href = getQHHRef(href);
                                            href = System.Web.HttpUtility.UrlDecode(href);
                                            string cache = ScreenCapture.getCache(href);

                                            // A cached path that contains an encoded space is
                                            // treated as not cached, so a fresh capture is taken
                                            // instead.
                                            if ((cache != null) && cache.Contains("%20"))
                                                cache = null;

                                            if (cache != null)
                                            {
                                                cached = true;
                                                // The local cache file is shown directly through a
                                                // file URL, so no new capture is needed.
                                                reloading = @"file:///" + cache;
                                            }

                                            try
                                            {
                                                // Un bouton en flottant affiché au survol du "thumb" sur la gauche de l'image
                                                // qui permet le rafraichissement de l'image de fond contenue dans le thumb
                                                IHTMLElement imgReloadElement = doc1.createElement("IMG");
                                                imgReloadElement.setAttribute("id", "qh_reload_img_" + i, 0);
                                                imgReloadElement.setAttribute("src", urlReload, 0);
                                                imgReloadElement.setAttribute("alt", "", 0);
                                                imgReloadElement.setAttribute("title", "Reload the page from the site", 0);
                                                imgReloadElement.className = "qh_reload_img";

                                                // evenement clic sur le bouton de rafraichissement
                                                HtmlEventProxy.Create("onclick", imgReloadElement, OnClickReloadImg);


                                                // la div qui contient ce bouton de rafraichissement de fond de thumb
                                                // elle peut se cacher par un style
                                                IHTMLElement divReloadElement = doc1.createElement("DIV");
                                                divReloadElement.setAttribute("id", "qh_reload_div_" + i, 0);
                                                // The reload button starts hidden. The thumb's
                                                // mouseover and mouseout handlers toggle it.
                                                divReloadElement.style.visibility = "hidden";
                                                divReloadElement.className = "qh_reload_div";


                                                // l'image physique ("thumb") associée au lien actuel du bookmark
                                                IHTMLElement thumbElement = doc1.createElement("IMG");
                                                thumbElement.setAttribute("id", "qh_thumb_img_" + i, 0);
                                                thumbElement.setAttribute("src", reloading, 0);
                                                thumbElement.setAttribute("alt", "", 0);

                                                // l'ancre contient l'image de fond du "thumb"
                                                // elle permet de gérer le clic et d'ouvrir le lien dans la même page
                                                IHTMLElement anchorThumbElement = doc1.createElement("a");
                                                anchorThumbElement.className = "qh_anchor";

                                                // la div du thumb contient l'ancre et la div de rafraichissement
                                                IHTMLElement divThumbElement = doc1.createElement("DIV");
                                                divThumbElement.setAttribute("id", "qh_thumb_div_" + i, 0);
                                                divThumbElement.className = "qh_thumb_div";

                                                // récupération de la div du thumb pour créer un evenement sur ce dernier
                                                HtmlEventProxy.Create("onmouseover", divThumbElement, OnMouseOverReloadDiv);
                                                HtmlEventProxy.Create("onmouseout", divThumbElement, OnMouseOutReloadDiv);

                                                // div du thumb est l'enfant de td
                                                IHTMLElement tdThumbItemElement = doc1.createElement("TD");

                                                // Le bouton de rafraichissement est l'enfant de la div de rafraichissement
                                                ((IHTMLDOMNode)divReloadElement).appendChild((IHTMLDOMNode)imgReloadElement);

                                                // L'image de fond est l'enfant de l'ancre du thumb
                                                ((IHTMLDOMNode)anchorThumbElement).appendChild((IHTMLDOMNode)thumbElement);

                                                // l'ancre et la div de rafraichissement sont enfants de la div du thumb
                                                ((IHTMLDOMNode)divThumbElement).appendChild((IHTMLDOMNode)anchorThumbElement);
                                                ((IHTMLDOMNode)divThumbElement).appendChild((IHTMLDOMNode)divReloadElement);

                                                // la div du thumb est enfant du td
                                                ((IHTMLDOMNode)tdThumbItemElement).appendChild((IHTMLDOMNode)divThumbElement);

                                                // mise en place du td en premier enfant de la ligne du bookmark
                                                eleRoot.insertBefore((IHTMLDOMNode)tdThumbItemElement, eleRoot.firstChild);

                                                // A cached thumbnail gets its link and final class
                                                // at once. Otherwise ScreenCapture shows the loading
                                                // image and sets the anchor href only after the
                                                // capture has been committed to the cache.
                                                if (cached)
                                                {
                                                    anchorThumbElement.setAttribute("href", href, 0);
                                                    thumbElement.className = "qh_thumb_img";
                                                }
                                                else
                                                {
                                                    ScreenCapture sc = new ScreenCapture(thumbElement, href);
                                                    sc.TakeScreen();
                                                }
                                            }
                                            catch (Exception excep)
                                            {
                                                Debug.WriteLine(excep);
                                                MessageBox.Show(excep.Message, "IMG Reload");
                                            }

                                        }
                                    }
                                    // passe à l'URL suivant
                                    i++;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.WriteLine(e.Message + " ::: " + e.StackTrace);
                        MessageBox.Show(e.Message, "DocumenComplete");
                    }
                }
            }
        }



        // Ajout du bloc html contenant la table pour les options du BHO
        //  Colonne de gauche : le titre "Quick History" qui pointe le site du programmeur pour d'autres applications
        //  Colonne de droite : les options "Active" => a pour effet de lancer (ou pas, suivant la valeur) la recherche d'images et d'infos sur le site
        //                      d'affichage de ces informations sur la même page.
        private string htmlQHTable =
        @"
    <div id='qh_div_bkmk' style='margin-top: 10px; margin-bottom: 10px'>
        <table border='0' cellspacing='0' cellpadding='0' width='100%'>
            <tr>
                <td height='2' colspan='2' bgcolor='#006633'>
                    <img alt='' height='1' width='1' src='' /></td>
            </tr>
            <tr  height='26' bgcolor='#DEEFE0' >
                <td >
                    <span>
                        <b><a href='" + urlQHHome + @"'>Quick History</a></b> 
                        enhancing your Google Web History experience
                     </span> 
                </td>
                <td align='right'>
                    <div style='margin-right:10px'>
                        <input id='isActive' type='checkbox' />Active
                        <!--<input id='isOnTheFly' type='checkbox' />On the fly-->
                    </div>
                </td>
            </tr>
        </table>
    </div>

";

        /// <summary>
        /// The stylesheet and scripts are appended to the head in the listed order, with jquery.js
        /// before its plugins.
        /// </summary>
        private string jsCodeToolTip = @"
                                var html_doc = document.getElementsByTagName('head')[0]; 
                                var _lnk1 = document.createElement('link');
                                _lnk1.setAttribute('rel', 'stylesheet');
                                _lnk1.setAttribute('type', 'text/css');
                                _lnk1.setAttribute('href', 'http://addon-site.example/jquery.tooltip.css');
                                var _js1 = document.createElement('script'); 
                                _js1.setAttribute('type', 'text/javascript'); 
                                _js1.setAttribute('src', 'http://addon-site.example/jquery.js'); 
                                var _js2 = document.createElement('script'); 
                                _js2.setAttribute('type', 'text/javascript'); 
                                _js2.setAttribute('src', 'http://addon-site.example/jquery.bgiframe.js'); 
                                var _js3 = document.createElement('script'); 
                                _js3.setAttribute('type', 'text/javascript'); 
                                _js3.setAttribute('src', 'http://addon-site.example/jquery.dimensions.js'); 
                                var _js4 = document.createElement('script'); 
                                _js4.setAttribute('type', 'text/javascript'); 
                                _js4.setAttribute('src', 'http://addon-site.example/jquery.tooltip.js'); 
                                var _js5 = document.createElement('script'); 
                                _js5.setAttribute('type', 'text/javascript'); 
                                _js5.setAttribute('src', 'http://addon-site.example/jquery.tooltip.img.js'); 

                                html_doc.appendChild(_lnk1);
                                html_doc.appendChild(_js1);
                                html_doc.appendChild(_js2);
                                html_doc.appendChild(_js3);
                                html_doc.appendChild(_js4);
                                html_doc.appendChild(_js5);
                            ";

        private void ActiveClickHandler(object sender, EventArgs e)
        {
            HtmlEventProxy event_proxy = sender as HtmlEventProxy;
            mshtml.HTMLInputElement active = event_proxy.HTMLElement as mshtml.HTMLInputElement;

            this.writeQHActive(((mshtml.DispHTMLInputElement)active).@checked);
        }

        private void OnClickReloadImg(object sender, EventArgs e)
        {
            // récupération de l'evenement
            HtmlEventProxy eventProxy = sender as HtmlEventProxy;
            
            // et récupère l'élément img
            IHTMLElement img = eventProxy.HTMLElement;

            // The number is parsed back from the id given at creation, for example
            // "qh_reload_img_3" gives "3" and then the thumb "qh_thumb_img_3" and the link
            // "bkmk_href_3". These handlers depend on those id prefixes staying in step with the
            // code that builds the elements.
            string num = img.id.Substring("qh_reload_img_".Length);


            IHTMLDocument3 doc = (IHTMLDocument3)_wb.Document;
            
            // Récupère l'image du thumb
            IHTMLElement thumb = doc.getElementById("qh_thumb_img_" + num);
            // le lien du bookmark : l'ancre n'a pas de href tant qu'aucune capture n'a abouti
            string href = System.Web.HttpUtility.UrlDecode(getQHHRef(doc.getElementById("bkmk_href_" + num).getAttribute("href", 0).ToString()));

            ScreenCapture sc = new ScreenCapture(thumb, href);
            sc.TakeScreen();
        }

        private void OnMouseOverReloadDiv(object sender, EventArgs e)
        {
            // récupération de l'evenement
            HtmlEventProxy event_proxy = sender as HtmlEventProxy;

            // et récupère l'élément div
            IHTMLElement div = event_proxy.HTMLElement;

            // For example "qh_thumb_div_3" gives "3", and the matching reload div
            // "qh_reload_div_3" is shown while the pointer is over the thumb.
            string num = div.id.Substring("qh_thumb_div_".Length);

            IHTMLDocument3 doc = (IHTMLDocument3)_wb.Document;
            IHTMLElement bouton = doc.getElementById("qh_reload_div_" + num);
            bouton.style.visibility = "visible";
        }

        private void OnMouseOutReloadDiv(object sender, EventArgs e)
        {
            // récupération de l'evenement
            HtmlEventProxy event_proxy = sender as HtmlEventProxy;

            // et récupère l'élément div
            IHTMLElement div = event_proxy.HTMLElement;

            string num = div.id.Substring("qh_thumb_div_".Length);

            IHTMLDocument3 doc = (IHTMLDocument3)_wb.Document;
            IHTMLElement bouton = doc.getElementById("qh_reload_div_" + num);
            bouton.style.visibility = "hidden";
        }

        /// <summary>
        /// Retourne le lien pur d'un bookmarks, sans la myriade de paramètres de Google
        /// </summary>
        /// <param name="href">lien entierement saisie dans la barre d'adresse comprenant tout les paramètres de Google si le lien propose ces paramètres</param>
        /// <returns></returns>
        private string getQHHRef(string href)
        {
            string result = href;
            // on verifie que le lien passé ne comporte pas les url necessaires à Google pour garder une trace de la page demandée
            if (href.Contains("url?url="))
            {
                int start = href.IndexOf("url?url=") + "url?url=".Length;
                // la dernière chaine de caractère possible passée par Google est "&ei=" ; sans elle, le lien va jusqu'au bout
                int end = href.IndexOf("&ei=", start);
                if (end < 0)
                    end = href.Length;

                // on récupère ainsi l'adresse du lien entier de la page dans une sous chaine de caractère
                result = href.Substring(start, end - start);
            }

            return result;
        }

        private bool readQHActive()
        {
            string IsActive = "false";
            RegistryKey regKey = null;
            try
            {
                regKey = Registry.CurrentUser.OpenSubKey("QuickHistoryActive");
                if (regKey == null)
                {
                    regKey = Registry.CurrentUser.CreateSubKey("QuickHistoryActive");
                    regKey.SetValue("IsActive", true);
                }

                // SetValue with a bool stores its text form "True" or "False" as a string, which
                // is why the value is read back as a string and tested for "TRUE". On first use
                // the key is created with true, so thumbnails start out enabled. A
                // SecurityException leaves the result false.
                IsActive = (string)regKey.GetValue("IsActive", true);
            }
            catch (SecurityException se)
            {
                MessageBox.Show(se.Message, "ReadActive");
            }
            finally
            {
                if (regKey != null)
                    regKey.Close();
            }
            return IsActive.ToUpper().Contains("TRUE");
        }


        private void writeQHActive(bool isActive)
        {
            RegistryKey regKey = null;
            try
            {
                regKey = Registry.CurrentUser.OpenSubKey("QuickHistoryActive", true);
                if (regKey == null)
                {
                    // The key is opened or created writable because SetValue needs write access.
                    // The value is stored as the text "True" or "False", which readQHActive
                    // depends on.
                    regKey = Registry.CurrentUser.CreateSubKey("QuickHistoryActive", RegistryKeyPermissionCheck.ReadWriteSubTree);
                }

                regKey.SetValue("IsActive", isActive);
            }
            catch (SecurityException se)
            {
                MessageBox.Show(se.Message, "WriteActive");
            }
            finally
            {
                if (regKey != null)
                    regKey.Close();
            }
        }

        private object exectScript(IHTMLWindow2 parentWindow, string jsCode)
        {
            object result = null;

            // With no window nothing runs. Script errors are shown in a message box and do not
            // propagate, so the rest of the page changes still go ahead.
            if (parentWindow != null)
            {
                try
                {
                    parentWindow.execScript(jsCode, "javascript");
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e);
                    MessageBox.Show("Fail exect", qhExcep);
                }
            }

            return result;
        }
    #endregion


    }




    /// <summary>
    /// 
    /// Objet qui lance un thread dédié à la capture de la page et au rafraichissement de l'image webpage réduite afin de mise en cache
    /// 
    /// </summary>
    class ScreenCapture : Form
    {
        string urlFormatNotSupported = "http://addon-site.example/format_not_supported.jpg";

        [Flags]
        private enum BrowserNavConstants
        {
            navOpenInNewWindow = 0x1,
            navNoHistory = 0x2,
            navNoReadFromCache = 0x4,
            navNoWriteToCache = 0x8,
            navAllowAutosearch = 0x10,
            navBrowserBar = 0x20,
            navHyperlink = 0x40,
            navEnforceRestricted = 0x80,
            navNewWindowsManaged = 0x100,
            navUntrustedForDownload = 0x200,
            navTrustedForActiveX = 0x400,
            navOpenInNewTab = 0x800,
            navOpenInBackgroundTab = 0x1000,
            navKeepWordWheelText = 0x2000,
        }

        #region objets qhiquants
        /// <summary>
        /// PtrToStructure maps fields by position onto the wininet layout, so the order and types
        /// must not change. Its string fields marshal as ANSI, like the ANSI GetUrlCacheEntryInfo
        /// import.
        /// </summary>
        public struct INTERNET_CACHE_ENTRY_INFO
        {
            public UInt32 dwStructSize;
            public string lpszSourceUrlName;
            public string lpszLocalFileName;
            public UInt32 CacheEntryType;
            public UInt32 dwUseCount;
            public UInt32 dwHitRate;
            public UInt32 dwSizeLow;
            public UInt32 dwSizeHigh;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastModifiedTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ExpireTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastSyncTime;
            public IntPtr lpHeaderInfo;
            public UInt32 dwHeaderInfoSize;
            public string lpszFileExtension;
            public UInt32 dwExemptDelta;
        }



        

        /// <summary>
        /// Unicode marshalling makes the char[] receive a UTF-16 path, which new string(char[])
        /// reads directly.
        /// </summary>
        [DllImport("wininet", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateUrlCacheEntry(
            [MarshalAs(UnmanagedType.LPWStr)] string lpszUrlName,
            int dwExpectedFileSize,
            [MarshalAs(UnmanagedType.LPWStr)] string lpszFileExtension,
            char[] lpszFileName,
            int dwReserved);


        [DllImport("wininet", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CommitUrlCacheEntry(
            [MarshalAs(UnmanagedType.LPWStr)] string lpszUrlName,
            char[] lpszFileName,
            FILETIME ExpireTime,
            FILETIME LastModifiedTime,
            int CacheEntryType,
            [MarshalAs(UnmanagedType.LPWStr)] string lpHeaderInfo,
            int dwHeaderSize,
            [MarshalAs(UnmanagedType.LPWStr)] string lpszFileExtension,
            [MarshalAs(UnmanagedType.LPWStr)] string lpszOriginalUrl);



        /// <summary>
        /// With no CharSet this import binds as ANSI, matching the ANSI string fields of
        /// INTERNET_CACHE_ENTRY_INFO.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool GetUrlCacheEntryInfo(string lpszUrlName, IntPtr lpCacheEntryInfo, out uint lpdwCacheEntryInfoBufferSize);

        public delegate void ParameterizedThreadStart(Object obj);

        /// <summary>
        /// This event is static, so every capture in the process sets the same one.
        /// </summary>
        public static ManualResetEvent mre = new ManualResetEvent(false);

        private IHTMLElement _eleThumbImg;
        // contient l'url à capturer
        private string _url;
        private static string pfxQHBkmk = "QHBkmk";
        private HtmlScreenCapture _hsc;
        #endregion


        /// <summary>
        /// class principale permettant la capture et le rafraichissement d'un image de fond, son constructeur permet la récupération de l'objet HTML contenant l'image
        /// et l'url sur lequel la capture doit se produire.
        /// les méthodes GetUrlCacheEntryInfo, CreateUrlCacheEntry et CommitUrlCacheEntry permettent de récupérer la page mise en cache
        /// la méthode _hsc_HtmlScreenCaptureAvailable permet de nettoyer l'image de fond récupérer initialement
        /// </summary>
        /// <param name="eleThumbImg">Directement l'objet DHTML contenant l'image graphique mis à jour par la capture</param>
        /// <param name="url">endroit du site à indexer</param>
        public ScreenCapture(IHTMLElement eleThumbImg, string url)
	    {
            // This property is static on Control, so it turns off the cross-thread access check
            // for every control in the process, not just this form.
            CheckForIllegalCrossThreadCalls = false;

            _eleThumbImg = eleThumbImg;
            // The loading class and image are set as soon as a capture is created, before any
            // thread starts.
            _eleThumbImg.className = "qh_thumb_reloading_img";
            _eleThumbImg.setAttribute("src", BHO.urlReloading, 0);

            _url = url;
	    }

        public void TakeScreen()
        {
            try
            {
                Thread thTS = new Thread(_TakeScreen);
                // The apartment state has to be set before Start, and it cannot be changed once
                // the thread runs.
                thTS.SetApartmentState(ApartmentState.STA);
                thTS.Start();
            }
            catch (Exception excep)
            {
                Debug.WriteLine(excep);
                MessageBox.Show("ThreadTakeScreen", BHO.qhExcep);
            }
        }



        private void _TakeScreen()
        {
            // When the form's handle belongs to another thread, the capture is restarted on that
            // thread through Invoke.
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(_TakeScreen));
            }
            else
            {
                try
                {
                    // recupere l'endroit à capturer
                    Uri webpage = new Uri(_url);

                    // capture l'endroit et lance le _hsc_HtmlScreenCaptureAvailable 
                    _hsc = new HtmlScreenCapture(webpage, 800);
                    // The 800 pixel height cap matches the 800 by 800 canvas that clipImage draws
                    // into.
                    _hsc.MaximumHeight = 800;
                    _hsc.HtmlScreenCaptureAvailable += new HtmlScreenCaptureAvailableHandler(_hsc_HtmlScreenCaptureAvailable);
                    _hsc.CaptureHtml(200000);
                }
                catch (SystemException excep)
                {
                    Debug.WriteLine(excep);

                    // Pas de page capturée (url invalide...) : urlFormatNotSupported est l'image par défaut, Le cadre de rafraichissement reste disponible pour le refaire par la suite
                    try
                    {
                        // On failure the fallback image and the normal class are shown. The reload
                        // button stays available so the capture can be tried again later.
                        _eleThumbImg.setAttribute("src", this.urlFormatNotSupported, 0);
                        _eleThumbImg.className = "qh_thumb_img";
                    }
                    catch (UnauthorizedAccessException excep2)
                    {
                        Debug.WriteLine(excep2.StackTrace + "   <<<<<< " + excep2.Message + "   >>>>> _hsc_HtmlScreenCaptureAvailable UnauthorizedAccessException");
                        Dispose();
                    }
                    catch (Exception excep2)
                    {
                        Debug.WriteLine(excep2);
                        MessageBox.Show("_ThreadTakeScreen", BHO.qhExcep);
                        Dispose();
                    }
                }
                catch (Exception excep)
                {
                    Debug.WriteLine(excep.StackTrace + "   <<<<<< " + excep.Message + "   >>>>> _ThreadTakeScreen");
                    Dispose();
                }
            }
        }


        private void _hsc_HtmlScreenCaptureAvailable(object sender, HtmlScreenCaptureAvailableEventArgs e)
        {
            // le rafraichissement est prêt
            if (!e.CaptureCompleted)
                return;

            Image img = null;
            Image thumb = null;

            try
            {
                // récupere le rafraichissement et nettoie les bordures trop grosses
                img = clipImage(e.Bitmap);

                // reduit l'image de 50 pourcent
                thumb = GenerateThumbnail(img, 50);

                
                
                // portion de code qui permet l'ajout du thumb dans la cache, avec la date et le format de l'image
                
                // NORMAL_CACHE_ENTRY
                int header_info = 1;
                // 260 caractères maximum
                char[] lpszFileName = new char[260 + 1];

                string fileExtension = "png";
                // The cache key is the "QHBkmk" prefix followed by the bookmark URL. This is the
                // same key that getCache looks up, so a committed thumbnail is found the next time
                // the page loads.
                string lpszUrlName = pfxQHBkmk + _url;

                // creation du disque cache
                // ici l'image réduite "thumb" est définie en png
                System.IO.MemoryStream mem = new System.IO.MemoryStream();
                // The PNG is encoded into memory only to learn its byte size, which
                // CreateUrlCacheEntry takes as the expected size. It is encoded again into the
                // cache file below.
                thumb.Save(mem, ImageFormat.Png);
                int int_size = (int)mem.Length;
                mem.Dispose();

                bool success = CreateUrlCacheEntry(
                    lpszUrlName,        // URL 
                    int_size,           // taille attendue 
                    fileExtension,      // extension 
                    lpszFileName,       // filename returned 
                    0);                 // reserved param

                if (success)
                {
                    string filename = new string(lpszFileName);
                    // The buffer starts zero-filled and the API writes a null-terminated path, so
                    // everything from the first '\0' onward is dropped.
                    filename = filename.Substring(0, filename.IndexOf('\0'));

                    // memorisation de j'image réduite dans le fichier cache
                    
                    thumb.Save(filename, ImageFormat.Png);

                    // initialisation des attributs de date du fichier qui ici est seulement expiré à 60 jours à compter du jour où il est créé
                    // (retranscrit dans les Options Internet en bas de la fenêtre)
                    FILETIME expire_date = new FILETIME();
                    FILETIME modified_date = new FILETIME();
                    DateTime expire = DateTime.Now.AddDays(60);
                    long fileTimeLong = expire.ToFileTimeUtc();

                    // The 64-bit tick count is split into its two 32-bit halves. For example,
                    // 0x0000000100000005 gives a high part of 1 and a low part of 5.
                    expire_date.dwLowDateTime = (int)(fileTimeLong & 0xffffffff);
                    expire_date.dwHighDateTime = (int)(fileTimeLong >> 32);

                    // A zero last-modified time is passed together with the 60-day expiry.
                    modified_date.dwLowDateTime = 0;
                    modified_date.dwHighDateTime = 0;

                    // définition des attributs dans le disque cache
                    // un fichier d'entête creer de toute pièce pour que les propriétés du fichier soit équivalentes à un fichier mis à jour par une requete http
                    bool success2 = CommitUrlCacheEntry(
                         lpszUrlName,
                         lpszFileName,
                         expire_date,
                         modified_date,
                         header_info,
                         "HTTP/1.0 200 Ok\r\n\r\n",
                         20,
                         fileExtension,
                         null);


                    if (success2)
                    {
                        // charge l'image mise à jour par le rafraichissement à la place de l'url physique
                        _eleThumbImg.setAttribute("src", filename, 0);
                        // réaffiche la bordure coupée de l'image réduite car celle issue de la capture a été nettoyée
                        _eleThumbImg.className = "qh_thumb_img";

                        // inscrit le lien de la page correspondant à l'image réduite 
                        // récupère l'objet contenu dans la balise <a> qui encadre le <img>
                        IHTMLElement eleEnclosingImg = _eleThumbImg.parentElement;
                        // The anchor only gets its link when the image's parent exists and the URL
                        // is non-empty. Otherwise the URL is only traced.
                        if ((eleEnclosingImg != null) && (_url.Length > 0))
                        {
                            eleEnclosingImg.setAttribute("href", _url, 0);
                        }
                        else
                        {
                            Debug.WriteLine(_url);
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException excep)
            {
                Debug.WriteLine(excep.StackTrace + "   <<<<<< " + excep.Message + "   >>>>> _hsc_HtmlScreenCaptureAvailable UnauthorizedAccessException");
            }
            catch (Exception excep)
            {
                Debug.WriteLine(excep);
                MessageBox.Show("_hsc_HtmlScreenCaptureAvailable", BHO.qhExcep);
            }
            finally
            {
                // Every completed capture signals mre, releases both images and disposes this
                // form, so one ScreenCapture instance serves one capture. Nothing in this class
                // resets mre, so once set it stays signalled.
                if (mre != null) mre.Set();
                if (img != null) img.Dispose();
                if (thumb != null) thumb.Dispose();
                Dispose();
            }
        }

        /// <summary>
        /// Nettoie les bordures de l'image de fond fonction de la taille de l'image passée en paramètre
        /// </summary>
        /// <param name="original">image à nettoyer</param>
        /// <returns>nouvelle image nettoyée des bordures</returns>
        private Bitmap clipImage(Bitmap original)
        {
            Bitmap clp = new Bitmap(800, 800);

            try
            {
                // fixe le degré de finition de l'image de fond fonction de la taille de l'image
                int height = original.Height >= 800 ? 800 : original.Height;

                // dessine dans l'image clp l'image passé en paramètre. Le dessin est cadré de 0,0 (haut gauche) à 800, 800 (bas droit)
                using (Graphics g = Graphics.FromImage(clp))
                {
                    g.DrawImage(original, 0, 0, 800, height);
                }
            }
            catch (Exception excep)
            {
                MessageBox.Show(excep.Message, "clipImage");
            }

            return clp;
        }

        /// <summary>
        /// permet de créer une image réduite à partir d'une image donnée
        /// </summary>
        /// <param name="original">Image d'origine (non réduite)</param>
        /// <param name="percentage">pourcentage de réduction</param>
        /// <returns>Image de sortie réduite</returns>
        private Image GenerateThumbnail(Image original, int percentage)
        {
            // At 50 percent an 800 by 800 image gives roughly 400 by 400, and the int cast drops
            // any fraction.
            Bitmap bm2 =
                new Bitmap((int)(original.Width * 0.01f * percentage),
                           (int)(original.Height * 0.01f * percentage));

            Graphics g = Graphics.FromImage(bm2);

            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.DrawImage(
                original,
                new Rectangle(0, 0, bm2.Width, bm2.Height),
                0, 0, original.Width, original.Height, GraphicsUnit.Pixel);

            g.Dispose();

            return bm2;
        }

        private bool ThumbnailCallback()
        {
            return true;
        }

        public static string getCache(string url)
        {
            INTERNET_CACHE_ENTRY_INFO ici = GetUrlCacheEntryInfo(pfxQHBkmk + url);
            return ici.lpszLocalFileName;
        }

        public static INTERNET_CACHE_ENTRY_INFO GetUrlCacheEntryInfo(string url)
        {
            IntPtr pCacheEntryInfo = IntPtr.Zero;
            uint cbCacheEntryInfo;

            // The first call uses a null buffer only to obtain the required size in
            // cbCacheEntryInfo. The second call fills the allocated buffer.
            bool success = GetUrlCacheEntryInfo(url, pCacheEntryInfo, out cbCacheEntryInfo);

            try
            {
                pCacheEntryInfo = Marshal.AllocHGlobal((int)cbCacheEntryInfo);
                success = GetUrlCacheEntryInfo(url, pCacheEntryInfo, out cbCacheEntryInfo);
                if (success)
                {
                    // The struct's strings are copied out here, before the finally block frees the
                    // buffer.
                    return (INTERNET_CACHE_ENTRY_INFO)Marshal.PtrToStructure(pCacheEntryInfo, typeof(INTERNET_CACHE_ENTRY_INFO));
                }
            }
            finally
            {
                if (pCacheEntryInfo != IntPtr.Zero)
                {
                    try
                    {
                        Marshal.FreeHGlobal(pCacheEntryInfo);
                    }
                    catch
                    {
                    }
                }
            }
            // When no entry is found, an empty struct is returned. Its null lpszLocalFileName
            // makes getCache return null, which the page code treats as not cached.
            return new INTERNET_CACHE_ENTRY_INFO();
        }

    }
}
