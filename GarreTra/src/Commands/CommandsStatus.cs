/*
 * JSON body of one command message; ReturnToBase may be absent and stays false, while missing any
 * other flag makes deserialization fail.
 */
using Newtonsoft.Json;
using System;

namespace GarreTra.Commands
{
    [Serializable]
    public sealed class CommandsStatus
    {
        [JsonProperty]
        public bool ReturnToBase { get; set; }
        [JsonProperty(Required = Required.Always)]
        public bool ManualMode { get; set; }
        [JsonProperty(Required = Required.Always)]
        public bool EdgingMode { get; set; }
        [JsonProperty(Required = Required.Always)]
        public bool ScriptPaused { get; set; }
    }
}
