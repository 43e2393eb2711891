/*
 * Gathers a snapshot of the local machine when constructed: host name, details of the network
 * interface Windows would route outbound IPv4 traffic through, installed memory in whole
 * gigabytes, and the OS product name from the registry. The constructor asks iphlpapi for the best
 * interface index and resolves it to a NetworkInterface with GetNetworkInterfaceByIndex. It then
 * copies that interface's data into get-only properties. Any failure in the network part is logged
 * and caught. Memory and OS name are still filled afterwards, so the network properties set before
 * the failure keep their values and the rest stay unset.
 */
using System;
using System.Net; // IPAddress
using System.Net.NetworkInformation; // NetworkInterface
using System.ComponentModel; // Win32Exception
using System.Collections.Generic; // List, Dictionary
using System.Linq; // ToList, SingleOrDefault, Select, Where
using System.Text.RegularExpressions; // Regex
using Microsoft.Win32; // RegistryKey
using Microsoft.VisualBasic.Devices; // ComputerInfo

namespace ZalneVan
{
    public class Computer
    {
        public Computer(string operation)
        {
            this.Operation = operation;

            this.Computername = System.Environment.GetEnvironmentVariable("COMPUTERNAME");
            try
            {
                // A fixed external IPv4 address serves only as a destination for route selection.
                // GetBestInterface wants the address as a DWORD in network byte order.
                // GetAddressBytes already yields network order, and ToUInt32 keeps that byte
                // layout in memory.
                IPAddress dummyIp = IPAddress.Parse("1.1.1.1");
                uint dummyIpAsInteger = BitConverter.ToUInt32(dummyIp.GetAddressBytes(), 0);

                uint ifIndex;
                int result = Win32ApiCalls.GetBestInterface(dummyIpAsInteger, out ifIndex);
                // A nonzero result is a Win32 error code. Win32Exception turns it into a readable
                // message, which the catch below logs.
                if (result != 0)
                {
                    throw new Win32Exception(result);
                }

                NetworkInterface bestInterface = GetNetworkInterfaceByIndex(ifIndex);

                NetIfName = bestInterface.Name;
                NetIfDescription = bestInterface.Description;
                NetIfType = bestInterface.NetworkInterfaceType.ToString();
                NetIfSpeed = bestInterface.Speed.ToString();
                NetIfDhcpEnabled = bestInterface.GetIPProperties().GetIPv4Properties().IsDhcpEnabled;

                string stringMac = bestInterface.GetPhysicalAddress().ToString();
                // PhysicalAddress.ToString yields hex digits with no separators, so "001A2B3C4D5E"
                // becomes "00:1A:2B:3C:4D:5E".
                NetIfMacAddress = Regex.Replace(stringMac, "(.{2})(.{2})(.{2})(.{2})(.{2})(.{2})", "$1:$2:$3:$4:$5:$6");
                // A suffix configured on the interface wins; otherwise the machine-wide domain
                // name is used.
                if (bestInterface.GetIPProperties().DnsSuffix != "")
                {
                    NetIfDnsSuffix = bestInterface.GetIPProperties().DnsSuffix;
                }
                else
                {
                    // Computer's DNS Suffix (FQDN = Hostname + Suffix)
                    NetIfDnsSuffix = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                }

                Dictionary<string, string> ipAddressStuff = new Dictionary<string, string>();
                // Computer IPv4 Address
                foreach (UnicastIPAddressInformation addr in bestInterface.GetIPProperties().UnicastAddresses.ToList())
                {
                    // Only the first IPv4 address is kept. The ContainsKey check stops a second
                    // IPv4 address from making Add throw on a duplicate key. Program later reads
                    // the "Address" key.
                    if (addr.Address.AddressFamily.ToString() == "InterNetwork" && !ipAddressStuff.ContainsKey("Address"))
                    {
                        ipAddressStuff.Add("Address", addr.Address.ToString());
                        ipAddressStuff.Add("Mask", addr.IPv4Mask.ToString());
                        ipAddressStuff.Add("DhcpLeaseLifetime", addr.DhcpLeaseLifetime.ToString());
                    }
                }
                NetIfIpAddresses = ipAddressStuff;

                // Computer IPv4 Gateway
                List<string> gateways = new List<string>();
                foreach (GatewayIPAddressInformation gateway in bestInterface.GetIPProperties().GatewayAddresses.ToList())
                {
                    // Gateways are filtered to IPv4, while the DNS and DHCP server lists below
                    // keep every address family.
                    if (gateway.Address.AddressFamily.ToString() == "InterNetwork")
                    {
                        gateways.Add(gateway.Address.ToString());
                    }
                }
                NetIfGateways = gateways;

                // Computer IP DNS Servers
                List<string> dnsServers = new List<string>();
                foreach (IPAddress dns in bestInterface.GetIPProperties().DnsAddresses)
                {
                    dnsServers.Add(dns.ToString());
                }
                NetIfDnsServers = dnsServers;

                // Computer IP DHCP Servers
                List<string> dhcpServers = new List<string>();
                foreach (IPAddress dhcp in bestInterface.GetIPProperties().DhcpServerAddresses)
                {
                    dhcpServers.Add(dhcp.ToString());
                }
                NetIfDhcpServers = dhcpServers;
            }
            catch (Exception e)
            {
                Logger.Log(string.Format("Exception caught: {0}", e));
            }

            // Computer Installed Physical Memory in GB
            double totalMemory = new ComputerInfo().TotalPhysicalMemory;
            // Divides bytes down to GiB and rounds to the nearest whole number. For example,
            // 17,054,400,000 bytes / 1024³ ≈ 15.88, which becomes 16. AwayFromZero only matters at
            // an exact .5.
            totalMemory = totalMemory / 1024 / 1024 / 1024;
            totalMemory = Math.Round(totalMemory, MidpointRounding.AwayFromZero);
            this.TotalPhysicalMemory = (int)totalMemory;

            // Computer OS Name
            this.OperatingSystem = RegistryHKLMGetString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName");
        }

