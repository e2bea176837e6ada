/*
 * Serves SMTP on loopback port 25: a background loop accepts connections and serves each on its
 * own task. Converse answers every command with 250 and records the transcript until QUIT or end
 * of stream; after DATA it reads up to a lone dot line, then stores the transcript so far in
 * Messages under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace MasterCompileTool.Tests
{
    /// <summary>
    /// A minimal SMTP server on 127.0.0.1:25 that keeps each message it receives, envelope
    /// commands first, then the data.
    /// </summary>
    internal sealed class SmtpListener : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 25);

        internal List<String> Messages { get; } = new List<String>();

        internal SmtpListener()
        {
            _listener.Start();
            Task.Run(Accept);
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private async Task Accept()
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Converse(client));
            }
        }

        private void Converse(TcpClient client)
        {
            using (client)
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
            {
                writer.WriteLine("220 ready");
                var message = new StringBuilder();
                // Commands like EHLO, MAIL FROM and RCPT TO are accepted without checks; the
                // envelope lines land in the transcript ahead of the data.
                for (String line = reader.ReadLine(); line != null && line != "QUIT"; line = reader.ReadLine())
                {
                    message.AppendLine(line);
                    if (line == "DATA")
                    {
                        writer.WriteLine("354 go on");
                        for (line = reader.ReadLine(); line != "."; line = reader.ReadLine())
                        {
                            message.AppendLine(line);
                        }
                        // Tests read Messages from another thread, so adds are locked, and a
                        // message appears only once its data has ended.
                        lock (Messages) { Messages.Add(message.ToString()); }
                    }
                    writer.WriteLine("250 ok");
                }
            }
        }
    }
}
