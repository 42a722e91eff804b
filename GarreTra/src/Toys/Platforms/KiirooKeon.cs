/*
 * Describes a Bluetooth piston device: the constructor gives the base class the service and
 * characteristic GUIDs and 0–100 position and speed ranges, and the overrides decide which
 * advertised devices match, turn a timed move into a speed fraction from a duration table, and
 * pack position and speed into a four-byte command.
 */
using System;
using System.Buffers;
using GarreTra.Toys.Base;

using Plugin.BLE.Abstractions.Contracts;

namespace GarreTra.Toys.Platforms
{
    /// <summary>
    /// SPEED = MiliSeconds to destination    
    /// SPEED 280 < 1.0 (Liked)
    /// SPEED 310 < 0.80
    /// SPEED 350 < 0.60
    /// SPEED 410 < 0.50
    /// SPEED 470 < 0.40
    /// SPEED 525 < 0.35
    /// SPEED 585 < 0.30
    /// SPEED 700 < 0.25
    /// SPEED 800 < 0.20
    /// SPEED 950 < 0.17
    ///  Slowest we can do start to overrun the device USE WAIT TO SLOW DOWN
    /// </summary>
    public sealed class KiirooKeon : PistonBluetoothToyBase
    {
        public static readonly Guid CommandGuid = Guid.Parse("00001901-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// Each pair links a move duration to a speed fraction, running from 280 ms at 1.0 to 950
        /// ms at 0.17.
        /// </summary>
        private static readonly SpeedLookupTable SpeedLut = new SpeedLookupTable(
            (TimeSpan.FromMilliseconds(280), 1.00),
            (TimeSpan.FromMilliseconds(310), 0.80),
            (TimeSpan.FromMilliseconds(350), 0.60),
            (TimeSpan.FromMilliseconds(410), 0.50),
            (TimeSpan.FromMilliseconds(470), 0.40),
            (TimeSpan.FromMilliseconds(525), 0.35),
            (TimeSpan.FromMilliseconds(585), 0.30),
            (TimeSpan.FromMilliseconds(700), 0.25),
            (TimeSpan.FromMilliseconds(800), 0.20),
            (TimeSpan.FromMilliseconds(950), 0.17)
        );

        public KiirooKeon()
            : base(
                name: "KEON",
                displayName: "Kiiroo Keon",
                serviceGuid: Guid.Parse("00001900-0000-1000-8000-00805f9b34fb"),
                mainCharacteristicGuid: Guid.Parse("00001902-0000-1000-8000-00805f9b34fb"),
                positionRange: (0, 100),
                speedRange: (0, 100),
                isInverted: false
            )
        {
        }

        public override bool CanConnect(IDevice device)
        {
            // Exact, case-sensitive name match; a null device gives a null name, which matches
            // neither constant, so it returns false.
            return device?.Name is "KEON" or "Keon R2"; // Keon
        }

        protected override double PredictSpeed(TimedPositionDelta move, double playbackSpeed)
        {
            return SpeedLut.PredictSpeed(move, playbackSpeed);
        }

        protected override byte[] CommandToBuffer(byte position, byte speed)
        {
            // Two fixed lead bytes, then speed before position.
            return new byte[] { 0x03, 0x00, speed, position };
        }
    }
}
