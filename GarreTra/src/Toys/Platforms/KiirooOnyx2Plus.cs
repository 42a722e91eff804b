/*
 * Describes an inverted piston device that shares the Keon's GUIDs and four-byte command layout.
 * Speed comes from its own duration table and is then multiplied by a user Speed Booster setting.
 * The setting is added to the inherited settings collection in the constructor, and PredictSpeed
 * reads its current value on every call. Five advertised device names are accepted.
 */
using System;
using System.Buffers;
using GarreTra.Toys.Base;
using GarreTra.Tools;
using GarreTra.User;

using Plugin.BLE.Abstractions.Contracts;

namespace GarreTra.Toys.Platforms
{
    /// <summary>
    /// SPEED = MiliSeconds to destination    
    ///  SPEED 200 < 1.0 Slowest we can do start to overrun the device USE WAIT TO SLOW DOWN
    ///  SPEED 220 < 0.7
    ///  SPEED 240 < 0.5
    ///  SPEED 260 < 0.4
    ///  SPEED 290 < 0.3
    ///  SPEED 325 < 0.25
    ///  SPEED 370 < 0.2
    ///  SPEED 450 < 0.25
    ///  SPEED 510 < 0.14
    ///  SPEED 550 < 0.13
    ///  SPEED 640 < 0.12
    ///  SPEED 850 < 0.11
    /// </summary>
    public sealed class KiirooOnyx2Plus : PistonBluetoothToyBase
    {
        public static readonly Guid CommandGuid  = Guid.Parse("00001901-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// Duration-to-speed pairs from 200 ms at 1.0 down to 850 ms at 0.11.
        /// </summary>
        private static readonly SpeedLookupTable SpeedLut = new SpeedLookupTable(
         (TimeSpan.FromMilliseconds(200), 1.00),
         (TimeSpan.FromMilliseconds(220), 0.70),
         (TimeSpan.FromMilliseconds(240), 0.50),
         (TimeSpan.FromMilliseconds(260), 0.40),
         (TimeSpan.FromMilliseconds(290), 0.30),
         (TimeSpan.FromMilliseconds(325), 0.25),
         (TimeSpan.FromMilliseconds(370), 0.20),
         (TimeSpan.FromMilliseconds(450), 0.25),
         (TimeSpan.FromMilliseconds(510), 0.14),
         (TimeSpan.FromMilliseconds(550), 0.13),
         (TimeSpan.FromMilliseconds(640), 0.12),
         (TimeSpan.FromMilliseconds(850), 0.11)
         );

        public KiirooOnyx2Plus()
        : base(
            name: "Onyx+",
            displayName: "Kiiroo Onyx+",
            serviceGuid: Guid.Parse("00001900-0000-1000-8000-00805f9b34fb"),
            mainCharacteristicGuid: Guid.Parse("00001902-0000-1000-8000-00805f9b34fb"),
            positionRange: (0, 100),
            speedRange: (0, 100),
            isInverted: true
        )
        {
            // Default 10 within 0–100; PredictSpeed maps this value onto a 1–2 multiplier.
            SpeedBoost = new RangeIntegerSetting(
                key: "OnyxSpeedBoost",
                displayName: "Speed Booster",
                description: "Increase to prevent the device from stalling with a red blinking light",
                value: 10,
                min: 0,
                max: 100
            );

            // Registered with the inherited settings so it is stored and shown with the others.
            settings.Add(SpeedBoost);
        }

        public RangeIntegerSetting SpeedBoost { get; }

        public override bool CanConnect(IDevice device)
        {
            // Exact name match; a null device yields false.
            return device?.Name is "Onyx+" or "Onyx2.1" or "Realm1.1" or "We-Vibe Rocketman" or "Rey";
        }

        protected override double PredictSpeed(TimedPositionDelta move, double playbackSpeed)
        {
            var baseSpeed = SpeedLut.PredictSpeed(move, playbackSpeed);
            // Maps 0–100 onto 1–2: the default 10 gives 1.1, so a table speed of 1.0 becomes 1.1,
            // since the product is not clamped here.
            var mult = MathExtensions.MapAndClamp(this.SpeedBoost.Value, this.SpeedBoost.Min, this.SpeedBoost.Max, 1, 2); // From settings

            return baseSpeed * mult;
        }

        protected override byte[] CommandToBuffer(byte position, byte speed)
        {
            // Same frame as the Keon: two fixed bytes, speed, position.
            return new byte[] { 0x03, 0x00, speed, position };
        }
    }
}
