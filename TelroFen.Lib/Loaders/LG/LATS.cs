/*
 * Plain holder for a site's name, address, date text, source file path and devices. FilePath
 * starts as an empty string.
 */
using System.Collections.Generic;

namespace TelroFen.Lib.Loaders.LG
{
    public class LATS
    {
        public string FilePath { get; set; } = "";
        public string SiteName { get; set; }
        public string SiteAddress { get; set; }
        public string Date { get; set; }
        public IEnumerable<Device> Devices { get; set; }
    }
}
