/*
 * Receives the browser as its COM site: SetSite stops listening to NavigateComplete2 and
 * DocumentComplete on any earlier browser, keeps the new site as both IWebBrowser2 and WebBrowser,
 * then listens to it. A null site only detaches. IObjectWithSite declares the COM interface by its
 * IID so the host can hand the site over.
 */
using System;
using System.Runtime.InteropServices;
using WindowsLive.Writer.Interop.SHDocVw;

namespace QHDom
{
    // La partie COM du BHO : le CLSID enregistré par RegisterServer et le site donné par le navigateur
    [ComVisible(true), ClassInterface(ClassInterfaceType.None), Guid("BD3E2CA3-971C-4263-B6FC-3FE5FC0188B9")]
    public partial class BHO
    {
        void IObjectWithSite.SetSite(object pUnkSite)
        {
            // on cesse d'écouter l'ancien navigateur
            if (_wb != null)
            {
                _wb.NavigateComplete2 -= _wb_NavigateComplete2QH;
                _wb.DocumentComplete -= _wb_DocumentCompleteQH;
            }

            // Both casts of null give null, so SetSite(null) leaves the object with no browser and
            // no handlers attached.
            _site = (IWebBrowser2)pUnkSite;
            _wb = (WebBrowser)pUnkSite;

            if (_wb != null)
            {
                _wb.NavigateComplete2 += _wb_NavigateComplete2QH;
                _wb.DocumentComplete += _wb_DocumentCompleteQH;
            }
        }
    }

    [ComImport, Guid("FC4801A3-2BA9-11CF-A229-00AA003D7352"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectWithSite
    {
        void SetSite([MarshalAs(UnmanagedType.IUnknown)] object pUnkSite);
        void GetSite(ref Guid riid, out IntPtr ppvSite);
    }
}
