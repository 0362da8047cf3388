/*
 * Tests GarmeTia against GeoServer on port 80. Through IClassFixture, xUnit creates one StandIn
 * for the whole class, so all tests share one server, which is disposed after the last test. The
 * tests check which properties each server fills from the locations.csv row holding the address,
 * the address reported for this machine, the address validation rules, and failed lookups that
 * return false. The last test releases port 80 to its own listener and then puts a new GeoServer
 * back into the fixture.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using DortaLia;
using GeoServices;
using Xunit;

namespace DortaLia.Tests
{
    /// <summary>
    /// Runs the stand-in web services for the tests; stubs/hosts.sh must have pointed the
    /// library's host names at this machine.
    /// </summary>
    public class StandIn : IDisposable
    {
        /// <summary>
        /// Public and writable so GetCurrentIP_PageWithoutMarker_GivesEmptyString can replace it.
        /// The constructor binds port 80, so it throws if the port is taken.
        /// </summary>
        public GeoServer oServer = new GeoServer();

        public void Dispose()
        {
            oServer.Dispose();
        }
    }

    public class GarmeTiaTests : IClassFixture<StandIn>
    {
        private readonly StandIn oStandIn;

        public GarmeTiaTests(StandIn oStandIn)
        {
            this.oStandIn = oStandIn;
        }

        #region "Jobs"
        [Fact]
        public void LookupCustomIP_Geobytes_FillsTheRowOfTheAddress()
        {
            GarmeTia oGarmeTia = new GarmeTia();

            Assert.True(oGarmeTia.LookupCustomIP("192.0.2.44", GarmeTia.ServerTypes.Geobytes));
            // GeoServer writes the queried address, not a row value, into both the IP and
            // ipaddress elements, so both properties equal the argument.
            Assert.Equal("192.0.2.44", oGarmeTia.IP);
            Assert.Equal("192.0.2.44", oGarmeTia.IPAddress);
            Assert.Equal("United States", oGarmeTia.Country);
            Assert.Equal("Seattle", oGarmeTia.City);
            Assert.Equal("-122.3321", oGarmeTia.Longitude);
            Assert.Equal("Seattle-Tacoma", oGarmeTia.Dma);
            Assert.Equal("USWASEAT", oGarmeTia.LocationCode);
            // StateProvince appears only among the Cdyne element names, so it stays null after a
            // Geobytes lookup.
            Assert.Null(oGarmeTia.StateProvince);
        }

        [Fact]
        public void LookupCustomIP_Cdyne_FillsTheRowOfTheAddress()
        {
            GarmeTia oGarmeTia = new GarmeTia();

            Assert.True(oGarmeTia.LookupCustomIP("203.0.113.9", GarmeTia.ServerTypes.Cdyne));
            Assert.Equal("Australia", oGarmeTia.Country);
            Assert.Equal("Sydney", oGarmeTia.City);
            Assert.Equal("New South Wales", oGarmeTia.StateProvince);
            Assert.Equal("02", oGarmeTia.AreaCode);
            Assert.Equal("-33.8688", oGarmeTia.Latitude);
            Assert.Equal("151.2093", oGarmeTia.Longitude);
            Assert.Equal("68", oGarmeTia.Certainty);
            // The two arrays pair up by position, so this compares thirteen property values at
            // once. For example, CountryID must be "15" and Market "Sydney"; adding or reordering
            // an entry shifts every pair after it.
            Assert.Equal(new[] { "15", "AS", "AU", "AUS", "36", "Documentation range", "9", "New South Wales", "NSW", "AS02", "1123", "+10:00", "Sydney" },
                new[] { oGarmeTia.CountryID, oGarmeTia.Fips, oGarmeTia.Iso2, oGarmeTia.Iso3, oGarmeTia.Ison, oGarmeTia.Comment, oGarmeTia.RegionID, oGarmeTia.Region, oGarmeTia.Code, oGarmeTia.Adm, oGarmeTia.CityID, oGarmeTia.TimeZone, oGarmeTia.Market });
            // The Cdyne answer has no IP element, so IP keeps its initial null.
            Assert.Null(oGarmeTia.IP);
        }

        [Fact]
        public void LookupCurrentIP_LocatesTheRequestingAddress()
        {
            GarmeTia oGarmeTia = new GarmeTia();

            Assert.True(oGarmeTia.LookupCurrentIP());
            // The requests come from this machine, so the expected address is loopback, and
            // locations.csv must have a row covering 127.0.0.1.
            Assert.Equal("127.0.0.1", oGarmeTia.IP);
            Assert.Equal("Loopback", oGarmeTia.Country);
            Assert.Equal("Localhost", oGarmeTia.City);
        }

        [Fact]
        public void GetCurrentIP_ReadsTheCheckipPage()
        {
            Assert.Equal("127.0.0.1", GarmeTia.GetCurrentIP());
        }

        [Theory]
        [InlineData("255.249.10.0", true)]
        [InlineData("192.168.001.010", true)]
        [InlineData("256.1.1.1", false)]
        [InlineData("1.2.3", false)]
        [InlineData("1.2.3.4.", false)]
        [InlineData("1.2.3.4.5", false)]
        [InlineData("1234", false)]
        [InlineData("a.b.c.d", false)]
        [InlineData("", false)]
        public void ValidateIPAddress_AcceptsDottedIPv4Only(string strText, bool bValid)
        {
            Assert.Equal(bValid, GarmeTia.ValidateIPAddress(strText));
        }
        #endregion

        #region "Error paths"
        [Fact]
        public void FailedLookups_ReturnFalseAndKeepEarlierValues()
        {
            GarmeTia oGarmeTia = new GarmeTia();
            Assert.True(oGarmeTia.LookupCustomIP("198.51.100.3", GarmeTia.ServerTypes.Cdyne));

            // The zero value of ServerTypes is expected to make the lookup fail.
            Assert.False(oGarmeTia.LookupCustomIP("192.0.2.44", default(GarmeTia.ServerTypes)));
            Assert.False(oGarmeTia.LookupCustomIP("10.1.2.3", GarmeTia.ServerTypes.Geobytes));
            Assert.Equal("Germany", oGarmeTia.Country);
            Assert.Equal("030", oGarmeTia.AreaCode);
        }

        [Fact]
        public void GetCurrentIP_PageWithoutMarker_GivesEmptyString()
        {
            // Another page takes port 80 while the stand-in is stopped
            oStandIn.oServer.Dispose();
            try
            {
                using (HttpListener oListener = new HttpListener())
                {
                    oListener.Prefixes.Add("http://+:80/");
                    oListener.Start();
                    // GetContext blocks until GetCurrentIP's request arrives; the task then
                    // answers that one request only.
                    Task.Run(() =>
                    {
                        HttpListenerContext oContext = oListener.GetContext();
                        // Unlike GeoServer's root page, this body has no "Current IP Address:"
                        // text. The test expects an empty string back rather than an exception.
                        byte[] bPage = Encoding.UTF8.GetBytes("<html><body>Service temporarily unavailable</body></html>");
                        oContext.Response.OutputStream.Write(bPage, 0, bPage.Length);
                        oContext.Response.Close();
                    });

                    Assert.Equal("", GarmeTia.GetCurrentIP());
                }
            }
            finally
            {
                // Runs even when the assertion fails, so later tests in the class still find a
                // GeoServer. By this point the using block has closed the temporary listener,
                // which frees port 80.
                oStandIn.oServer = new GeoServer();
            }
        }
        #endregion
    }
}