        // Get Network Interface by Index
        static NetworkInterface GetNetworkInterfaceByIndex(uint index)
        {
            // Look for IPv4
            NetworkInterface ipv4Nic =
                NetworkInterface.GetAllNetworkInterfaces()
                    .Where(thisInterface => thisInterface.Supports(NetworkInterfaceComponent.IPv4))
                    .Select(thisInterface => new
                    {
                        thisInterface,
                        ipv4Properties = thisInterface.GetIPProperties().GetIPv4Properties()
                    })
                    .Where(s => s.ipv4Properties != null && s.ipv4Properties.Index == index)
                    .Select(s => s.thisInterface)
                    .SingleOrDefault();
            // Matching by IPv4 index is tried first, and IPv6 index only as a fallback.
            // SingleOrDefault gives null when nothing matches and throws if two interfaces share
            // the index, so the method returns null when neither family matches.
            if (ipv4Nic != null) return ipv4Nic;
            else
            {
                // Look for IPv6
                NetworkInterface ipv6Nic =
                    NetworkInterface.GetAllNetworkInterfaces()
                        .Where(thisInterface => thisInterface.Supports(NetworkInterfaceComponent.IPv6))
                        .Select(thisInterface => new
                        {
                            thisInterface,
                            ipv6Properties = thisInterface.GetIPProperties().GetIPv6Properties()
                        })
                        .Where(s => s.ipv6Properties != null && s.ipv6Properties.Index == index)
                        .Select(s => s.thisInterface)
                        .SingleOrDefault();
                return ipv6Nic;
            }
        }

        /// <summary>
        /// Reads a string value under HKLM. A missing key or any exception, including a non-string
        /// value failing the cast, gives "". A missing value name gives null from GetValue.
        /// </summary>
        private static string RegistryHKLMGetString(string path, string key)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (rk == null) return "";
                    return (string)rk.GetValue(key);
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Every property is set once, in the constructor. These properties are what
        /// JavaScriptSerializer writes into the posted report.
        /// </summary>
        public string Operation { get; }
        public string Computername { get; }
        public string NetIfName { get; }
        public string NetIfDescription { get; }
        public string NetIfType { get; }
        public string NetIfSpeed { get; }
        public string NetIfMacAddress { get; }
        public string NetIfDnsSuffix { get; }
        public bool NetIfDhcpEnabled { get; }
        public Dictionary<string, string> NetIfIpAddresses { get; }
        public List<string> NetIfGateways { get; }
        public List<string> NetIfDnsServers { get; }
        public List<string> NetIfDhcpServers { get; }
        public int TotalPhysicalMemory { get; }
        public string OperatingSystem { get; }
    }
}
