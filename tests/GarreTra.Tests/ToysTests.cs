/*
 * Checks the bytes each toy class writes to a simulated peripheral. A test builds a move with
 * Move, passes it to BeginMoveAsync, VibrateAsync or RotateAsync, and compares the device's last
 * recorded write in hex or ASCII. Each test connects its own silent peripherals through
 * TestSupport and removes them in finally, so simulator state and saved preferences don't carry
 * into later tests, which run one at a time. The last tests cover name matching, the speed lookup
 * table and move scaling without connecting.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GarreTra.Toys;
using GarreTra.Toys.Platforms;
using Plugin.BLE;
using Xamarin.Essentials;
using Xunit;
using static GarreTra.Tests.TestSupport;

namespace GarreTra.Tests
{
    /// <summary>
    /// Joins the named xUnit collection, so these tests share its fixture and never overlap the
    /// collection's other tests.
    /// </summary>
    [Collection(AppCollection.Name)]
    public class ToysTests
    {
        [Fact]
        public async Task Piston_moves_map_into_the_user_range_and_invert_where_the_toy_is_inverted()
        {
            // The saved stroking range, as the settings page stores it.
            Preferences.Set("KiirooKeon.UserRange.Lower", 0.2);
            // With a lower bound of 0.2 and an upper bound of 0.6, a target of 1 maps to 0.6.
            Preferences.Set("KiirooKeon.UserRange.Upper", 0.6);
            var (keon, keonDevice) = await ConnectAsync<KiirooKeon>("KEON");
            var (onyx, onyxDevice) = await ConnectAsync<KiirooOnyx2Plus>("Onyx+");
            try
            {
                // 0..1 becomes 0.2..0.6: a distance of 0.4 in 112 ms is 280 ms per stroke, full speed.
                await keon.BeginMoveAsync(Move(0, 0, 112, 1), 1);
                // The last byte 0x3C is 60, the mapped target 0.6 on the same 0..100 scale as the
                // Onyx+ value of 75.
                Assert.Equal("03 00 64 3C", Hex(keonDevice.Writes.Last().Data));

                // Onyx+ is inverted: 0.25 goes to 75; its speed boost is clamped at full speed.
                await onyx.BeginMoveAsync(Move(0, 0, 50, 0.25), 1);
                Assert.Equal("03 00 64 4B", Hex(onyxDevice.Writes.Last().Data));
            }
            finally
            {
                // Removing both keys in finally means later Keon tests read the default range even
                // if an assertion here fails.
                Preferences.Remove("KiirooKeon.UserRange.Lower");
                Preferences.Remove("KiirooKeon.UserRange.Upper");
                // ReleaseAsync removes the peripheral from the simulator before disconnecting the
                // toy.
                await ReleaseAsync(keon, keonDevice);
                await ReleaseAsync(onyx, onyxDevice);
            }
        }

        [Fact]
        public async Task Launch_is_activated_on_connect_and_sends_position_before_speed()
        {
            var (launch, device) = await ConnectAsync<KiirooLaunch>("Launch");
            try
            {
                // The first write after connecting goes to the command characteristic; the move
                // writes come after it.
                Assert.Equal(KiirooLaunch.CommandGuid, device.Writes[0].Characteristic);
                Assert.Equal("00", Hex(device.Writes[0].Data));

                await launch.BeginMoveAsync(Move(0, 0, 100, 0.5), 1);
                // Two bytes in one write, position first and speed second, as the test name
                // requires.
                Assert.Equal("31 63", Hex(device.Writes.Last().Data));
            }
            finally
            {
                await ReleaseAsync(launch, device);
            }
        }

        [Fact]
        public async Task PowerBlow_vacuums_on_the_up_stroke_pulses_the_solenoid_otherwise_and_skips_short_moves()
        {
            // The service GUID is passed so the peripheral exposes the service the PowerBlow looks
            // for.
            var (blow, device) = await ConnectAsync<KiirooPowerBlow>("PowerBlow", KiirooPowerBlow.ServiceGuid);
            try
            {
                await blow.BeginMoveAsync(Move(0, 0, 500, 1), 1);
                Assert.Equal((KiirooPowerBlow.VacuumGuid, "FF 0A"), (device.Writes.Last().Characteristic, Hex(device.Writes.Last().Data)));

                // Moving from 1 down to 0 is not an up stroke, so the solenoid characteristic is
                // written instead of the vacuum one.
                await blow.BeginMoveAsync(Move(0, 1, 330, 0), 1);
                Assert.Equal((KiirooPowerBlow.SolenoidGuid, "FF 06"), (device.Writes.Last().Characteristic, Hex(device.Writes.Last().Data)));

                var count = device.Writes.Count;
                // This move has the same distance as the first one but takes 100 ms instead of
                // 500, so it is too short and nothing is written.
                await blow.BeginMoveAsync(Move(0, 0, 100, 1), 1);
                Assert.Equal(count, device.Writes.Count);
            }
            finally
            {
                await ReleaseAsync(blow, device);
            }
        }

        [Fact]
        public async Task Vibration_and_rotation_bytes()
        {
            var (solo, soloDevice) = await ConnectAsync<KiirooSoloInteractive>("Pulse Interactive");
            var (gush, gushDevice) = await ConnectAsync<LovenseGush>("LVS-Gush42");
            var (cyclone, cycloneDevice) = await ConnectAsync<VorzeCycloneSa>("CycSA");
            try
            {
                // SOLO: sine-shaped, levels 0..9 rounded up.
                await solo.VibrateAsync(0.5);
                Assert.Equal("02 02 07", Hex(soloDevice.Writes.Last().Data));
                // Rounding up keeps a tiny 0.01 from falling to level 0, so the toy still
                // vibrates.
                await solo.VibrateAsync(0.01);
                Assert.Equal("02 02 01", Hex(soloDevice.Writes.Last().Data));

                await gush.VibrateAsync(0.5);
                Assert.Equal("Vibrate:10;", Encoding.ASCII.GetString(gushDevice.Writes.Last().Data));

                await cyclone.RotateAsync(0.5);
                Assert.Equal("01 01 B2", Hex(cycloneDevice.Writes.Last().Data));
                // A negative rotation gives a different last byte from a positive one.
                await cyclone.RotateAsync(-0.25);
                Assert.Equal("01 01 19", Hex(cycloneDevice.Writes.Last().Data));
            }
            finally
            {
                await ReleaseAsync(solo, soloDevice);
                await ReleaseAsync(gush, gushDevice);
                await ReleaseAsync(cyclone, cycloneDevice);
            }
        }

        [Fact]
        public void Toys_accept_only_their_advertised_names()
        {
            // Each name pairs with the assertion at the same index below; "LVS-T01" is checked
            // against two Lovense classes.
            var names = new[] { "Keon R2", "KEON2", "LVS-T01", "PowerBlow-2", "Rey", "LVS-Edge9" };
            // These peripherals are only read by CanConnect and never connected.
            var devices = names.Select(n => BleSimulator.AddSilentPeripheral(n)).ToArray();
            try
            {
                Assert.True(new KiirooKeon().CanConnect(devices[0]));
                Assert.False(new KiirooKeon().CanConnect(devices[1]));
                Assert.True(new LovenseCalor().CanConnect(devices[2]));
                Assert.False(new LovenseEdge().CanConnect(devices[2]));
                Assert.True(new KiirooPowerBlow().CanConnect(devices[3]));
                Assert.True(new KiirooOnyx2Plus().CanConnect(devices[4]));
                Assert.False(new KiirooLaunch().CanConnect(devices[5]));
            }
            finally
            {
                foreach (var device in devices)
                    BleSimulator.RemovePeripheral(device);
            }
        }

        [Fact]
        public void Speed_table_interpolates_between_entries_and_clamps_at_its_ends()
        {
            // 200 ms lies halfway between 100 and 300 ms, so linear interpolation gives 1.0 - 0.5
            // × 0.5 = 0.75. Durations outside the table take the speed of the nearest end.
            var table = new SpeedLookupTable((TimeSpan.FromMilliseconds(100), 1.0), (TimeSpan.FromMilliseconds(300), 0.5));

            Assert.Equal(0.75, table.LookupSpeed(TimeSpan.FromMilliseconds(200)), 6);
            Assert.Equal(1.0, table.LookupSpeed(TimeSpan.FromMilliseconds(50)));
            Assert.Equal(0.5, table.LookupSpeed(TimeSpan.FromSeconds(2)));
            // A move from 0.5 to 0.5 covers no distance, so the predicted speed is 0.
            Assert.Equal(0, table.PredictSpeed(Move(0, 0.5, 100, 0.5), 1));
        }

        [Fact]
        public void Edging_scales_a_move_from_its_start()
        {
            // The start stays at 0.2, and the end becomes 0.2 + (0.8 - 0.2) × 0.5 = 0.5.
            var scaled = Move(0, 0.2, 400, 0.8) * 0.5;

            Assert.Equal(Move(0, 0.2, 400, 0.5), scaled);
        }

        /// <summary>
        /// The delta is the later position minus the earlier one.
        /// </summary>
        internal static TimedPositionDelta Move(int fromMs, double from, int toMs, double to)
            => new TimedPosition(TimeSpan.FromMilliseconds(toMs), to) - new TimedPosition(TimeSpan.FromMilliseconds(fromMs), from);
    }
}
