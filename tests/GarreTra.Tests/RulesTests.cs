/*
 * Tests the app's pure rules without a device or a toy. It checks how a funscript is read, sorted,
 * inverted and interpolated, how bad or empty script JSON is handled, how the player's cipher is
 * decrypted, and how settings load, clamp and save through Preferences. Each settings test writes
 * its own keys first and removes them in finally, so no value leaks to another test.
 */
using System;
using GarreTra.Player;
using GarreTra.Tools;
using GarreTra.User;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xunit;

namespace GarreTra.Tests
{
    public class RulesTests
    {
        [Fact]
        public void Funscript_is_read_sorted_and_inverted_and_interpolated()
        {
            // The actions come out of order and with the inverted flag. After reading, they are
            // sorted by time and the positions turn from 0–100 into 0–1 flipped: 100 at 0 ms
            // becomes 0, and 0 at 1000 ms becomes 1.
            var script = Funscript.Deserialize("wave", "{\"inverted\":true,\"actions\":[{\"at\":1000,\"pos\":0},{\"at\":0,\"pos\":100}]}");

            Assert.Equal(TimeSpan.FromSeconds(1), script.Duration);
            Assert.Equal(0, script.Actions[0].Position);
            Assert.Equal(1, script.Actions[1].Position);

            // At 400 ms, between the actions at 0 and 1000 ms, the previous and target are both
            // index 0 and the next is index 1.
            var (previous, target, next, previousIndex, targetIndex, nextIndex) = script.FindClosestPoints(TimeSpan.FromMilliseconds(400));
            Assert.Equal((0, 0, 1), (previousIndex, targetIndex, nextIndex));
            Assert.Equal(script.Actions[1], next);

            // Cosine easing gives (1 − cos(π·t)) / 2 of the way from 0 to 1: t = 0.5 gives 0.5,
            // and t = 0.25 gives (1 − 0.7071) / 2 = 0.1464.
            Assert.Equal(0.5, script.CosineInterpolatePosition(TimeSpan.FromMilliseconds(500)), 6);
            Assert.Equal(0.1464, script.CosineInterpolatePosition(TimeSpan.FromMilliseconds(250)), 4);
            // Moving 0 to 1 over one second gives a speed of 1.0. Past the last action, at 2 s,
            // there is nothing to move toward, so the speed is 0.
            Assert.Equal(1.0, script.InterpolateSpeed(TimeSpan.FromMilliseconds(500)), 6);
            Assert.Equal(0, script.InterpolateSpeed(TimeSpan.FromSeconds(2)));
        }

        [Fact]
        public void Funscript_without_actions_is_null_and_broken_json_throws()
        {
            // A script with no actions reads as null rather than as an empty script, while JSON
            // cut off mid-value throws.
            Assert.Null(Funscript.Deserialize("empty", "{}"));
            Assert.ThrowsAny<JsonException>(() => Funscript.Deserialize("broken", "{\"actions\":[{\"at\":"));
            Assert.True(Funscript.Invalid("bad").IsInvalid);
        }

        [Fact]
        public void Decrypt_reads_the_players_cipher()
        {
            const string cipher = "AAECAwQFBgcICQoLDA0OD1SPs34TWo414BsB4LqDg71+JjxUowbG0/lcmr8jA9lhnBFnYyNlhNs0pWBNzwWKq+x++SUOa7e5t2PawwnZXxA=";

            // The assertion fixes the plaintext that this cipher and key must produce.
            Assert.Equal("{\"actions\":[{\"at\":0,\"pos\":0},{\"at\":500,\"pos\":100}]}", cipher.Decrypt("garretra-key"));
        }

        [Fact]
        public void Settings_load_clamped_and_drop_a_value_of_another_type()
        {
            // 150 is stored outside the 0–100 range, and a string is stored under a key that an
            // integer setting will read.
            Preferences.Set("Tests.Range", 150);
            Preferences.Set("Tests.Wrong", "text");
            try
            {
                Assert.Equal(100, new RangeIntegerSetting("Tests.Range", "Range", string.Empty, 10, 0, 100).Value);
                // The stored string is not an integer, so the setting falls back to its default of
                // 7 and deletes the key. For that reason only Tests.Range needs removing in
                // finally.
                Assert.Equal(7, new IntegerSetting("Tests.Wrong", "Wrong", string.Empty, 7).Value);
                Assert.False(Preferences.ContainsKey("Tests.Wrong"));
            }
            finally
            {
                Preferences.Remove("Tests.Range");
            }
        }

        [Fact]
        public void Settings_keep_what_is_assigned_or_saved_before_their_first_read_and_read_what_was_stored()
        {
            Preferences.Set("Tests.Toggle", true);
            Preferences.Set("Tests.Pair.Lower", 0.2);
            Preferences.Set("Tests.Pair.Upper", 0.6);
            Preferences.Set(nameof(Settings.ShowWebBrowser), false);
            try
            {
                var toggle = new ToggleSetting("Tests.Toggle", "Toggle", string.Empty, true);
                // An assignment made before the first read wins over the stored true.
                toggle.Value = false;
                Assert.False(toggle.Value);

                // Saving a pair that was never read writes back the stored 0.2 and 0.6, not its
                // defaults of 0 and 1.
                new LowerUpperDoubleSetting("Tests.Pair", "Pair", string.Empty, 0, 1).SaveValue();
                Assert.Equal((0.2, 0.6), (Preferences.Get("Tests.Pair.Lower", 0d), Preferences.Get("Tests.Pair.Upper", 0d)));
                // Setting only the upper value still loads the stored lower value of 0.2.
                var pair = new LowerUpperDoubleSetting("Tests.Pair", "Pair", string.Empty, 0, 1) { UpperValue = 0.9 };
                Assert.Equal((0.2, 0.9), (pair.LowerValue, pair.UpperValue));

                // A new Settings reads the false stored under ShowWebBrowser, so the stored value
                // is what the property returns.
                Assert.False(new Settings().ShowWebBrowser);
            }
            finally
            {
                Preferences.Remove("Tests.Toggle");
                Preferences.Remove("Tests.Pair.Lower");
                Preferences.Remove("Tests.Pair.Upper");
                Preferences.Remove(nameof(Settings.ShowWebBrowser));
            }
        }
    }
}
