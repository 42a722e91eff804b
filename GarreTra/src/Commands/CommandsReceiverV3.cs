/*
 * Accepts one TCP connection at a time on port 38882 and turns its byte stream into command status
 * updates. StartAsync opens the listener before the base loop runs, and StopAsync closes it. Each
 * loop pass accepts a client and reads while the token holds and the time sync client stays
 * connected. ReadData cuts length-prefixed JSON messages from a growing buffer, and each decoded
 * status reaches the executer only when the gate allows it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GarreTra.Core;
using GarreTra.Player;
using Newtonsoft.Json;

namespace GarreTra.Commands
{
    public sealed class CommandsReceiverV3 : ContinuousTaskBase, ICommandsReceiver
    {
        private readonly ICanExecuteCommand canExecute;
        private readonly TimeSyncClient timeSyncClient;
        private readonly TcpListener tcpListener;
        private readonly CommandsExecuter commandsExecuter;

        public CommandsReceiverV3(ICanExecuteCommand canExecute, CommandsExecuter commandsExecuter, TimeSyncClient timeSyncClient) : base("CommandsReceiverV3")
        {
            this.canExecute = canExecute ?? throw new ArgumentNullException(nameof(canExecute));
            this.timeSyncClient = timeSyncClient ?? throw new ArgumentNullException(nameof(timeSyncClient));
            this.commandsExecuter = commandsExecuter ?? throw new ArgumentNullException(nameof(commandsExecuter));
            tcpListener = new TcpListener(IPAddress.Any, 38882);
        }

        public bool IsConnected { get; private set; }

        public override async Task StartAsync()
        {
            try
            {
                // A time-to-live of 1 stops IP packets from this socket at the first router.
                tcpListener.Server.SetSocketOption(
                    SocketOptionLevel.IP,
                    SocketOptionName.IpTimeToLive,
                    1);
                tcpListener.Start();
            }
            catch (Exception e)
            {
                // Without a listener no player can connect: the receiver stays stopped, and the
                // next start tries again.
                Log.Error($"{Name} failed to listen: {e.Message}", e);
                return;
            }
            await base.StartAsync();
        }

        public override Task StopAsync()
        {
            try
            {
                this.tcpListener.Stop();
            }
            catch (Exception) { /* noop */ }
            return base.StopAsync();
        }

        protected async override Task LoopImplementationAsync(CancellationToken token)
        {
            try
            {
                await Task.Delay(100, token);

                using (var tcpClient = await tcpListener.AcceptTcpClientAsync())
                using (var stream = tcpClient.GetStream())
                {
                    this.IsConnected = true;

                    var receivedData = new List<byte>();

                    // Reading ends on stop or when time sync is lost; leaving the using blocks
                    // closes the connection.
                    while (!token.IsCancellationRequested && timeSyncClient.IsConnected)
                    {
                        if (stream.DataAvailable)
                        {
                            var buffer = new byte[1024];
                            var readBytes = await stream.ReadAsync(buffer, 0, buffer.Length, token);
                            // Only the bytes actually read are kept, since a message may arrive
                            // split over reads or several in one.
                            for (int i = 0; i < readBytes; i++)
                            {
                                receivedData.Add(buffer[i]);
                            }

                            // Drains every complete message in the buffer; a partial one stays for
                            // the next read.
                            while (ReadData(ref receivedData, out CommandsStatus? status))
                            {
                                // Status is null for skipped headers and bad JSON; a status the
                                // gate refuses is dropped, not queued.
                                if (status != null && this.canExecute.CanExecute(this))
                                {
                                    // Awaited in place, so the next message waits until this one
                                    // has run.
                                    await this.commandsExecuter.ExecuteAsync(status);
                                }
                            }
                        }
                        else if (tcpClient.Client.Poll(0, SelectMode.SelectRead) && tcpClient.Available == 0)
                        {
                            // Readable with nothing to read: the player closed the connection.
                            break;
                        }
                        else
                        {
                            // Nothing to read yet: wait instead of spinning.
                            await Task.Delay(10, token);
                        }
                    }
                }
            }
            catch(Exception) { /* noop */ }
            finally
            {
                // Runs on every exit, including a failed accept, so IsConnected drops back to
                // false once the client is gone.
                this.IsConnected = false;
            }
        }

        /// <summary>
        /// Frame: a 4-byte length in the machine's byte order, then that many UTF-8 JSON bytes.
        /// Returns true when it consumed bytes, false when more data is needed. Example on
        /// little-endian: 05 00 00 00 plus 5 bytes needs 9 buffered; with 7 it returns false, with
        /// 9 it removes all 9.
        /// </summary>
        private bool ReadData(ref List<byte> receivedData, out CommandsStatus? status)
        {
            status = null;
            if (receivedData.Count < 4)
            {
                return false;
            }
            var messageSize = BitConverter.ToInt32(receivedData.GetRange(0, 4).ToArray(), 0);
            // A zero or negative length carries no body: only the 4 header bytes go and the caller
            // keeps reading.
            if (messageSize <= 0)
            {
                receivedData.RemoveRange(0, 4);       // remove first four bytes
                return true;
            }
            else if (receivedData.Count >= messageSize + 4)
            {
                var data = receivedData.GetRange(4, messageSize).ToArray();
                receivedData.RemoveRange(0, messageSize + 4);	// remove message bytes and first four bytes

                var text = global::System.Text.Encoding.UTF8.GetString(data);
                try
                {
                    // A "null" body deserializes to null, so it is turned into an error and
                    // skipped like bad JSON.
                    status = JsonConvert.DeserializeObject<CommandsStatus>(text) ?? throw new JsonException("Failed to deserialize command status");
                    return true;
                }
                catch(Exception)
                {
                    // Not a command: it is skipped and the messages after it are still read.
                    return true;
                }
            }
            
            return false;
        }
    }
}
