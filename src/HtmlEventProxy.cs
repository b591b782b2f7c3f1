using System;
using System.Runtime.InteropServices;
using mshtml;

namespace QHDom
{
    /// <summary>
    /// Relie un évènement DHTML (onclick, onmouseover...) d'un élément à un EventHandler :
    /// le navigateur appelle le membre DispId(0) de l'objet passé à attachEvent.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class HtmlEventProxy
    {
        private readonly EventHandler _handler;

        private HtmlEventProxy(IHTMLElement element, EventHandler handler)
        {
            HTMLElement = element;
            _handler = handler;
        }

        // l'élément auquel le proxy est attaché
        public IHTMLElement HTMLElement { get; }

        public static HtmlEventProxy Create(string eventName, IHTMLElement element, EventHandler handler)
        {
            HtmlEventProxy proxy = new HtmlEventProxy(element, handler);
            ((IHTMLElement2)element).attachEvent(eventName, proxy);
            return proxy;
        }

        [DispId(0)]
        public void InvokeClrMethod(object eventObject)
        {
            _handler(this, EventArgs.Empty);
        }
    }
}
