/*
 * Tests run the MsgServer singleton against real pipe clients. The dispatcher delivers each
 * PostMessage synchronously, so OnMessage has written before PostMessage returns. A client can
 * connect before BeginAsync adds it, so ConnectAsync posts probes until one arrives and
 * ReadMessageAsync skips later ones. Each test pairs BeginAsync with End on the one shared
 * instance.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using CP.MainFrame.Module.Public.Model;
using CP.MsgMgr;
using CP.MsgMgr.Model;
using HuyaFX.Dispatcher;
using Xunit;

namespace DraviTec.Tests
{
    public class MsgServerTests
    {
        /// <summary>
        /// This is the line a posted string "probe" produces: its type name String, a space and the
        /// JSON string.
        /// </summary>
        private const string Probe = "String \"probe\"";

        // Connects a client, then posts probes until it reads one, so the server is known to hold it.
        private static async Task<StreamReader> ConnectAsync()
        {
            NamedPipeClientStream pipe = new NamedPipeClientStream(".", "CP.MsgMgr", PipeDirection.In);
            await pipe.ConnectAsync(10000);
            StreamReader reader = new StreamReader(pipe);
            Task<string> first = reader.ReadLineAsync();
            // Wait(20) blocks for up to 20 ms, and each miss posts another probe, because a probe
            // posted before the server added this client is lost.
            while (!first.Wait(20))
            {
                ThDispatcher.Current.PostMessage("probe");
            }
            Assert.Equal(Probe, first.Result);
            return reader;
        }

        // Reads the next line that is not a probe, or null at the end of the stream.
        private static async Task<string> ReadMessageAsync(StreamReader reader)
        {
            string line;
            do
            {
                line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
            }
            while (line == Probe);
            return line;
        }

        [Fact]
        public async Task ShutdownNotifyReachesClientThenStreamEnds()
        {
            Task serving = MsgServer.Instance.BeginAsync();
            using StreamReader client = await ConnectAsync();

            ThDispatcher.Current.PostMessage(new AppShutdownNotify { Reason = AppShutdownReason.MainWindowClose });
            MsgServer.Instance.End();

            // End has already run, yet the message arrives, because OnMessage wrote it before End
            // disposed the pipe.
            Assert.Equal("AppShutdownNotify {\"Reason\":0}", await ReadMessageAsync(client));
            Assert.Null(await ReadMessageAsync(client));
            await serving.WaitAsync(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task ClientThatHasGoneIsDroppedWhileOthersStillGetMessages()
        {
            Task serving = MsgServer.Instance.BeginAsync();
            try
            {
                StreamReader gone = await ConnectAsync();
                using StreamReader staying = await ConnectAsync();
                // Closing this reader breaks its pipe, so the next post's write to it fails and
                // the server drops it, while staying still gets both messages.
                gone.Dispose();

                ThDispatcher.Current.PostMessage(new AppShutdownNotify());
                ThDispatcher.Current.PostMessage(new AppShutdownNotify());

                Assert.Equal("AppShutdownNotify {\"Reason\":0}", await ReadMessageAsync(staying));
                Assert.Equal("AppShutdownNotify {\"Reason\":0}", await ReadMessageAsync(staying));
            }
            finally
            {
                MsgServer.Instance.End();
                await serving.WaitAsync(TimeSpan.FromSeconds(10));
            }
        }
    }
}
