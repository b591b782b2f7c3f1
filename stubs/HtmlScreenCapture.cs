// Stand-in for WindowsLive.Writer.Api.HtmlScreenCapture, a renderer that is not rebuilt here:
// CaptureHtml draws the URL on a white bitmap of the content width by MaximumHeight and raises
// HtmlScreenCaptureAvailable, completed, before it returns. One capture at a time: libgdiplus draws
// text with pango, which is not thread-safe.
using System;
using System.Drawing;

namespace WindowsLive.Writer.Api
{
    public delegate void HtmlScreenCaptureAvailableHandler(object sender, HtmlScreenCaptureAvailableEventArgs e);

    public class HtmlScreenCaptureAvailableEventArgs : EventArgs
    {
        public HtmlScreenCaptureAvailableEventArgs(Bitmap bitmap, bool captureCompleted)
        {
            Bitmap = bitmap;
            CaptureCompleted = captureCompleted;
        }

        public Bitmap Bitmap { get; }
        public bool CaptureCompleted { get; }
    }

    public class HtmlScreenCapture
    {
        private static readonly object Renderer = new object();
        private readonly Uri _url;
        private readonly int _contentWidth;

        public HtmlScreenCapture(Uri url, int contentWidth)
        {
            _url = url;
            _contentWidth = contentWidth;
        }

        public int MaximumHeight { get; set; }

        public event HtmlScreenCaptureAvailableHandler HtmlScreenCaptureAvailable;

        public void CaptureHtml(int timeoutMs)
        {
            lock (Renderer)
            using (Bitmap bitmap = new Bitmap(_contentWidth, MaximumHeight))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    g.DrawString(_url.ToString(), SystemFonts.DefaultFont, Brushes.Black, 10, 10);
                }
                HtmlScreenCaptureAvailable?.Invoke(this, new HtmlScreenCaptureAvailableEventArgs(bitmap, true));
            }
        }
    }
}
