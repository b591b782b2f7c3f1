// The host's part, as regasm and Internet Explorer do it, and no more: registers the add-on, creates each
// registered Browser Helper Object of its assembly by its CLSID, hands it the stand-in browser, opens the
// page, fires the events named on the command line and prints the page once the captures have ended.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using mshtml;
using QHDom;
using WindowsLive.Writer.Interop.SHDocVw;

namespace QHDom.Example
{
    public static class Program
    {
        public const string BHOKEYNAME = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects";

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: QuickHistory.Example.exe URL PAGE.html [onclick:ID | onmouseover:ID | onmouseout:ID ...]");
                return 2;
            }
            Assembly addOn = typeof(BHO).Assembly;
            Regasm(addOn, typeof(ComRegisterFunctionAttribute));
            InternetExplorer browser = new InternetExplorer();
            Attach(addOn, browser);
            browser.Navigate(args[0], File.ReadAllText(args[1]));
            foreach (string arg in args.Skip(2))
                Fire(browser, arg.Split(':')[0], arg.Split(':')[1]);
            // les captures sont des threads de premier plan : ProcessExit vient après elles
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Console.WriteLine(Html(browser));
            return 0;
        }

        // regasm: the key of Browser Helper Objects, then each [ComRegisterFunction] (or [ComUnregisterFunction])
        public static void Regasm(Assembly addOn, Type function)
        {
            Registry.LocalMachine.CreateSubKey(BHOKEYNAME).Close();
            foreach (Type type in addOn.GetTypes())
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (method.IsDefined(function, false))
                        method.Invoke(null, new object[] { @"HKEY_CLASSES_ROOT\CLSID\{" + type.GUID.ToString().ToUpper() + "}" });
        }

        // Internet Explorer: each class of the add-on whose CLSID is registered, created and given the browser
        public static List<IObjectWithSite> Attach(Assembly addOn, WebBrowser browser)
        {
            List<IObjectWithSite> objects = new List<IObjectWithSite>();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BHOKEYNAME))
                foreach (string clsid in key.GetSubKeyNames())
                    foreach (Type type in addOn.GetTypes().Where(t => t.IsClass && t.GUID == new Guid(clsid)))
                    {
                        IObjectWithSite bho = (IObjectWithSite)Activator.CreateInstance(type);
                        bho.SetSite(browser);
                        objects.Add(bho);
                    }
            return objects;
        }

        public static void Fire(WebBrowser browser, string eventName, string id)
        {
            ((HTMLNode)((IHTMLDocument3)browser.Document).getElementById(id)).fireEvent(eventName);
        }

        public static string Html(WebBrowser browser)
        {
            return ((HTMLDocument)browser.Document).getElementsByTagName("html")[0].outerHTML;
        }
    }
}
