/*
 * Converts HTML into a PDF file with the HiQPdf HtmlToPdf converter, driven by command-line
 * switches. Main reads the HTML either from a file or through PipeClient.ReadFromPipe, then walks
 * the remaining arguments, where each setter writes one of the static page settings. Convert2PDF
 * reads those statics only after all options are parsed, so the order is: input, options,
 * conversion. Bad input ends the process through PrintErrorAndExit with exit code 1, so no setter
 * ever hands a failure back to Main.
 */
using System;
using System.Text;
using System.IO;
using System.Globalization;
using HiQPdf;

namespace CWPDFGenerator
{
    /// <summary>
    /// Holds the conversion settings as static fields shared between the option setters and
    /// Convert2PDF; Main runs one conversion per process.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Defaults used when no switch overrides them: zero margins in centimeters, A4, portrait,
        /// and a 1200-pixel browser width.
        /// </summary>
        static float margin_top = 0;
        static float margin_bottom = 0;
        static float margin_left = 0;
        static float margin_right = 0;
        static PdfPageSize pdf_size = PdfPageSize.A4;
        static PdfPageOrientation pdf_orientation = PdfPageOrientation.Portrait;
        static int html_width = 1200;

        [STAThread]
        static void Main(string[] args)
        {
            if (args != null)
            {
                // Fewer than three arguments means the input type, input name or target is
                // missing, so usage is printed.
                if (args.Length >= 3)
                {
                    string inputType = args[0];
                    string inputname = args[1];
                    string targetFile = args[2];
                    
                    string htmlContent = null;
                    // The input type comparison is exact and case-sensitive, so "/FILE" falls
                    // through to the usage branch.
                    if (inputType == "/file")
                    {
                        if (File.Exists(inputname))
                        {
                            htmlContent = File.ReadAllText(inputname, Encoding.UTF8);
                        }
                        else
                        {
                            // A missing file ends the process before any option is looked at.
                            PrintErrorAndExit("Cannot find file " + inputname);
                        }
                    }
                    else if (inputType == "/pipe")
                    {
                        // This returns null if no pipe connection was made within the retry
                        // window.
                        htmlContent = PipeClient.ReadFromPipe(inputname);
                        // A zero-length message yields an empty string, not null, so it passes
                        // this check and an empty page is converted.
                        if (htmlContent == null)
                        {
                            PrintErrorAndExit("No text in the pipe " + inputname);
                        }
                    }
                    else
                    {
                        PrintUsageAndExit();
                    }

                    // Options start at index 3 and are applied in order, so a repeated switch
                    // keeps its last value; for example "/format=A3 /format=A5" ends with A5. The
                    // input has already been read here, so a bad option still consumes the pipe
                    // content before the process exits.
                    for (int i = 3; i < args.Length; i++)
                    {
                        string option = args[i];
                        if (option.StartsWith("/margins="))
                        {
                            if (SetMargins(option) == false)
                            {
                                PrintUsageAndExit();
                            }
                        }
                        else if (option.StartsWith("/format="))
                        {
                            if (SetFormat(option) == false)
                            {
                                PrintUsageAndExit();
                            }
                        }
                        else if (option == "/landscape")
                        {
                            // This switch only turns landscape on; no switch sets portrait back.
                            pdf_orientation = PdfPageOrientation.Landscape;
                        }
                        else if (option.StartsWith("/htmlwidth="))
                        {
                            if (SetHtmlWidth(option) == false)
                            {
                                PrintUsageAndExit();
                            }
                        }
                        else
                        {
                            PrintUsageAndExit();
                        }
                    }

                    // Reached only when the input and every option were accepted, since each
                    // failure path exits first.
                    Convert2PDF(htmlContent, targetFile);
                }
                else
                {
                    PrintUsageAndExit();
                }
            }
            else
            {
                PrintUsageAndExit();
            }
        }

