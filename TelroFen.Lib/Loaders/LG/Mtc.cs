/*
 * Holds an IDU model to CRC mapping with its loaded map path and a LATS record. Empty is one
 * shared instance with an empty map and null path and LATS.
 */
using System.Collections.Generic;
using TelroFen.Lib.Exceptions;

namespace TelroFen.Lib.Loaders.LG
{
    public class Mtc
    {
        public static readonly Mtc Empty = new()
        {
            IDUModelToCRCMapping = new(),
            LoadedMTCMapPath = null,
            LATS = null
        };

        public Dictionary<string, string> IDUModelToCRCMapping { get; set; }
        public string LoadedMTCMapPath { get; set; }
        public LATS LATS { get; set; }

    }
}
