using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace CWPDFGenerator
{
    /// <summary>
    /// Reads one length-prefixed UTF-8 message from a named pipe. The other side must send a 4-byte
    /// Int32 byte count, then exactly that many bytes.
    /// </summary>
    class PipeClient
    {
        /// <summary>
        /// Milliseconds. The retry loop allows about 10000 / 200 = 50 connect attempts before
        /// giving up.
        /// </summary>
        const int retryInterval = 200;
        const int retryTimeout = 10000;

        public static string ReadFromPipe(string pipeName)
        {
            string html_text = null;

            NamedPipeClientStream pipeClient = null;
            int timer = retryTimeout;
            
            // Each failed attempt waits retryInterval inside Connect, and the timer drops by that
            // much.
            while (pipeClient == null && timer > 0)
            {
                try
                {
                    // Creates a client for a pipe on the local machine and waits at most
                    // retryInterval for the server side to be available.
                    pipeClient = new NamedPipeClientStream(pipeName);
                    pipeClient.Connect(retryInterval);
                }
                catch // not (yet) created
                {
                    if (pipeClient != null)
                    {
                        pipeClient.Dispose();
                        pipeClient = null;
                    }
                    timer -= retryInterval;
                }
            }

            if (pipeClient != null)
            {
                try
                {
                    byte[] datalen = new byte[4];
                    // BitConverter reads the length in the machine's byte order, so on x86 the sender
                    // must write it little-endian. A short read leaves the rest of the buffer at zero.
                    ReadFully(pipeClient, datalen, 4);
                    int textsize = BitConverter.ToInt32(datalen, 0);

                    // A negative length makes this allocation throw. Nothing here catches that
                    // exception, but the finally below still closes the pipe.
                    byte[] byteHtml = new byte[textsize];
                    int received = ReadFully(pipeClient, byteHtml, textsize);
                    // Only the bytes actually received are decoded. If the writer closes early, the
                    // text is truncated rather than the call failing.
                    html_text = Encoding.UTF8.GetString(byteHtml, 0, received);
                }
                finally
                {
                    pipeClient.Close();
                }
            }

            return html_text;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked for, so this loops until count bytes
        /// arrive or the stream ends (Read returns 0). It returns the number of bytes actually
        /// read.
        /// </summary>
        static int ReadFully(Stream stream, byte[] buffer, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, total, count - total);
                if (read <= 0)
                {
                    break;
                }
                total += read;
            }
            return total;
        }
    }
}
