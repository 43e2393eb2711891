using System;
using System.Reflection; // Assembly
using System.Collections.Generic; // Dictionary

namespace ZalneVan
{
    public class Meta
    {
        public Meta()
        {
            string myVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string myFile = Assembly.GetEntryAssembly().Location.ToString();

            this.MyVersion = myVersion;
            this.MyFile = myFile;
        }

        public string MyVersion { get; }
        public string MyFile { get; }
        public string Token { get; set; }
    }
}
