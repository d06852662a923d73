using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace JaldaRel.Client.Licensing
{
    // MAC address of this computer: the first network interface with a hardware address, one that is up before one that is not.
    public static class FTNetInterfaces
    {
        public static byte[] MacAddress()
        {
            string ipAddress = null;
            return MacAddress(ref ipAddress);
        }

        public static byte[] MacAddress(ref string ipAddress)
        {
            NetworkInterface nic = null;
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.NetworkInterfaceType == NetworkInterfaceType.Loopback || !hasMac(item.GetPhysicalAddress().GetAddressBytes()))
                    continue;
                if (nic == null || (nic.OperationalStatus != OperationalStatus.Up && item.OperationalStatus == OperationalStatus.Up))
                    nic = item;
            }
            if (nic == null)
                return null;
            foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
            {
                if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    ipAddress = address.Address.ToString();
                    break;
                }
            }
            return nic.GetPhysicalAddress().GetAddressBytes();
        }

        // Returns id when one of this computer's interfaces has it, otherwise this computer's MAC address (null when there is none).
        public static byte[] CheckMacAddress(byte[] id)
        {
            if (id != null)
            {
                foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
                {
                    byte[] mac = item.GetPhysicalAddress().GetAddressBytes();
                    if (hasMac(mac) && Convert.ToBase64String(mac) == Convert.ToBase64String(id))
                        return mac;
                }
            }
            return MacAddress();
        }

        private static bool hasMac(byte[] mac)
        {
            foreach (byte b in mac)
            {
                if (b != 0)
                    return true;
            }
            return false;
        }
    }
}
