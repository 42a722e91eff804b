// Stand-in for Android.OS.Bundle: string values by key, in the order put (GarreTra only puts strings).
using System.Collections.Generic;
using System.Linq;

namespace Android.OS
{
    public sealed class Bundle
    {
        private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();

        public void PutString(string key, string value)
        {
            values.RemoveAll(pair => pair.Key == key);
            values.Add(new KeyValuePair<string, string>(key, value));
        }

        public string GetString(string key) => values.FirstOrDefault(pair => pair.Key == key).Value;

        public override string ToString() => "Bundle[{" + string.Join(", ", values.Select(pair => $"{pair.Key}={pair.Value}")) + "}]";
    }
}
