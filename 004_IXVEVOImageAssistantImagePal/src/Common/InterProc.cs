using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// The named channel (/ipc:name) to the process that started the application: a named pipe served by that process.
    /// A request is one text line; the answer is the bytes the peer writes before closing the pipe.
    /// </summary>
    public class InterProc
    {
        private const int CONNECT_TIMEOUT_MS = 10000;

        public InterProc(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Name of the pipe
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Sends a request and returns the answer of the peer, or null when the channel cannot be reached
        /// </summary>
        public byte[] Request(string request)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut))
                {
                    pipe.Connect(CONNECT_TIMEOUT_MS);
                    byte[] data = Encoding.UTF8.GetBytes(request + "\n");
                    pipe.Write(data, 0, data.Length);
                    pipe.Flush();

                    using (MemoryStream answer = new MemoryStream())
                    {
                        pipe.CopyTo(answer);
                        return answer.ToArray();
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is TimeoutException || ex is UnauthorizedAccessException)
            {
                Logger.Default.WriteLine("IPC channel '{0}' failed: {1}", Name, ex.Message);
                return null;
            }
        }
    }
}
