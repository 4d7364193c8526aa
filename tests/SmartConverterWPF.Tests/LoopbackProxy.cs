using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// All tests share the user settings and the registry, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartConverterWPF.Tests
{
    /// <summary>
    /// Every web request of the program goes through this loopback proxy, which records each
    /// request line and answers 404, so no test reaches past this machine.
    /// </summary>
    static class LoopbackProxy
    {
        private static readonly List<string> requests = new List<string>();
        private static TcpListener listener;

        public static void start()
        {
            lock (requests)
            {
                if (listener != null)
                {
                    return;
                }
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
                Thread thread = new Thread(serve);
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private static void serve()
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    StreamReader reader = new StreamReader(stream);
                    string line = reader.ReadLine();
                    lock (requests)
                    {
                        requests.Add(line);
                    }
                    while (!String.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    byte[] answer = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(answer, 0, answer.Length);
                }
            }
        }

        /// <summary>
        /// The first request line that holds text, waiting up to ten seconds for it; null if none.
        /// </summary>
        public static string waitForRequest(string text)
        {
            for (int i = 0; i < 100; i++)
            {
                lock (requests)
                {
                    string found = requests.Find(r => r != null && r.Contains(text));
                    if (found != null)
                    {
                        return found;
                    }
                }
                Thread.Sleep(100);
            }
            return null;
        }
    }
}
