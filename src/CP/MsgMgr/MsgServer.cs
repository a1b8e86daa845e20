/*
 * BeginAsync subscribes OnMessage to the dispatcher and accepts clients in a loop until End
 * cancels it. OnMessage writes each message to the held clients, and End unsubscribes, cancels and
 * disposes every client, which ends their streams. All three share the lock on _clients, so a
 * client that connects while End runs is either disposed by End or dropped by BeginAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HuyaFX.Dispatcher;

namespace CP.MsgMgr
{
    // Sends each message posted on ThDispatcher.Current to every local client of the pipe
    // "CP.MsgMgr", one line each: the type name, a space and the message as JSON.
    public class MsgServer
    {
        private const string PipeName = "CP.MsgMgr";

        public static MsgServer Instance { get; } = new MsgServer();

        private readonly List<NamedPipeServerStream> _clients = new List<NamedPipeServerStream>();
        private CancellationTokenSource _cts;

        public async Task BeginAsync()
        {
            // A fresh token source on each call lets BeginAsync run again after End, as each test
            // does on the one instance.
            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;
            ThDispatcher.Current.MessagePosted += OnMessage;

            while (true)
            {
                // MaxAllowedServerInstances lets a new instance wait for the next client while
                // earlier ones stay connected.
                NamedPipeServerStream pipe = new NamedPipeServerStream(PipeName, PipeDirection.Out,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await pipe.WaitForConnectionAsync(token);
                }
                catch (OperationCanceledException)
                {
                    pipe.Dispose();
                    // Cancellation ends the loop by returning, so the task completes normally
                    // rather than as cancelled.
                    return;
                }

                lock (_clients)
                {
                    // End may have run while this client was connecting.
                    if (token.IsCancellationRequested)
                    {
                        pipe.Dispose();
                        return;
                    }
                    _clients.Add(pipe);
                }
            }
        }

        public void End()
        {
            ThDispatcher.Current.MessagePosted -= OnMessage;
            lock (_clients)
            {
                // Null-conditional because End can run before BeginAsync ever has.
                _cts?.Cancel();
                foreach (NamedPipeServerStream client in _clients)
                {
                    client.Dispose();
                }
                _clients.Clear();
            }
        }

        private void OnMessage(object message)
        {
            // The message is serialized once, using its runtime type. For example,
            // AppShutdownNotify with MainWindowClose gives AppShutdownNotify {"Reason":0}, because
            // the enum is written as its number.
            byte[] line = Encoding.UTF8.GetBytes(
                message.GetType().Name + " " + JsonSerializer.Serialize(message, message.GetType()) + "\n");
            lock (_clients)
            {
                // A client that has gone away is dropped; the others still get the line.
                _clients.RemoveAll(client =>
                {
                    try
                    {
                        client.Write(line);
                        return false;
                    }
                    catch (IOException)
                    {
                        client.Dispose();
                        return true;
                    }
                });
            }
        }
    }
}