        /// <summary>
        /// Expects "/margins=top:bottom:left:right", for example "/margins=1.5:1.5:3:2". Fewer than
        /// four parts throws IndexOutOfRangeException, which goes to the catch and exits. Extra
        /// parts are ignored. The decimal separator is always the dot, whatever the machine's
        /// culture.
        /// </summary>
        static bool SetMargins(string margins)
        {
            bool bRetOK = false;
            try
            {
                if (margins != null)
                {
                    string margins_string = margins.Substring("/margins=".Length);
                    string[] margins_array = margins_string.Split(':');
                    margin_top = float.Parse(margins_array[0], CultureInfo.InvariantCulture);
                    margin_bottom = float.Parse(margins_array[1], CultureInfo.InvariantCulture);
                    margin_left = float.Parse(margins_array[2], CultureInfo.InvariantCulture);
                    margin_right = float.Parse(margins_array[3], CultureInfo.InvariantCulture);
                }
                // A null argument skips parsing and still reports success, leaving the margins
                // unchanged.
                bRetOK = true;
            }
            catch (Exception e)
            {
                // Environment.Exit inside PrintErrorAndExit ends the process here, so the return
                // with false is not reached after a parse error.
                PrintErrorAndExit("Cannot set margins: " + e.ToString());
            }
            return bRetOK;
        }

        static bool SetFormat(string format)
        {
            bool bRetOK = false;
            try
            {
                if (format != null)
                {
                    string page_size_string = format.Substring("/format=".Length);
                    // Matching is case-sensitive, so "a4" reaches the default branch and exits.
                    switch (page_size_string)
                    {
                        case "A0":
                            pdf_size = PdfPageSize.A0;
                            break;
                        case "A1":
                            pdf_size = PdfPageSize.A1;
                            break;
                        case "A10":
                            pdf_size = PdfPageSize.A10;
                            break;
                        case "A2":
                            pdf_size = PdfPageSize.A2;
                            break;
                        case "A3":
                            pdf_size = PdfPageSize.A3;
                            break;
                        case "A4":
                            pdf_size = PdfPageSize.A4;
                            break;
                        case "A5":
                            pdf_size = PdfPageSize.A5;
                            break;
                        case "A6":
                            pdf_size = PdfPageSize.A6;
                            break;
                        case "A7":
                            pdf_size = PdfPageSize.A7;
                            break;
                        case "A8":
                            pdf_size = PdfPageSize.A8;
                            break;
                        case "A9":
                            pdf_size = PdfPageSize.A9;
                            break;
                        case "ArchA":
                            pdf_size = PdfPageSize.ArchA;
                            break;
                        case "ArchB":
                            pdf_size = PdfPageSize.ArchB;
                            break;
                        case "ArchC":
                            pdf_size = PdfPageSize.ArchC;
                            break;
                        case "ArchD":
                            pdf_size = PdfPageSize.ArchD;
                            break;
                        case "ArchE":
                            pdf_size = PdfPageSize.ArchE;
                            break;
                        case "B0":
                            pdf_size = PdfPageSize.B0;
                            break;
                        case "B1":
                            pdf_size = PdfPageSize.B1;
                            break;
                        case "B2":
                            pdf_size = PdfPageSize.B2;
                            break;
                        case "B3":
                            pdf_size = PdfPageSize.B3;
                            break;
                        case "B4":
                            pdf_size = PdfPageSize.B4;
                            break;
                        case "B5":
                            pdf_size = PdfPageSize.B5;
                            break;
                        case "Flsa":
                            pdf_size = PdfPageSize.Flsa;
                            break;
                        case "HalfLetter":
                            pdf_size = PdfPageSize.HalfLetter;
                            break;
                        case "Ledger":
                            pdf_size = PdfPageSize.Ledger;
                            break;
                        case "Legal":
                            pdf_size = PdfPageSize.Legal;
                            break;
                        case "Letter":
                            pdf_size = PdfPageSize.Letter;
                            break;
                        case "Letter11x17":
                            pdf_size = PdfPageSize.Letter11x17;
                            break;
                        case "Note":
                            pdf_size = PdfPageSize.Note;
                            break;
                        default:
                            // The process ends here, so for an unknown name the break and the
                            // later assignment of true never run.
                            PrintErrorAndExit("Unknown page size format: " + page_size_string);
                            break;
                    }
                    bRetOK = true;
                }
            }
            catch (Exception e)
            {
               PrintErrorAndExit("Cannot set format: " + e.ToString());
            }
            return bRetOK;
        }

