using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;

namespace DortaLia
{
    /// <summary>
    /// Each lookup fills read-only string properties from one service's XML response; properties
    /// stay null until a response containing the matching element has been parsed.
    /// </summary>
    public class GarmeTia
    {
        /// <summary>
        /// Template name sent to Geobytes in the query string; it selects the XML layout listed
        /// below.
        /// </summary>
        private string strTemplateFileName = "xml.txt";

        // Element names from Geobytes XML template "XML.TXT":
        // <IP>
        // <countryid> 
        // <country/> 
        // <fips/> 
        // <iso2/> 
        // <iso3/> 
        // <ison/> 
        // <internet/> 
        // <comment/> 
        // <regionid> 
        // <region/> 
        // <code/> 
        // <adm/> 
        // <cityid> 
        // <city/> 
        // <latitude/> 
        // <longitude/> 
        // <timezone/> 
        // <dmaid/> 
        // <dma/> 
        // <market/> 
        // <certainty/> 
        // </locationcode> 
        // </ipaddress>

        //Elements from site http://ws.cdyne.com/ip2geo/ip2geo.asmx
        // <IP>
        // <CountryId>
        // <Country>
        // <Fips>
        // <Iso2>
        // <Iso3>
        // <Ison>
        // <internet>
        // <Comment>
        // <RegionId>
        // <Region>
        // <Code>
        // <Adm>
        // <CityId>
        // <City>
        // <Latitude>
        // <Longitude>
        // <TimeZone>
        // <DmaId>
        // <Dma>
        // <Market>
        // <Certainty>
        // <LocationCode>
        // <IPAddress>
        // <StateProvince>
        // <AreaCode>

        #region "Properties" 
        // Read-only properties

        // Geobytes
        private string strIP;
        public string IP
        {
            get { return strIP; }
        }

        // Geobytes & Cdyne
        private string strCountryID;
        public string CountryID
        {
            get { return strCountryID; }
        }

        // Geobytes & Cdyne
        private string strCountry;
        public string Country
        {
            get { return strCountry; }
        }

        // Geobytes & Cdyne
        private string strFips;
        public string Fips
        {
            get { return strFips; }
        }

        // Geobytes & Cdyne
        private string strIso2;
        public string Iso2
        {
            get { return strIso2; }
        }

        // Geobytes & Cdyne
        private string strIso3;
        public string Iso3
        {
            get { return strIso3; }
        }

        // Geobytes & Cdyne
        private string strIson;
        public string Ison
        {
            get { return strIson; }
        }

        // Geobytes & Cdyne
        private string strInternet;
        public string Internet
        {
            get { return strInternet; }
        }

        // Geobytes & Cdyne
        private string strComment;
        public string Comment
        {
            get { return strComment; }
        }

        // Geobytes & Cdyne
        private string strRegionID;
        public string RegionID
        {
            get { return strRegionID; }
        }

        // Geobytes & Cdyne
        private string strRegion;
        public string Region
        {
            get { return strRegion; }
        }

        // Geobytes & Cdyne
        private string strCode;
        public string Code
        {
            get { return strCode; }
        }

        // Geobytes & Cdyne
        private string strAdm;
        public string Adm
        {
            get { return strAdm; }
        }

        // Geobytes & Cdyne
        private string strCityID;
        public string CityID
        {
            get { return strCityID; }
        }

        // Geobytes & Cdyne
        private string strCity;
        public string City
        {
            get { return strCity; }
        }

        // Geobytes & Cdyne
        private string strLatitude;
        public string Latitude
        {
            get { return strLatitude; }
        }

        // Geobytes & Cdyne
        private string strLongitude;
        public string Longitude
        {
            get { return strLongitude; }
        }

        // Geobytes & Cdyne
        private string strTimeZone;
        public string TimeZone
        {
            get { return strTimeZone; }
        }

        // Geobytes
        private string strDmaID;
        public string DmaID
        {
            get { return strDmaID; }
        }
        
        // Geobytes
        private string strDma;
        public string Dma
        {
            get { return strDma; }
        }

