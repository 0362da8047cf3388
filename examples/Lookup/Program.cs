/*
 * Looks up where an IPv4 address is and prints what was found. With no arguments it prints the
 * address GarmeTia.GetCurrentIP reports and looks that address up; otherwise it checks the first
 * argument and looks it up with the server named by the optional second one. After a successful
 * lookup, every GarmeTia property that is not null is printed. Exit codes are 0 for success, 1 for
 * an invalid address or a failed lookup, and 2 for an unknown server name.
 */
using System;
using System.Reflection;
using DortaLia;

namespace Lookup
{
    /// <summary>
    /// Locate this computer's address, or ADDRESS [geobytes|cdyne], and print what was found
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            GarmeTia oGarmeTia = new GarmeTia();
            bool bFound;
            if (args.Length == 0)
            {
                Console.WriteLine("Current IP: " + GarmeTia.GetCurrentIP());
                bFound = oGarmeTia.LookupCurrentIP();
            }
            else
            {
                if (!GarmeTia.ValidateIPAddress(args[0]))
                {
                    Console.Error.WriteLine(args[0] + " is not a valid IPv4 address.");
                    return 1;
                }
                // Geobytes is used when only an address is given. Parsing ignores case, so "cdyne"
                // and "CDYNE" both match.
                GarmeTia.ServerTypes oServer = GarmeTia.ServerTypes.Geobytes;
                if (args.Length > 1 && !Enum.TryParse(args[1], true, out oServer))
                {
                    Console.Error.WriteLine("Unknown server " + args[1] + ": use geobytes or cdyne.");
                    return 2;
                }
                bFound = oGarmeTia.LookupCustomIP(args[0], oServer);
            }

            if (!bFound)
            {
                Console.Error.WriteLine("The lookup failed.");
                return 1;
            }
            // GetProperties() returns public properties only. The null check skips any property
            // the chosen server left unset; in the tests, for example, IP stays null after a Cdyne
            // lookup.
            foreach (PropertyInfo oProperty in typeof(GarmeTia).GetProperties())
            {
                object oValue = oProperty.GetValue(oGarmeTia);
                if (oValue != null)
                {
                    Console.WriteLine(oProperty.Name + ": " + oValue);
                }
            }
            return 0;
        }
    }
}
