/*
 * Plain data holder for one archive's URL, SHA-256 text, byte size and a string-to-string entry
 * map.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace ValsaVioSetup.Tools
{
    internal sealed class MicrosoftRuntimeArchive
    {
        public string url { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
        /// <summary>
        /// Stays null until assigned, because no dictionary is created by default.
        /// </summary>
        public Dictionary<string, string> entries { get; set; }
    }
}