        // Geobytes & Cdyne
        private string strMarket;
        public string Market
        {
            get { return strMarket; }
        }

        // Geobytes & Cdyne
        private string strCertainty;
        public string Certainty
        {
            get { return strCertainty; }
        }

        // Geobytes
        private string strLocationCode;
        public string LocationCode
        {
            get { return strLocationCode; }
        }

        // Geobytes
        private string strIPAddress;
        public string IPAddress
        {
            get { return strIPAddress; }
        }

        // Cdyne
        private string strStateProvince;
        public string StateProvince
        {
            get { return strStateProvince; }
        }
        
        // Cdyne
        private string strAreaCode;
        public string AreaCode
        {
            get { return strAreaCode; }
        }

        #endregion

        #region "Lookup IP methods"
        /// <summary>
        /// Lookup a custom IP - Must call specific server or server will error
        /// </summary>
        /// <param name="ipAddress">IP Address to lookup</param>
        /// <param name="serverType">Geobytes or Cdyne</param>
        /// <returns>Returns true/false if successful & populates Properties</returns>
        public bool LookupCustomIP(string ipAddress, ServerTypes serverType)
        {
            string strURL;
            byte[] bXMLResults;

            bool bReturnValue;
            try
            {
                // Test that there is an active Internet connection
                Dns.GetHostEntry("www.google.com");

                // Build the lookup URL for the selected server
                strURL = "";
                // Any other enum value leaves strURL empty, and DownloadData then throws, so the
                // method returns false.
                switch (serverType)
                {
                    // Geobytes XML format
                    case ServerTypes.Geobytes:
                        // ipAddress is concatenated without encoding, so characters such as & or
                        // spaces change the query string; ValidateIPAddress can be used beforehand
                        // to restrict input to dotted IPv4.
                        strURL = "http://www.geobytes.com/IpLocator.htm?GetLocation&template=" + strTemplateFileName + "&IpAddress=" + ipAddress;
                        break;
                    // Cdyne XML format
                    case ServerTypes.Cdyne:
                        // The Cdyne request passes licenseKey=0 in the query string.
                        strURL = "http://ws.cdyne.com/ip2geo/ip2geo.asmx/ResolveIP?ipAddress=" + ipAddress + "&licenseKey=0";
                        break;
                }
                
                using WebClient wXMLResult = new WebClient();
                // DownloadData throws WebException on network or HTTP errors; the catch maps every
                // exception to a false return.
                bXMLResults = wXMLResult.DownloadData(strURL);

                // Process XML results and populate properties
                bReturnValue = processXMLResult(bXMLResults);
            }
            catch(Exception ex)
            {
                // Internet connection not detected or
                // server changed or unavailable - return null properties
                bReturnValue = false;
            }
            // False covers a failed DNS check, a download error and unparsable XML alike;
            // properties keep whatever values they held before.
            return bReturnValue;
        }

        /// <summary>
        /// Lookup the calling computers IP
        /// </summary>
        /// <returns>Returns true/false if successful & populates properties</returns>
        public bool LookupCurrentIP()
        {
            // Without an IpAddress parameter the Geobytes server locates the address the request
            // comes from, i.e. this machine's public IP as seen by the server.
            try
            {
                // Call Geobytes server to return current users IP location
                string strURL = "http://www.geobytes.com/IpLocator.htm?GetLocation&template=" + strTemplateFileName;
                // No Internet check is made first here, unlike LookupCustomIP; failures surface as
                // exceptions from DownloadData.
                using WebClient wXMLResult = new WebClient();
                byte[] bXMLResults = wXMLResult.DownloadData(strURL);

                // Process XML results and populate properties
                return processXMLResult(bXMLResults);
            }
            catch(Exception ex)
            {
                // Internet connection not detected or
                // Geobytes server changed or unavailable - return null properties
                return false;
            }
        }
        #endregion