        static bool SetHtmlWidth(string width)
        {
            bool bRetOK = false;
            try
            {
                if (width != null)
                {
                    string html_width_string = width.Substring("/htmlwidth=".Length);
                    // int.Parse uses the current culture and accepts zero or negative values; a
                    // non-number, or nothing after "=", throws and exits through the catch.
                    html_width = int.Parse(html_width_string);
                }
                bRetOK = true;
            }
            catch (Exception e)
            {
                PrintErrorAndExit("Cannot set html width: " + e.ToString());
            }
            return bRetOK;
        }

        /// <summary>
        /// The usage text goes through PrintErrorAndExit, so every usage message ends the process
        /// with exit code 1.
        /// </summary>
        static void PrintUsageAndExit()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Usage error");
            sb.AppendLine("Usage:");
            sb.AppendLine("CWPDFGenerator [/file|/pipe] inname target [/margins=top:bottom:left:right] [/format=Ax] [/landscape] [/htmlwidth=xxx]");
            sb.AppendLine();
            sb.AppendLine("    /file       Input is a file");
            sb.AppendLine("    /pipe       Input is a pipe");
            sb.AppendLine("    inname      Name of the input pipe or name of the input file");
            sb.AppendLine("    target      Target file name");
            sb.AppendLine("    /margins    definition of margins. Between the colons the margins are in centimeters (float)");
            sb.AppendLine("                e.g. /margins=1.5:1.5:3:2 means top and bottom have a margin of 1.5 centimeters, left 3 centimers, right 2 centimeters");
            sb.AppendLine("    /format     Output format of pdf file");
            sb.AppendLine("                e.g. /format=A4 or /format=Letter etc.");
            sb.AppendLine("    /landscape  Orientation of PDF is landscape, default would be portrait");
            sb.AppendLine("    /htmlwidth  Width of the input html in pixels, e.g. /htmlwidth=1024 (default is 1200)");
            PrintErrorAndExit(sb.ToString());
        }

        public static void PrintErrorAndExit(string error)
        {
            // Messages go to standard error with a program prefix; standard output is not written.
            Console.Error.WriteLine("CWPDFGenerator: " + error);
            Environment.Exit(1);
        }

        static void Convert2PDF(string htmlContent, string targetFile)
        {
            // Filling in information about the html converter
            HtmlToPdf converter = new HtmlToPdf();
            converter.SerialNumber = "YOUR-HIQPDF-SERIAL-NUMBER";
            // The browser width in pixels at which the HTML is laid out, taken from html_width
            // (1200 unless "/htmlwidth=" changed it).
            converter.BrowserWidth = html_width;
            converter.HtmlLoadedTimeout = 10;
            
            // Filling in pdf information
            converter.Document.PageSize = pdf_size;
            // Portrait unless "/landscape" appeared among the options.
            converter.Document.PageOrientation = pdf_orientation;
            converter.Document.PdfStandard = PdfStandard.Pdf;
            // PdfMargins takes left, right, top, bottom in points, which is a different order and
            // unit from the "/margins" switch (top:bottom:left:right in centimeters).
            const float pointsPerCentimeter = 72 / 2.54f;
            // Worked example: "/margins=1.5:1.5:3:2" gives 1.5 × 72/2.54 ≈ 42.52 points for top
            // and bottom, about 85.04 points for left and 56.69 points for right.
            converter.Document.Margins = new PdfMargins(margin_left * pointsPerCentimeter, margin_right * pointsPerCentimeter,
                margin_top * pointsPerCentimeter, margin_bottom * pointsPerCentimeter);
            converter.Document.FontEmbedding = true;
            converter.TriggerMode = ConversionTriggerMode.Auto;
            converter.Document.Security.OpenPassword = string.Empty;
            converter.Document.Security.AllowPrinting = true;
            if (converter.Document.Security.OpenPassword != null &&
                converter.Document.Security.OpenPassword != string.Empty)
            {
                converter.Document.Security.PermissionsPassword = converter.Document.Security.OpenPassword + "_admin";
            }
            
            try
            {
                // The HTML is passed as a string and the PDF is written straight to targetFile.
                converter.ConvertHtmlToFile(htmlContent, null, targetFile);
            }
            catch (Exception ex)
            {
                // Converter errors end the process with only the exception message, while the
                // option setters print the full exception text.
                PrintErrorAndExit(String.Format("Conversion failed. {0}", ex.Message));
            }
        }
    }
}
