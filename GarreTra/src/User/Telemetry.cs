/*
 * Reports app usage to an analytics service: app start, login and logout, each toy connection and
 * how long it lasted, and each script the player loads. The constructor subscribes to the session,
 * the player and every Bluetooth toy in the container at that moment. Dispose removes all of those
 * handlers, and toys added to the container later are not tracked.
 */
using GarreTra.Player;
using GarreTra.Toys;
using GarreTra.Toys.Contracts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace GarreTra.User
{
    public sealed class Telemetry : IDisposable
    {
        readonly Session session;
        readonly FunscriptPlayer player;
        readonly IBluetoothToy[] toys;
        readonly IAnalyticsService analytics;
        /// <summary>
        /// For each toy, the UTC time of its latest connect; on disconnect it gives the connected
        /// time.
        /// </summary>
        readonly IDictionary<IBluetoothToy, DateTime> deviceConnectedTimeLog = new ConcurrentDictionary<IBluetoothToy, DateTime>();

        public Telemetry(
            Session session,
            FunscriptPlayer player,
            ToysContainer container,
            IAnalyticsService analytics)
        {
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            this.player = player ?? throw new ArgumentNullException(nameof(player));
            // A null container yields null here, which throws ArgumentNullException.
            this.toys = container?.Toys.OfType<IBluetoothToy>().ToArray() ?? throw new ArgumentNullException(nameof(container));
            this.analytics = analytics ?? throw new ArgumentNullException(nameof(analytics));

            player.ScriptChanged += FunscriptChanged;

            session.UserUpdated += UserUpdated;

            foreach (var toy in toys)
            {
                toy.DeviceConnected += DeviceConnected;
                toy.DeviceDisconnected += DeviceDisconnected;
            }
        }

        public void AppStarted()
            => analytics.SendEvent("Start");

        /// <summary>
        /// The sender must be a Session. The username is read on logout as well as login.
        /// </summary>
        void UserUpdated(object sender, bool loggedIn)
            => analytics.SendEvent(loggedIn ? "Login" : "Logout", "Username", ((Session)sender).ApiResponse.Username);

        void DeviceConnected(object sender, IBluetoothToy toy)
        {
            try
            {
                // Removing first lets a repeated connect restart the timer, since Add throws on a
                // key that already exists.
                deviceConnectedTimeLog.Remove(toy);
                deviceConnectedTimeLog.Add(toy, DateTime.UtcNow);
                analytics.SendEvent("Device", "Name", toy.DisplayName);
            }
            catch (Exception) { }
        }

        void DeviceDisconnected(object sender, IBluetoothToy toy)
        {
            try
            {
                // A disconnect with no recorded connect sends nothing.
                if (deviceConnectedTimeLog.TryGetValue(toy, out var connectTime))
                {
                    deviceConnectedTimeLog.Remove(toy);
                    // Invariant culture keeps the decimal separator a dot on any device locale, as
                    // in 12.5.
                    var diff = DateTime.UtcNow.Subtract(connectTime).TotalSeconds.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
                    analytics.SendEvent("Device", "ConnectionTimeInS", diff);
                }
            }
            catch (Exception) { }
        }

        void FunscriptChanged(object sender, Funscript funscript)
        {
            // A null script sends no event.
            if (funscript != null)
                analytics.SendEvent(funscript.IsInvalid ? "InvalidFunscript" : "SetFunscript", "ScriptName", funscript.Name);
        }

        public void Dispose()
        {
            player.ScriptChanged -= FunscriptChanged;
            session.UserUpdated -= UserUpdated;
            foreach (var toy in toys)
            {
                toy.DeviceConnected -= DeviceConnected;
                toy.DeviceDisconnected -= DeviceDisconnected;
            }
        }
    }
}
