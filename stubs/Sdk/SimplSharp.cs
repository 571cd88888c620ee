// Stand-in for the home control system's SDK (Crestron.SimplSharp): console, error log and
// Ethernet helpers, answered from this machine.
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message) { Console.WriteLine(message); }

        // The control system's own console. Only the firmware's reply to "uptime" is known here:
        // it is taken from the CONTROL_SYSTEM_UPTIME setting, and nothing is answered when it is unset.
        public static bool SendControlSystemCommand(string command, ref string reply)
        {
            var answer = command == "uptime" ? Environment.GetEnvironmentVariable("CONTROL_SYSTEM_UPTIME") : null;
            if (string.IsNullOrEmpty(answer)) return false;
            reply = answer;
            return true;
        }
    }

    public static class ErrorLog
    {
        public static void Error(string message) { Console.Error.WriteLine(message); }
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET { GET_MAC_ADDRESS }

        // The MAC address of this machine's adapter number `adapter` (loopback left out, adapters that
        // are up first), dotted as on a controller.
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            var nics = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length == 6)
                .OrderBy(n => n.OperationalStatus != OperationalStatus.Up).ThenBy(n => n.Name).ToList();
            if (adapter < 0 || adapter >= nics.Count) return "";
            return string.Join(".", nics[adapter].GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
        }
    }
}
