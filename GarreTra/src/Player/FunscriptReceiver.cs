/*
 * Accepts script uploads over TCP, one connection per pass. Each message is a 4-byte name length,
 * the UTF-8 name, a 4-byte script length, then the encrypted UTF-8 script text. The script is
 * decrypted with the key from the session, which is refreshed on login and cleared on logout,
 * turned into a Funscript and handed to the player source on the main thread. Any failure ends the
 * pass without changing the current script.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarreTra.Core;
using GarreTra.Source;
using GarreTra.Tools;
using GarreTra.User;
using Xamarin.Essentials;

namespace GarreTra.Player
{
    public sealed class FunscriptReceiver : ContinuousTaskBase
    {
        public const int TCP_PORT = 38897;

        private readonly TcpListener tcpListener;
        private readonly Session session;
        private readonly UnityPlayerSource status;

        /// <summary>
        /// Null while logged out; each message that arrives without a key is dropped.
        /// </summary>
        private string? cipherKey;

        public FunscriptReceiver(Session session, UnityPlayerSource status) : base(nameof(FunscriptReceiver))
        {
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            this.status = status ?? throw new ArgumentNullException(nameof(status));

            // Listens on every local interface.
            tcpListener = new TcpListener(IPAddress.Any, TCP_PORT);

            if (session.ApiResponse != null)
            {
                cipherKey = session.ApiResponse.CryptoKey;
            }

            // Keeps the key in step with login and logout; unsubscribed in Dispose.
            session.UserUpdated += SetCipherKey;
        }

        public override Task StartAsync()
        {
            try
            {
                // Packets from this socket carry a time-to-live of 1, so its replies cannot pass a
                // router and only peers on the local network segment can complete a transfer.
                tcpListener.Server.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.IpTimeToLive, 1);
                tcpListener.Start();
            }
            catch (Exception e)
            {
                // Without a listener no script can arrive: the receiver stays stopped, and the next
                // start tries again.
                Log.Error($"{Name} failed to listen: {e.Message}", e);
                return Task.CompletedTask;
            }

            // The loop is started only once the listener is up.
            return base.StartAsync();
        }

        public override async Task StopAsync()
        {
            try
            {
                tcpListener.Stop();
            }
            catch (SocketException)
            {
                // ignored
            }
            catch (Exception)
            {
                // ignored
            }

            await base.StopAsync();
        }

        /// <summary>
        /// Example framing: a 2-byte name and a 10-byte script make 4 + 2 + 4 + 10 = 20 bytes, and
        /// reading stops once 20 have arrived.
        /// </summary>
        protected override async Task LoopImplementationAsync(CancellationToken token)
        {
            Funscript? funscript;
            try
            {
                await Task.Delay(100, token);
                int totalLength = 0;
                int? nameLength = null;
                int? funscriptLength = null;
                List<byte[]> buffers = new();

                using (TcpClient tcpClient = await tcpListener.AcceptTcpClientAsync())
                {
                    NetworkStream stream = tcpClient.GetStream();
                    try
                    {
                        // Reads until both lengths are known and every byte they announce is
                        // present; surplus bytes are kept and later fail the exact-length check.
                        while (nameLength == null || funscriptLength == null ||
                               totalLength < nameLength + funscriptLength + (2 * sizeof(int)))
                        {
                            if (stream.DataAvailable)
                            {
                                byte[] buffer = new byte[4096];
                                int receivedBytes = await stream.ReadAsync(buffer, 0, buffer.Length, token);

                                if (receivedBytes > 0)
                                {
                                    // A short read is trimmed so the joined buffer holds only
                                    // bytes actually received.
                                    if (receivedBytes < buffer.Length)
                                    {
                                        byte[] chunk = new byte[receivedBytes];
                                        Array.Copy(buffer, chunk, receivedBytes);
                                        buffer = chunk;
                                    }

                                    buffers.Add(buffer);
                                    totalLength += receivedBytes;
                                    if (nameLength is null && totalLength >= sizeof(int))
                                    {
                                        // The length is read in the machine's byte order from the
                                        // first four bytes.
                                        nameLength = BitConverter.ToInt32(buffers.GetFlatBuffer());
                                        // These bounds keep the sum of the lengths plus the two
                                        // length fields from overflowing int.
                                        if (nameLength < 0 || nameLength > int.MaxValue - (2 * sizeof(int)))
                                            return;
                                    }

                                    if (funscriptLength == null && nameLength != null)
                                    {
                                        // The script length is readable once 4 + name + 4 bytes
                                        // are in; with a 2-byte name that is 10 bytes, read at
                                        // offset 6.
                                        if (totalLength >= sizeof(int) + nameLength + sizeof(int))
                                        {
                                            funscriptLength = BitConverter.ToInt32(buffers.GetFlatBuffer(),
                                                sizeof(int) + nameLength.Value);
                                            if (funscriptLength < 0 ||
                                                funscriptLength > int.MaxValue - (2 * sizeof(int)) - nameLength.Value)
                                                return;
                                        }
                                    }
                                }
                            }
                            else if (token.IsCancellationRequested ||
                                     (tcpClient.Client.Poll(0, SelectMode.SelectRead) && tcpClient.Available == 0))
                            {
                                // Stopped, or the player closed the connection before the whole script came.
                                return;
                            }

                            // Yields the thread between polls of a connection that has no data
                            // yet.
                            Thread.Sleep(0);
                        }
                    }
                    finally
                    {
                        await stream.DisposeAsync();
                    }
                }

                byte[] received = buffers.GetFlatBuffer();

                // The message is dropped without a key, when it is shorter than both length
                // fields, or when its size differs from what the lengths announce.
                if (string.IsNullOrEmpty(cipherKey) || received.Length < 2 * sizeof(int) ||
                    received.Length != nameLength + funscriptLength + (2 * sizeof(int)))
                    return;

                string name = nameLength > 0
                    ? Encoding.UTF8.GetString(received, sizeof(int), nameLength.Value)
                    : string.Empty;

                string? funscriptEncoded = funscriptLength > 0
                    ? Encoding.UTF8.GetString(received, (2 * sizeof(int)) + nameLength.Value, funscriptLength.Value)
                    : null;

                string? funscriptData = string.IsNullOrEmpty(funscriptEncoded)
                    ? null
                    : funscriptEncoded.Decrypt(cipherKey);

                // With no script text, a name alone yields an invalid script that still carries
                // the name, and an empty name yields null, which clears the current script.
                funscript = string.IsNullOrWhiteSpace(funscriptData)
                    ? string.IsNullOrWhiteSpace(name)
                        ? null
                        : Funscript.Invalid(name)
                    : Funscript.Deserialize(name, funscriptData);

                // The new script is set on the main thread, not on this loop's thread.
                MainThread.BeginInvokeOnMainThread(() => { status.SetFunscript(funscript); });
            }
            catch (SocketException)
            {
                // ignored
            }
            catch (ObjectDisposedException)
            {
                //ignored
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// On login the key is read from the sending session's API response; on logout both the key
        /// and the current script are cleared, so later uploads are dropped.
        /// </summary>
        private void SetCipherKey(object? sender, bool loggedIn)
        {
            if (loggedIn)
            {
                cipherKey = ((Session) sender!).ApiResponse!.CryptoKey;
            }
            else
            {
                //clear status
                status.SetFunscript(null);
                cipherKey = null;
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            session.UserUpdated -= SetCipherKey;
        }
    }
}
