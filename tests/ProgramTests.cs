/*
 * Starts the program through its assembly entry point on a background thread and talks to it over
 * TCP on port 8051 as a web client would, using zero-terminated UTF-8 messages. Figures are placed
 * and lifted by writing and deleting files in a FigureFolder slot. The test checks each reply in
 * turn: status, a refused write on a figure that cannot finish loading, removal, a full load,
 * ignored requests, the colour file, a write and a read-back. Finally a separate TestPortal loads
 * the saved file, to show the write reached the figure image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using FlashPortal;
using Xunit;

/// <summary>
/// The program as Main starts it, with the portal stand-in and a web client on its port.
/// </summary>
[Collection("portal stand-in")]
public class ProgramTests
{
    /// <summary>
    /// Client keeps received bytes in pending, so any bytes read past one message's terminator wait
    /// there for the next Receive.
    /// </summary>
    sealed class Client : IDisposable
    {
        readonly TcpClient tcp;
        readonly List<byte> pending = new List<byte>();

        public Client(int port)
        {
            // The program opens its port on its own thread, so connecting retries every 50 ms.
            // After 100 failed tries the filter no longer matches, and the SocketException escapes
            // the constructor.
            for (int i = 0; tcp == null; i++)
            {
                try
                {
                    tcp = new TcpClient("127.0.0.1", port);
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(50);
                }
            }
        }

        public void Send(string message)
        {
            // Each message ends with a zero byte, the same delimiter Receive splits on.
            byte[] data = Encoding.UTF8.GetBytes(message + "\0");
            tcp.GetStream().Write(data, 0, data.Length);
        }

        public string Receive(int timeout = 20000)
        {
            while (true)
            {
                // A complete message already in pending is returned at once, before anything more
                // is read.
                int end = pending.IndexOf(0);
                if (end >= 0)
                {
                    string message = Encoding.UTF8.GetString(pending.GetRange(0, end).ToArray());
                    pending.RemoveRange(0, end + 1);
                    return message;
                }
                // Poll takes microseconds, hence the factor of 1000 on the millisecond timeout.
                // Null means nothing arrived in time, and the -1 from ReadByte below means the
                // connection closed.
                if (!tcp.Client.Poll(timeout * 1000, SelectMode.SelectRead))
                    return null;
                int b = tcp.GetStream().ReadByte();
                if (b < 0)
                    return null;
                pending.Add((byte)b);
            }
        }

        /// <summary>The next message that is not a battery report.</summary>
        public string Next()
        {
            string message;
            // Battery reports can arrive at any point, so skipping them keeps the expected replies
            // in order. A null from Receive ends the loop and is returned as it is.
            do
                message = Receive();
            while (message != null && message.StartsWith("BATTERY:"));
            return message;
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }

    [Fact]
    public void WebClientLoadsWritesAndSeesTheFigureGo()
    {
        Figure.Init();
        using (FigureFolder folder = new FigureFolder())
        {
            MethodInfo main = typeof(ConnectionManager).Assembly.EntryPoint;
            // Because it is a background thread, it does not keep the test process alive once the
            // test returns.
            Thread program = new Thread(() => main.Invoke(null, new object[] { new string[0] }));
            program.IsBackground = true;
            program.Start();

            using (Client client = new Client(8051))
            {
                // Main connects the portal right after it opens the port: let it, and drop what it
                // said meanwhile.
                Thread.Sleep(1000);
                // Short 100 ms receives drain every message already queued, stopping at the first
                // one that does not arrive in time.
                while (client.Receive(100) != null)
                {
                }
                client.Send("SendPortalStatus");
                Assert.Equal("Portal Connected:1.9.0", client.Next());

                // The README's sample figure, which the test helpers make afresh.
                byte[] image = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/portal/figures/ember.bin"));
                // The stored file must match Figure.Sample byte for byte, so the figure built in
                // the tests and the one on disk cannot drift apart.
                Assert.Equal(Figure.Sample(), image);
                // A figure whose data areas are both broken never finishes loading.
                byte[] broken = Figure.Image(Figure.Header(1, 0x1C, 1, 0), null, null);
                File.WriteAllBytes(folder.Slot(2), broken);
                // The program picks up the new file on its own, and the pause gives it time before
                // the request is sent.
                Thread.Sleep(1000);
                client.Send("WriteHeroPoints:7");
                Assert.Equal("Write error: Cannot write before all tag data is loaded", client.Next());
                File.Delete(folder.Slot(2));
                Assert.Equal("Tag removed", client.Next());

                File.WriteAllBytes(folder.Slot(2), image);
                Assert.Equal("MAGIC:28:21474836489:1200:777:00000101:12:3:True:12800", client.Next());
                Assert.Equal("Loading Complete", client.Next());

                // Requests the bridge cannot hand on leave it running.
                client.Send("NoSuchRequest");
                client.Send("SetPortalColor:red:0:0");
                client.Send("GetActiveTags");
                // If either bad request had stopped the program or sent a reply, S:28 would not be
                // the next non-battery message.
                Assert.Equal("S:28", client.Next());
                client.Send("SetPortalColor:255:0:0");
                // The colour file only appears once the program handles the request, so the loop
                // waits up to about 2 s for it. The extra 50 ms lets the write finish before the
                // file is read.
                for (int i = 0; i < 100 && !File.Exists(Path.Combine(folder.Path, "color")); i++)
                    Thread.Sleep(20);
                Thread.Sleep(50);
                Assert.Equal("255 0 0", File.ReadAllText(Path.Combine(folder.Path, "color")).Trim());

                client.Send("WriteHeroPoints:7");
                Assert.Equal("Write Complete", client.Next());
                client.Send("ReadAllInfo");
                string info = client.Next();
                // ReadAllInfo returns a single message with one "key : value" line per field, each
                // ended by CRLF. The hero points shown reflect the write just made.
                Assert.Contains("SerialNumber : 305419896\r\n", info);
                Assert.Contains("Name : Ember\r\n", info);
                Assert.Contains("HeroPoints : 7\r\n", info);

                // Read before deletion, the file holds what the program wrote back to the figure.
                byte[] saved = File.ReadAllBytes(folder.Slot(2));
                File.Delete(folder.Slot(2));
                Assert.Equal("Tag removed", client.Next());

                // A separate TestPortal loading those bytes proves the hero points reached the
                // stored image, not only the program's own state.
                TestPortal fresh = new TestPortal().Connect().Place(0, saved);
                Assert.Equal(SpyroPortal.SpyroSaveState.SAVESTATE_READY, fresh.Load());
                Assert.Equal(7u, fresh.Api.Tag_GetHeroPoints());
            }
        }
    }
}
