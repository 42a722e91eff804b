/*
 * Keeps the playback position in step with a server over UDP. A receive chain started in the
 * constructor takes 20-byte packets carrying position and playback speed, while the loop sends a
 * small request every half second. The client only answers: the endpoint and the connected state
 * are set when a packet arrives. A reply that matches the latest request key gives the round-trip
 * delay used as lag offset. Four seconds without packets resets the player status and the delay
 * average.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GarreTra.Core;
using GarreTra.Source;
using GarreTra.Tools;

namespace GarreTra.Player
{
    /// <summary>
    /// Wire layout of 20 bytes: two 2-byte fields, an 8-byte time, then two 4-byte floats, all in
    /// the machine's byte order; Receive accepts only this length.
    /// </summary>
    public readonly struct SyncPacket
    {
        [Obsolete("Useless version identifier. Decide usage in future.")]
        public readonly ushort version;
        public readonly ushort packetKey;
        public readonly DateTime serverTime;
        public readonly Single position;
        public readonly Single playbackSpeed;

        public SyncPacket(byte[] buffer)
        {
            version = BitConverter.ToUInt16(buffer, 0);
            packetKey = BitConverter.ToUInt16(buffer, 2);
            // The time uses DateTime's 64-bit binary form, which round-trips through ToBinary.
            serverTime = DateTime.FromBinary(BitConverter.ToInt64(buffer, 4));
            position = BitConverter.ToSingle(buffer, 4 + sizeof(Int64));
            playbackSpeed = BitConverter.ToSingle(buffer, 4 + sizeof(Int64) + sizeof(Single));
        }

        /// <summary>
        /// Writes the fields in the same order the constructor reads them, so the two round-trip.
        /// </summary>
        public Byte[] ToByteArray()
        {
            return new[]
            {
                BitConverter.GetBytes(version),
                BitConverter.GetBytes(packetKey),
                BitConverter.GetBytes(serverTime.ToBinary()),
                BitConverter.GetBytes(position),
                BitConverter.GetBytes(playbackSpeed)
            }.GetFlatBuffer();
        }
    }


    public sealed class TimeSyncClient : ContinuousTaskBase
    {
        public const int UDP_PORT = 38887;

        private static readonly TimeSpan udpTimeout = TimeSpan.FromSeconds(4);
        private static readonly TimeSpan udpSendInterval = TimeSpan.FromSeconds(0.5);

        /// <summary>
        /// Both times are stopwatch readings, not wall-clock times, so clock changes do not affect
        /// the timeout or the delay.
        /// </summary>
        private TimeSpan lastReceiveTime;
        private TimeSpan lastSendTime;

        private bool isConnected;

        private readonly object statusLock = new();
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        private readonly UdpClient client = new(UDP_PORT);
        /// <summary>
        /// Each EndReceive replaces this with the sender's address, so requests go to whoever sent
        /// last.
        /// </summary>
        private IPEndPoint udpEndPoint = new(IPAddress.Any, 0);

        private ushort lastSyncPacketKey = 1; // 0 is reserved for unsuccessful or empty requests

        private enum ProxyResponses : byte
        {
            SyncRequest = 1,
            FunscriptRequest = 2
        }

        public AverageDelay SyncDelay { get; } = new();

        /// <summary>
        /// A UDP client that keeps the playback time synchronized with an external server
        /// and receives playback progress from it.
        /// </summary>
        public TimeSyncClient(UnityPlayerSource status) : base(nameof(TimeSyncClient))
        {
            Status = status ?? throw new ArgumentNullException(nameof(status));
            BeginUdpReceive();
        }

        public UnityPlayerSource Status { get; }

        public bool IsConnected
        {
            get => isConnected;
            private set => SetProperty(ref isConnected, value);
        }

        /// <summary>
        /// The constructor starts this chain before any StartAsync, and Receive drops packets until
        /// the task is running.
        /// </summary>
        private void BeginUdpReceive()
        {
            Thread.Sleep(0); // count as a delay
            client.BeginReceive(Receive, new object());
        }

        protected override Task LoopImplementationAsync(CancellationToken token)
        {
            return Send(token);
        }


        private async Task Send(CancellationToken token)
        {
            await Task.Delay(10, token);

            // No request is sent until a packet has arrived and set the endpoint.
            if (!IsRunning || !IsConnected)
                return;

            // Clear video status if no packet has been received from the server for a while.
            TimeSpan connectionTime = stopwatch.Elapsed - lastReceiveTime;

            if (connectionTime > udpTimeout)
            {
                lock (statusLock)
                {
                    Status.Reset();
                }

                SyncDelay.Reset();
                IsConnected = false;
                return;
            }

            if (stopwatch.Elapsed - lastSendTime > udpSendInterval)
            {
                try


                {
                    // A script request goes out while no script is known; otherwise a sync request
                    // is sent.
                    ProxyResponses packetType = ProxyResponses.SyncRequest;
                    
                    lock (statusLock)
                    {
                        if (Status.Funscript is null)
                        {
                            packetType = ProxyResponses.FunscriptRequest;
                        }
                    }

                    // The key wraps from 65535 back to 1, skipping the reserved 0.
                    lastSyncPacketKey = lastSyncPacketKey == ushort.MaxValue ? (ushort) 1 : ++lastSyncPacketKey;

                    // A request is 3 bytes: the type byte, then the 2-byte key.
                    byte[] data = new[]
                    {
                        new byte[] {(byte) packetType}, BitConverter.GetBytes(lastSyncPacketKey),
                    }.GetFlatBuffer();

                    // The send time is taken first: the reply can be handled before the send completes.
                    lastSendTime = stopwatch.Elapsed;
                    await client.SendAsync(data, data.Length, udpEndPoint);
                }
                catch (Exception)
                {
                    //ignored
                }
            }
        }

        private void Receive(IAsyncResult result)
        {
            try
            {
                byte[] receivedData = client.EndReceive(result, ref udpEndPoint);

                if (!IsRunning || receivedData.Length != 20)
                    return;
                SyncPacket data = new(receivedData);

                // Only a reply to the latest request is timed; a reply carrying key 41 after key
                // 42 was sent still updates progress but not the delay.
                if (data.packetKey == lastSyncPacketKey)
                {
                    // The delay is the whole round trip since the last request was sent.
                    TimeSpan delay = stopwatch.Elapsed - lastSendTime;

                    SyncDelay.ComputeAverage(delay);

                    lock (statusLock)
                    {
                        Status.SetLagOffset(delay);
                    }
                }

                IsConnected = true;
                lastReceiveTime = stopwatch.Elapsed;
                
                lock (statusLock)
                {
                    Status.SetProgress(data.position, data.playbackSpeed);
                }
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                try
                {
                    // Re-armed in finally, so a bad or failed packet does not end the receive
                    // chain.
                    BeginUdpReceive();
                }
                catch (ObjectDisposedException)
                {
                    // disposed: the socket is closed and is not read again
                }
            }
        }

        /// <summary>
        /// Closing the client ends the pending receive, whose callback meets
        /// ObjectDisposedException and stops re-arming.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            client.Close();
        }
    }
}
