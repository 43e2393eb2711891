/*
 * Holds the executing assembly's version and the entry executable's path. It also holds a settable
 * Token that Program fills in before the object is serialized into the report.
 */
using System;
using System.Reflection; // Assembly
using System.Collections.Generic; // Dictionary

namespace ZalneVan
{
    public class Meta
    {
        public Meta()
        {
            this.MyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            this.MyFile = Assembly.GetEntryAssembly().Location;
        }

        public string MyVersion { get; }
        public string MyFile { get; }
        public string Token { get; set; }
    }
}
