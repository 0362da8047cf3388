// Stand-in for the three web services DortaLia calls (the Geobytes and Cdyne locators and the
// checkip page), which can't be reached here: it answers them on port 80 by path, from the IPv4
// ranges in locations.csv. stubs/hosts.sh points the library's host names at this machine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace GeoServices
{
    /// <summary>
    /// Listens on port 80 from construction until it is disposed.
    /// </summary>
    public class GeoServer : IDisposable
    {
        // Element names that processXMLResult reads for Geobytes; IP and ipaddress hold the address
        private static readonly string[] strGeobytesNames = { "IP", "countryid", "country", "fips", "iso2", "iso3", "ison", "internet", "comment", "regionid", "region", "code", "adm", "cityid", "city", "latitude", "longitude", "timezone", "dmaid", "dma", "market", "certainty", "locationcode", "ipaddress" };

        // Element names of a Cdyne answer, as the library lists them, for the properties it fills for Cdyne
        private static readonly string[] strCdyneNames = { "CountryId", "Country", "Fips", "Iso2", "Iso3", "Ison", "internet", "Comment", "RegionId", "Region", "Code", "Adm", "CityId", "City", "Latitude", "Longitude", "TimeZone", "Market", "Certainty", "StateProvince", "AreaCode" };

        private readonly string[] strColumns;
        private readonly List<string[]> oRows;
        private readonly HttpListener oListener = new HttpListener();

        /// <summary>
        /// Start the stand-in
        /// </summary>
        /// <param name="args">No arguments are read</param>
        public static void Main(string[] args)
        {
            using (new GeoServer())
            {
                Console.WriteLine("GeoServices stand-in listening on port 80; Ctrl+C stops it.");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// Read locations.csv beside the program and start listening
        /// </summary>
        public GeoServer()
        {
            List<string> strLines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "locations.csv"))
                .Where(s => s.Trim() != "" && !s.StartsWith("#")).ToList();
            strColumns = strLines[0].Split(',');
            oRows = strLines.Skip(1).Select(s => s.Split(',')).ToList();

            oListener.Prefixes.Add("http://+:80/");
            oListener.Start();
            Task.Run(Listen);
        }

        public void Dispose()
        {
            oListener.Close();
        }

        #region "Answers"
        private async Task Listen()
        {
            while (true)
            {
                HttpListenerContext oContext;
                try
                {
                    oContext = await oListener.GetContextAsync();
                }
                catch (Exception)
                {
                    // The listener was closed
                    return;
                }
                Answer(oContext);
            }
        }

        private void Answer(HttpListenerContext oContext)
        {
            HttpListenerRequest oRequest = oContext.Request;
            IPAddress oRemote = oRequest.RemoteEndPoint.Address;
            string strRemote = (oRemote.IsIPv4MappedToIPv6 ? oRemote.MapToIPv4() : oRemote).ToString();
            string strBody = "";
            string strType = "text/xml; charset=utf-8";
            int iStatus;
            switch (oRequest.Url.AbsolutePath)
            {
                case "/":
                    iStatus = 200;
                    strType = "text/html; charset=utf-8";
                    strBody = "<html><head><title>Current IP Check</title></head><body>Current IP Address: " + strRemote + "</body></html>";
                    break;
                case "/IpLocator.htm":
                    iStatus = Locate(oRequest.QueryString["IpAddress"] ?? strRemote, strGeobytesNames, ref strBody);
                    break;
                case "/ip2geo/ip2geo.asmx/ResolveIP":
                    iStatus = Locate(oRequest.QueryString["ipAddress"], strCdyneNames, ref strBody);
                    break;
                default:
                    iStatus = 404;
                    break;
            }

            byte[] bBody = new UTF8Encoding(false).GetBytes(strBody);
            oContext.Response.StatusCode = iStatus;
            oContext.Response.ContentType = strType;
            oContext.Response.OutputStream.Write(bBody, 0, bBody.Length);
            oContext.Response.Close();
        }

        /// <summary>
        /// Find the row whose range holds the address and write one element per name from it
        /// </summary>
        /// <returns>200, 400 for an address that isn't dotted IPv4, or 404 for one in no row</returns>
        private int Locate(string strAddress, string[] strNames, ref string strXML)
        {
            string[] strParts = (strAddress ?? "").Split('.');
            if (strParts.Length != 4 || !strParts.All(s => byte.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
            {
                return 400;
            }
            uint iAddress = ToNumber(strAddress);
            string[] strRow = oRows.FirstOrDefault(r => ToNumber(r[0]) <= iAddress && iAddress <= ToNumber(r[1]));
            if (strRow == null)
            {
                return 404;
            }

            XElement oRoot = new XElement("Location");
            foreach (string strName in strNames)
            {
                bool bAddress = strName == "IP" || strName == "ipaddress";
                oRoot.Add(new XElement(strName, bAddress ? strAddress : strRow[Array.FindIndex(strColumns, c => c.Equals(strName, StringComparison.OrdinalIgnoreCase))]));
            }
            strXML = oRoot.ToString();
            return 200;
        }

        private static uint ToNumber(string strAddress)
        {
            return strAddress.Split('.').Aggregate(0u, (n, s) => n * 256 + uint.Parse(s, CultureInfo.InvariantCulture));
        }
        #endregion
    }
}
