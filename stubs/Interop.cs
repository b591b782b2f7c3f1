// Stand-in for the interop assemblies of MSHTML (namespace mshtml) and of the WebBrowser control
// (SHDocVw): only the members that QuickHistory.cs calls. Browser.cs implements them.
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace mshtml
{
    public interface IHTMLDocument2
    {
        IHTMLElement body { get; }
        IHTMLWindow2 parentWindow { get; }
        IHTMLElement createElement(string eTag);
    }

    public interface IHTMLDocument3
    {
        IHTMLElement getElementById(string v);
    }

    public interface IHTMLWindow2
    {
        object execScript(string code, string language = "JScript");
    }

    public interface IHTMLElement
    {
        object children { get; }
        string outerHTML { get; set; }
        string className { get; set; }
        string id { get; set; }
        IHTMLStyle style { get; }
        IHTMLElement parentElement { get; }
        object getAttribute(string strAttributeName, int lFlags = 0);
        void setAttribute(string strAttributeName, object AttributeValue, int lFlags = 1);
    }

    public interface IHTMLElement2
    {
        bool attachEvent(string @event, object pdisp);
    }

    public interface IHTMLElementCollection : IEnumerable
    {
    }

    public interface IHTMLDOMNode
    {
        IHTMLDOMNode firstChild { get; }
        IHTMLDOMNode appendChild(IHTMLDOMNode newChild);
        IHTMLDOMNode insertBefore(IHTMLDOMNode newChild, object refChild);
    }

    public interface IHTMLStyle
    {
        string visibility { get; set; }
    }

    public interface IHTMLInputElement
    {
        bool @checked { get; set; }
    }

    public interface DispHTMLInputElement
    {
        bool @checked { get; set; }
    }

    public interface HTMLInputElement : DispHTMLInputElement
    {
    }
}

namespace WindowsLive.Writer.Interop.SHDocVw
{
    /// <summary>
    /// Internet Explorer's interop declares IWebBrowser2 as an imported COM interface with many
    /// members; this stub is a plain managed interface with only LocationURL and Document.
    /// </summary>
    [ComVisible(true), Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E")]
    public interface IWebBrowser2
    {
        string LocationURL { get; }
        object Document { get; }
    }

    public delegate void DWebBrowserEvents2_NavigateComplete2EventHandler(object pDisp, ref object URL);
    public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object pDisp, ref object URL);

    public interface WebBrowser : IWebBrowser2
    {
        event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;
        event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
    }
}
