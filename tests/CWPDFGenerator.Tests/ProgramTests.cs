/*
 * Runs the CWPDFGenerator program end to end and checks what it leaves behind. Each test writes a
 * small HTML page into its own temporary directory and starts the built DLL through dotnet with
 * command-line arguments. It then checks the exit code, the standard error text and the resulting
 * PDF, which PdfPig reads back. Successful runs must exit with 0 and print nothing, and error runs
 * must exit with 1 and print a message that starts with the program name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Xunit;

namespace CWPDFGenerator.Tests
{
    /// <summary>
    /// Runs the built program as a separate process, the way a user runs it, since every error path
    /// ends in Environment.Exit.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh directory, which
        /// Dispose deletes with its contents.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("cwpdf").FullName;
        readonly string page;
        readonly string pdf;

        public ProgramTests()
        {
            page = Path.Combine(dir, "page.html");
            pdf = Path.Combine(dir, "out.pdf");
            // The body and paragraph have no margins, so the text starts at the page margin. The
            // marker sits 600 pixels from the left, which the width test measures.
            File.WriteAllText(page, "<html><body style=\"margin:0\"><p style=\"margin:0\">Grüße Zebrafish</p>" +
                "<div style=\"position:absolute;left:600px;top:40px\">Marker</div></body></html>");
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        static (int exitCode, string error) Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardError = true };
            // A culture whose decimal separator is the comma, where the switches must still read
            // the same as on any other machine.
            start.Environment["LC_ALL"] = "de_DE.UTF-8";
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CWPDFGenerator.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using Process process = Process.Start(start);
            // A run that takes longer than 60 seconds is killed together with its child processes.
            if (!process.WaitForExit(60000))
            {
                process.Kill(true);
            }
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, error);
        }

        static Page FirstPage(string file)
        {
            return PdfDocument.Open(file).GetPage(1);
        }

        [Fact]
        public void FileBecomesA4PortraitPdfHoldingItsText()
        {
            var (exitCode, error) = Run("/file", page, pdf);

            Assert.Equal(0, exitCode);
            Assert.Equal("", error);
            Page first = FirstPage(pdf);
            Assert.Equal(595, first.Width, 1.0);
            Assert.Equal(842, first.Height, 1.0);
            Assert.Contains("Grüße Zebrafish", first.Text);
        }

        [Fact]
        public async Task PipeHtmlBecomesPdf()
        {
            // A unique pipe name keeps concurrent runs from connecting to the wrong server.
            string name = "cwpdf" + Guid.NewGuid().ToString("N");
            using NamedPipeServerStream server = new NamedPipeServerStream(name);
            Task<(int exitCode, string error)> run = Task.Run(() => Run("/pipe", name, pdf));
            // The program connects as the client, and the test fails if it hasn't connected within
            // 10 seconds.
            await server.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));
            byte[] html = Encoding.UTF8.GetBytes(File.ReadAllText(page));
            // The HTML is sent as its byte count, in four BitConverter bytes, followed by the
            // UTF-8 bytes.
            server.Write(BitConverter.GetBytes(html.Length));
            server.Write(html);
            server.Disconnect();

            Assert.Equal(0, (await run).exitCode);
            Assert.Contains("Grüße Zebrafish", FirstPage(pdf).Text);
        }

        [Fact]
        public void PipeWithoutSenderGivesUpAfterRetryWindow()
        {
            Stopwatch watch = Stopwatch.StartNew();
            var (exitCode, error) = Run("/pipe", "cwpdfnosender", pdf);

            Assert.Equal(1, exitCode);
            Assert.StartsWith("CWPDFGenerator: No text in the pipe cwpdfnosender", error);
            // No server ever opens this pipe. The bounds allow for process start-up around a wait
            // of roughly ten seconds.
            Assert.InRange(watch.Elapsed.TotalSeconds, 9, 20);
        }

        [Fact]
        public void FormatAndLandscapeSetPageSize()
        {
            // Letter is 612 by 792 points, and landscape swaps the two.
            Assert.Equal(0, Run("/file", page, pdf, "/format=Letter", "/landscape").exitCode);

            Page first = FirstPage(pdf);
            Assert.Equal(792, first.Width, 1.0);
            Assert.Equal(612, first.Height, 1.0);
        }

        [Fact]
        public void MarginsLeaveBlankPaper()
        {
            Assert.Equal(0, Run("/file", page, pdf, "/margins=2:1:3.5:1").exitCode);

            // Centimetres to points; Chromium rounds each margin to whole pixels (0.75 point).
            Word word = FirstPage(pdf).GetWords().First(w => w.Text == "Grüße");
            // The third value, 3.5 cm, is expected as the left margin: 3.5 × 72 / 2.54 ≈ 99.2
            // points.
            Assert.InRange(word.BoundingBox.Left, 3.5 * 72 / 2.54 - 0.75, 3.5 * 72 / 2.54 + 2);
            // PDF y coordinates run upward, so the distance from the top is 842 minus the word's
            // top. The first value, 2 cm, gives about 56.7 points.
            Assert.InRange(842 - word.BoundingBox.Top, 2 * 72 / 2.54 - 0.75, 2 * 72 / 2.54 + 4);
        }

        [Fact]
        public void HtmlWidthScalesToPageWidth()
        {
            Assert.Equal(0, Run("/file", page, pdf, "/htmlwidth=800").exitCode);

            // 600 of 800 pixels across the 595 points of A4.
            Word word = FirstPage(pdf).GetWords().First(w => w.Text == "Marker");
            // 595 × 600 / 800 = 446.25 points, compared at a precision of zero decimal places.
            Assert.Equal(595 * 600 / 800.0, word.BoundingBox.Left, 0);
        }

        [Theory]
        [InlineData("/file", "page.html")]
        [InlineData("/html", "page.html", "out.pdf")]
        [InlineData("/file", "page.html", "out.pdf", "/portrait")]
        public void UsageErrorsPrintUsage(params string[] args)
        {
            // On Unix, Path.Combine returns a rooted second argument unchanged, so switches that
            // start with "/" pass through as written.
            var (exitCode, error) = Run(args.Select(arg => Path.Combine(dir, arg)).ToArray());

            Assert.Equal(1, exitCode);
            Assert.Contains("Usage:", error);
        }

        [Theory]
        [InlineData("Cannot find file", "/file", "missing.html", "out.pdf")]
        [InlineData("Unknown page size format: a4", "/file", "page.html", "out.pdf", "/format=a4")]
        [InlineData("Cannot set margins", "/file", "page.html", "out.pdf", "/margins=1:2")]
        [InlineData("Cannot set html width", "/file", "page.html", "out.pdf", "/htmlwidth=wide")]
        [InlineData("Conversion failed.", "/file", "page.html", "missing/out.pdf")]
        public void ErrorsPrintTheirReason(string reason, params string[] args)
        {
            // "missing/out.pdf" names a directory that doesn't exist, so writing the output fails.
            var (exitCode, error) = Run(args.Select(arg => Path.Combine(dir, arg)).ToArray());

            Assert.Equal(1, exitCode);
            Assert.StartsWith("CWPDFGenerator: " + reason, error);
        }
    }
}
