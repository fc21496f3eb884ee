// Stand-in for the commercial HiQPdf library, which no registry here serves. It holds only the
// members that CWPDFGenerator calls and hands the rendering on to the PuppeteerSharp package driving
// Debian's chromium. It accepts no serial number: like the library without a licence, it runs as an
// unlicensed evaluation copy and puts an evaluation notice on every page it writes.
using System;
using System.Globalization;
using System.Threading.Tasks;
using PuppeteerSharp;
using PuppeteerSharp.Media;

namespace HiQPdf
{
    public enum PdfPageOrientation { Portrait, Landscape }

    public enum PdfStandard { Pdf }

    public enum ConversionTriggerMode { Auto }

    /// <summary>
    /// A paper size, portrait, in points (1/72 inch).
    /// </summary>
    public class PdfPageSize
    {
        public static readonly PdfPageSize A0 = new PdfPageSize(2384, 3370);
        public static readonly PdfPageSize A1 = new PdfPageSize(1684, 2384);
        public static readonly PdfPageSize A2 = new PdfPageSize(1191, 1684);
        public static readonly PdfPageSize A3 = new PdfPageSize(842, 1191);
        public static readonly PdfPageSize A4 = new PdfPageSize(595, 842);
        public static readonly PdfPageSize A5 = new PdfPageSize(420, 595);
        public static readonly PdfPageSize A6 = new PdfPageSize(298, 420);
        public static readonly PdfPageSize A7 = new PdfPageSize(210, 298);
        public static readonly PdfPageSize A8 = new PdfPageSize(147, 210);
        public static readonly PdfPageSize A9 = new PdfPageSize(105, 147);
        public static readonly PdfPageSize A10 = new PdfPageSize(74, 105);
        public static readonly PdfPageSize ArchA = new PdfPageSize(648, 864);
        public static readonly PdfPageSize ArchB = new PdfPageSize(864, 1296);
        public static readonly PdfPageSize ArchC = new PdfPageSize(1296, 1728);
        public static readonly PdfPageSize ArchD = new PdfPageSize(1728, 2592);
        public static readonly PdfPageSize ArchE = new PdfPageSize(2592, 3456);
        public static readonly PdfPageSize B0 = new PdfPageSize(2835, 4008);
        public static readonly PdfPageSize B1 = new PdfPageSize(2004, 2835);
        public static readonly PdfPageSize B2 = new PdfPageSize(1417, 2004);
        public static readonly PdfPageSize B3 = new PdfPageSize(1001, 1417);
        public static readonly PdfPageSize B4 = new PdfPageSize(709, 1001);
        public static readonly PdfPageSize B5 = new PdfPageSize(499, 709);
        public static readonly PdfPageSize Flsa = new PdfPageSize(612, 936);
        public static readonly PdfPageSize HalfLetter = new PdfPageSize(396, 612);
        public static readonly PdfPageSize Ledger = new PdfPageSize(1224, 792);
        public static readonly PdfPageSize Legal = new PdfPageSize(612, 1008);
        public static readonly PdfPageSize Letter = new PdfPageSize(612, 792);
        public static readonly PdfPageSize Letter11x17 = new PdfPageSize(792, 1224);
        public static readonly PdfPageSize Note = new PdfPageSize(612, 792);

        internal readonly float Width;
        internal readonly float Height;

        PdfPageSize(float width, float height)
        {
            Width = width;
            Height = height;
        }
    }

    /// <summary>
    /// Blank paper on each side of the content, in points.
    /// </summary>
    public class PdfMargins
    {
        internal readonly float Left;
        internal readonly float Right;
        internal readonly float Top;
        internal readonly float Bottom;

        public PdfMargins(float left, float right, float top, float bottom)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }
    }

    public class PdfSecurity
    {
        public string OpenPassword { get; set; }
        public string PermissionsPassword { get; set; }
        public bool AllowPrinting { get; set; }
    }

    public class PdfDocumentControl
    {
        public PdfPageSize PageSize { get; set; } = PdfPageSize.A4;
        public PdfPageOrientation PageOrientation { get; set; }
        public PdfStandard PdfStandard { get; set; }
        public PdfMargins Margins { get; set; } = new PdfMargins(0, 0, 0, 0);
        public bool FontEmbedding { get; set; }
        public PdfSecurity Security { get; } = new PdfSecurity();
    }

    public class HtmlToPdf
    {
        const string ChromiumPath = "/usr/bin/chromium";
        const float PointsPerPixel = 0.75f;

        // A position:fixed element is printed on every page.
        const string AddEvaluationNotice =
            "var notice = document.createElement('div');" +
            "notice.textContent = 'HiQPdf stand-in: unlicensed evaluation copy';" +
            "notice.style.cssText = 'position:fixed;right:0;bottom:0;font:10px sans-serif;color:#c00';" +
            "document.documentElement.appendChild(notice);";

        public string SerialNumber { get; set; }
        /// <summary>Width in pixels that the HTML is laid out in before it is scaled to the page.</summary>
        public int BrowserWidth { get; set; }
        /// <summary>Seconds to wait for the HTML to load.</summary>
        public int HtmlLoadedTimeout { get; set; }
        public ConversionTriggerMode TriggerMode { get; set; }
        public PdfDocumentControl Document { get; } = new PdfDocumentControl();

        public void ConvertHtmlToFile(string html, string baseUrl, string pdfFile)
        {
            ConvertAsync(html, pdfFile).GetAwaiter().GetResult();
        }

        async Task ConvertAsync(string html, string pdfFile)
        {
            float width = Document.PageSize.Width;
            float height = Document.PageSize.Height;
            if (Document.PageOrientation == PdfPageOrientation.Landscape)
            {
                (width, height) = (height, width);
            }
            PdfMargins margins = Document.Margins;
            // Chromium lays the HTML out across the page's content width divided by the scale, so
            // this scale makes the layout BrowserWidth pixels wide; Chromium takes only 0.1 to 2.
            float contentWidth = (width - margins.Left - margins.Right) / PointsPerPixel;
            decimal scale = Math.Clamp((decimal)(contentWidth / BrowserWidth), 0.1m, 2m);

            LaunchOptions launchOptions = new LaunchOptions
            {
                Headless = true,
                ExecutablePath = ChromiumPath,
                Args = new[] { "--no-sandbox", "--disable-gpu", "--disable-quic", "--disable-background-networking" },
            };
            await using IBrowser browser = await Puppeteer.LaunchAsync(launchOptions);
            await using IPage page = await browser.NewPageAsync();
            await page.SetContentAsync(html, new SetContentOptions { Timeout = HtmlLoadedTimeout * 1000 });
            await page.EvaluateExpressionAsync(AddEvaluationNotice);
            await page.PdfAsync(pdfFile, new PdfOptions
            {
                Width = Points(width),
                Height = Points(height),
                Scale = scale,
                PrintBackground = true,
                MarginOptions = new MarginOptions
                {
                    Top = Points(margins.Top),
                    Bottom = Points(margins.Bottom),
                    Left = Points(margins.Left),
                    Right = Points(margins.Right),
                },
            });
        }

        static string Points(float value)
        {
            return (value / 72).ToString(CultureInfo.InvariantCulture) + "in";
        }
    }
}