        //Constants to pick xml return format
        public enum ServerTypes
        {
            /// <summary>
            /// Explicit values start at 1, so default(ServerTypes) is 0 and matches no case in
            /// LookupCustomIP.
            /// </summary>
            Geobytes = 1,
            Cdyne = 2
        }

        /// <summary>
        /// Parse the XML result returned from server into properties
        /// </summary>
        /// <param name="bXMLResults">XML result from server lookup</param>
        /// <returns>Returns true/false if successful & populates properties.</returns>
        private bool processXMLResult(byte[] bXMLResults)
        {
            try
            {
                // Instantiate XML parser and convert the XML result
                XmlDocument oXMLResult = new XmlDocument();
                // A null resolver stops LoadXml from fetching external DTDs or entities referenced
                // by the downloaded response.
                oXMLResult.XmlResolver = null;
                string strXMLResult;
                // Encoding.Default is the machine's ANSI code page, so non-ASCII place names
                // decode according to the local system rather than any encoding the response
                // declares.
                strXMLResult = System.Text.Encoding.Default.GetString(bXMLResults);
                oXMLResult.LoadXml(strXMLResult);

                // Get document element
                XmlNode oElementRoot = oXMLResult.DocumentElement;

                // This code will pass all XML child nodes properties
                if(oElementRoot.HasChildNodes)
                {
                    // Only direct children of the document element are read; any value nested one
                    // level deeper is never assigned to a property.
                    for(int i=0;i<oElementRoot.ChildNodes.Count; i++)
                    {
                        // Determine if the XML node is will have a valid name and value
                        if(oElementRoot.ChildNodes[i].NodeType == XmlNodeType.Element)
                        {
                            // Select property to populate
                            switch(oElementRoot.ChildNodes[i].Name)
                            {
                                // Geobytes
                                case "IP":
                                    // Fields are only ever overwritten, never cleared, so values
                                    // from an earlier lookup remain when a later response omits
                                    // that element or the lookup fails.
                                    strIP = oElementRoot.ChildNodes[i].InnerText;
                                    break;

                                // Geobytes & Cdyne
                                case "countryid":
                                case "CountryId":
                                    strCountryID = oElementRoot.ChildNodes[i].InnerText;
                                    break;
                                case "country":
                                case "Country":
                                    strCountry = oElementRoot.ChildNodes[i].InnerText;
                                    break;
                                case "fips":
                                case "Fips":
                                    strFips = oElementRoot.ChildNodes[i].InnerText;
                                    break;
                                case "iso2":
                                case "Iso2":
                                    strIso2 = oElementRoot.ChildNodes[i].InnerText;
                                    break;
                                case "iso3":
                                case "Iso3":
                                    strIso3 = oElementRoot.ChildNodes[i].InnerText;
                                    break;
                                case "ison":
                                case "Ison":
                                    strIson = oElementRoot.ChildNodes[i].InnerText;
                                    break;
                                case "internet":
                                    strInternet = oElementRoot.ChildNodes[i].InnerText;
                                    break;
                                case "comment":
                                case "Comment":
                                    strComment = oElementRoot.ChildNodes[i].InnerText;
                                    break;

                                // Geobytes & Cdyne
                                case "regionid":
                                case "RegionId":
                                    strRegionID = oElementRoot.ChildNodes[i].InnerText;
                                    break;
                                case "region":
                                case "Region":
                                    strRegion = oElementRoot.ChildNodes[i].InnerText;
                                    break;
                                case "code":
                                case "Code":
                                    strCode = oElementRoot.ChildNodes[i].InnerText;
                                    break;
                                case "adm":
                                case "Adm":
                                    strAdm = oElementRoot.ChildNodes[i].InnerText;
                                    break;

                                // Geobytes & Cdyne
                                case "cityid":
                                case "CityId":
                                    strCityID = oElementRoot.ChildNodes[i].InnerText;
                                    break;
                                case "city":
                                case "City":
                                    strCity = oElementRoot.ChildNodes[i].InnerText;
                                    break;
                                case "latitude":
                                case "Latitude":
                                    strLatitude = oElementRoot.ChildNodes[i].InnerText;
                                    break;
                                case "longitude":
                                case "Longitude":
                                    strLongitude = oElementRoot.ChildNodes[i].InnerText;
                                    break;
                                case "timezone":
                                case "TimeZone":
                                    strTimeZone = oElementRoot.ChildNodes[i].InnerText;
                                    break;

                                // Geobytes
                                case "dmaid":
                                    strDmaID = oElementRoot.ChildNodes[i].InnerText;
                                    break;
                                case "dma":
                                    strDma = oElementRoot.ChildNodes[i].InnerText;
                                    break;

                                // Geobytes & Cdyne
                                case "market":
                                case "Market":
                                    strMarket = oElementRoot.ChildNodes[i].InnerText;
                                    break;
                                case "certainty":
                                case "Certainty":
                                    strCertainty = oElementRoot.ChildNodes[i].InnerText;
                                    break;
                                case "locationcode":
                                    strLocationCode = oElementRoot.ChildNodes[i].InnerText;
                                    break;
                                case "ipaddress":
                                    strIPAddress = oElementRoot.ChildNodes[i].InnerText;
                                    break;

                                // Cdyne
                                case "StateProvince":
                                    strStateProvince = oElementRoot.ChildNodes[i].InnerText;
                                    break;
                                case "AreaCode":
                                    strAreaCode = oElementRoot.ChildNodes[i].InnerText;
                                    break;
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // XML result could not be processed, or server changed or unavailable
                // return null properties
                return false;
            }
            // True only means the XML parsed; it says nothing about how many properties were
            // filled.
            return true;
        }


        #region "Get Current IP Address Method"
        // Leave function public to be called without creating a new class.
        /// <summary>
        /// Get current computers IP Address
        /// </summary>
        /// <returns>Returns current computers IP Address</returns>
        public static string GetCurrentIP()
        {
            using WebClient client = new WebClient();
            try
            {
                string ret = client.DownloadString("http://checkip.dyndns.org/");
                // The offset of 20 is the length of "Current IP Address:" (19) plus the following
                // space. When the marker is absent IndexOf gives -1, so first becomes 19 and the
                // test below returns an empty string.
                int first = ret.IndexOf("Current IP Address:") + 20;
                int last = 0;
                if (first >= 20)
                {
                    last = ret.IndexOf("</body>", first);
                    // Length is last - first; if "</body>" is not found after first, last is -1
                    // and Substring throws, which the catch turns into an empty string.
                    ret = ret.Substring(first, last - first);
                    return ret;
                }
                else
                {
                    return "";
                }
            }
            catch(Exception ex)
            {
                // Server changed or unavailable so return empty string for IP.
                return "";
            }
        }
        #endregion

        #region "Validate IP Address format Method (True or False)"
        /// <summary>
        /// Check IP Address format for validity
        /// </summary>
        /// <param name="strIPAddress">IP Address to check</param>
        /// <returns>Returns true/false if proper format</returns>
        public static bool ValidateIPAddress(string strIPAddress)
        {
            // ^                 # Start of string
            // (?:               # Try to match the following:
            //     (?:           # Start a new group (1)
            //         25[0-5]   # Match 250-255
            //      |            # or
            //         2[0-4]\d  # Match 200-249
            //      |            # or
            //         [01]\d\d  # Match 000-199
            //      |            # or
            //         \d?\d     # Match 0-99
            //     )             # End of first group
            //     (?(?=\.?\d)\.) # If followed by an optional dot and a digit, match a dot
            // ){4}              # End of "try" group. Repeat exactly 4 times.
            // $                 # End of string

            string pattern = @"^(?:(?:25[0-5]|2[0-4]\d|[01]\d\d|\d?\d)(?(?=\.?\d)\.)){4}$";
            // strIPAddress must not be null; Regex.IsMatch throws ArgumentNullException on null
            // input, which is not caught.
            if(!Regex.IsMatch(strIPAddress, pattern))
            {
                // Not correct format
                return false;
            }
            else
            {
                return true;
            }
        }
        #endregion
    }
}
