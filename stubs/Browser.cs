// Stand-in for Internet Explorer and its HTML engine (MSHTML), which are not rebuilt here: the page is
// parsed with HtmlAgilityPack, scripts run with Jint, and events call the [DispId(0)] member of each
// object given to attachEvent, as IE's IDispatch call does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using Jint;
using mshtml;

namespace WindowsLive.Writer.Interop.SHDocVw
{
    public class InternetExplorer : WebBrowser
    {
        public event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;
        public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;

        public string LocationURL { get; private set; }
        public object Document { get; private set; }

        // ouvre la page : url affichée et code html de la page
        public void Navigate(string url, string html)
        {
            // Unlike Internet Explorer, which loads the URL itself and raises NavigateComplete2
            // and DocumentComplete later, this Navigate takes the page's HTML directly and raises
            // both events synchronously, in that order, before it returns.
            LocationURL = url;
            Document = new HTMLDocument(html);
            object URL = url;
            NavigateComplete2?.Invoke(this, ref URL);
            DocumentComplete?.Invoke(this, ref URL);
        }
    }
}

namespace mshtml
{
    // Document et fenêtre à la fois : execScript lance le script sur ce document
    public class HTMLDocument : IHTMLDocument2, IHTMLDocument3, IHTMLWindow2
    {
        private readonly HtmlDocument _doc = new HtmlDocument();
        private readonly Dictionary<HtmlNode, HTMLNode> _nodes = new Dictionary<HtmlNode, HTMLNode>();

        public HTMLDocument(string html)
        {
            _doc.LoadHtml(html);
        }

        public IHTMLElement body => Wrap(_doc.DocumentNode.Descendants("body").FirstOrDefault());
        public IHTMLWindow2 parentWindow => this;

        public IHTMLElement createElement(string eTag) => Wrap(_doc.CreateElement(eTag.ToLowerInvariant()));

        public IHTMLElement getElementById(string v) => Wrap(_doc.DocumentNode.Descendants().FirstOrDefault(n => n.Id == v));

        public HTMLNode[] getElementsByTagName(string v) => _doc.DocumentNode.Descendants(v.ToLowerInvariant()).Select(Wrap).ToArray();

        public object execScript(string code, string language = "JScript")
        {
            // The language argument is ignored, and each call runs in a new Jint engine that knows
            // only document, so one script's globals are not seen by the next; Internet Explorer
            // runs every script in the page window's shared scope.
            new Engine().SetValue("document", this).Execute(code);
            return null;
        }

        // un seul objet par noeud, qui garde ses gestionnaires d'évènements
        internal HTMLNode Wrap(HtmlNode node)
        {
            if (node == null || node.NodeType == HtmlNodeType.Document)
                return null;
            lock (_nodes)
            {
                HTMLNode wrapper;
                if (!_nodes.TryGetValue(node, out wrapper))
                    _nodes[node] = wrapper = new HTMLNode(this, node);
                return wrapper;
            }
        }
    }

    public class HTMLNode : IHTMLElement, IHTMLElement2, IHTMLDOMNode, HTMLInputElement, IHTMLInputElement
    {
        private readonly HTMLDocument _document;
        private readonly HtmlNode _node;
        private readonly List<KeyValuePair<string, object>> _handlers = new List<KeyValuePair<string, object>>();

        internal HTMLNode(HTMLDocument document, HtmlNode node)
        {
            _document = document;
            _node = node;
            style = new HTMLStyle(this);
        }

        public object children => new HTMLElementCollection(_node.ChildNodes.Where(n => n.NodeType == HtmlNodeType.Element).Select(_document.Wrap));
        public IHTMLStyle style { get; }
        public IHTMLElement parentElement => _document.Wrap(_node.ParentNode);
        public IHTMLDOMNode firstChild => _document.Wrap(_node.FirstChild);

        public string outerHTML
        {
            get { return _node.OuterHtml; }
            set
            {
                HtmlNode fragment = _node.OwnerDocument.CreateElement("div");
                fragment.InnerHtml = value;
                foreach (HtmlNode n in fragment.ChildNodes.ToList())
                    _node.ParentNode.InsertBefore(n, _node);
                _node.Remove();
            }
        }

        public string className
        {
            get { return (string)getAttribute("class"); }
            set { setAttribute("class", value); }
        }

        public string id
        {
            get { return (string)getAttribute("id"); }
            set { setAttribute("id", value); }
        }

        public bool @checked
        {
            get { return getAttribute("checked") != null; }
            set
            {
                if (value) setAttribute("checked", "checked");
                else _node.Attributes.Remove("checked");
            }
        }

        public object getAttribute(string strAttributeName, int lFlags = 0)
        {
            string value = _node.GetAttributeValue(strAttributeName, null);
            return value == null ? null : HtmlEntity.DeEntitize(value);
        }

        public void setAttribute(string strAttributeName, object AttributeValue, int lFlags = 1)
        {
            _node.SetAttributeValue(strAttributeName, Convert.ToString(AttributeValue));
        }

        public IHTMLDOMNode appendChild(IHTMLDOMNode newChild)
        {
            _node.AppendChild(((HTMLNode)newChild)._node);
            return newChild;
        }

        public IHTMLDOMNode insertBefore(IHTMLDOMNode newChild, object refChild)
        {
            _node.InsertBefore(((HTMLNode)newChild)._node, (refChild as HTMLNode)?._node);
            return newChild;
        }

        public bool attachEvent(string @event, object pdisp)
        {
            _handlers.Add(new KeyValuePair<string, object>(@event, pdisp));
            return true;
        }

        // l'utilisateur déclenche l'évènement : un clic coche ou décoche d'abord une case à cocher
        public bool fireEvent(string eventName)
        {
            if (eventName == "onclick" && "checkbox".Equals(getAttribute("type") as string, StringComparison.OrdinalIgnoreCase))
                @checked = !@checked;
            // Handlers receive null where Internet Explorer passes the event object.
            foreach (object handler in _handlers.Where(h => h.Key == eventName).Select(h => h.Value).ToList())
                handler.GetType().GetMethods()
                    .First(m => m.GetCustomAttributes(typeof(DispIdAttribute), false).Cast<DispIdAttribute>().Any(d => d.Value == 0))
                    .Invoke(handler, new object[] { null });
            return true;
        }
    }

    public class HTMLElementCollection : List<IHTMLElement>, IHTMLElementCollection
    {
        public HTMLElementCollection(IEnumerable<IHTMLElement> elements) : base(elements)
        {
        }
    }

    public class HTMLStyle : IHTMLStyle
    {
        private static readonly Regex Visibility = new Regex(@"\s*visibility\s*:\s*([^;]*);?", RegexOptions.IgnoreCase);
        private readonly IHTMLElement _element;

        public HTMLStyle(IHTMLElement element)
        {
            _element = element;
        }

        public string visibility
        {
            get { return Visibility.Match(_element.getAttribute("style") as string ?? "").Groups[1].Value.Trim(); }
            set { _element.setAttribute("style", "visibility: " + value + ";" + Visibility.Replace(_element.getAttribute("style") as string ?? "", "")); }
        }
    }
}
