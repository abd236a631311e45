using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

namespace TalriZa
{
    class DriveData
    {
        public string Name, Label;
        public double TotalGB, FreeGB;
    }

    /// <summary>Systemwerte für Panel, Verlauf und Warnungen; wo nichts zu lesen ist, der Wert für „unbekannt“</summary>
    static class SysInfo
    {
        const string NtKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        /// <summary>Eigene Zähler für Panel (CpuLoad) und Verlauf (CpuSpot): jeder misst seit seinem letzten Aufruf.</summary>
        static PerformanceCounter panelCpu, spotCpu;

        static string Reg(string key, string name)
        {
            try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key)) return k == null ? null : Convert.ToString(k.GetValue(name)); }
            catch { return null; }
        }

        public static string WindowsName()
        {
            string n = Reg(NtKey, "ProductName");
            if (string.IsNullOrEmpty(n)) return Environment.OSVersion.VersionString;
            // Windows 11 meldet sich in der Registry weiter als „Windows 10“
            if (n.StartsWith("Windows 10") && Environment.OSVersion.Version.Build >= 22000) n = "Windows 11" + n.Substring(10);
            string dv = Reg(NtKey, "DisplayVersion");
            return string.IsNullOrEmpty(dv) ? n : n + " (" + dv + ")";
        }

        public static string WindowsBuild()
        {
            string b = Reg(NtKey, "CurrentBuild"), ubr = Reg(NtKey, "UBR");
            if (string.IsNullOrEmpty(b)) return Environment.OSVersion.Version.ToString();
            return string.IsNullOrEmpty(ubr) ? b : b + "." + ubr;
        }

        public static string Cpu()
        {
            string n = Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")
                ?? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
            return string.IsNullOrEmpty(n) ? "unbekannt" : n.Trim();
        }

        public static string Ip()
        {
            try
            {
                foreach (NetworkInterface ni in Active())
                    foreach (UnicastIPAddressInformation a in ni.GetIPProperties().UnicastAddresses)
                        if (a.Address.AddressFamily == AddressFamily.InterNetwork) return a.Address.ToString();
            }
            catch { }
            return null;
        }

        public static string Uptime()
        {
            TimeSpan t = TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue);
            string s = t.Hours + " Std. " + t.Minutes + " Min.";
            return t.Days > 0 ? t.Days + (t.Days == 1 ? " Tag " : " Tage ") + s : s;
        }

        /// <summary>CPU-Last in % seit dem vorigen Aufruf, -1 wenn unbekannt</summary>
        public static double CpuLoad() { return Next(ref panelCpu); }
        public static double CpuSpot() { return Next(ref spotCpu); }

        static double Next(ref PerformanceCounter pc)
        {
            try
            {
                if (pc == null) pc = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                return pc.NextValue();
            }
            catch { return -1; }
        }

        public static bool Memory(out double used, out double total)
        {
            used = total = 0;
            try
            {
                Microsoft.VisualBasic.Devices.ComputerInfo ci = new Microsoft.VisualBasic.Devices.ComputerInfo();
                total = ci.TotalPhysicalMemory / 1073741824.0;
                used = total - ci.AvailablePhysicalMemory / 1073741824.0;
                return total > 0;
            }
            catch { return false; }
        }

        public static List<DriveData> Drives()
        {
            List<DriveData> res = new List<DriveData>();
            try
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    res.Add(new DriveData { Name = d.Name.TrimEnd('\\'), Label = d.VolumeLabel, TotalGB = d.TotalSize / 1073741824.0, FreeGB = d.AvailableFreeSpace / 1073741824.0 });
                }
            }
            catch { }
            return res;
        }

        /// <summary>CPU-Temperatur in °C aus WMI (Zehntel Kelvin), -1 ohne Messwert</summary>
        public static double CpuTemp()
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
                    foreach (ManagementObject o in s.Get()) return Convert.ToDouble(o["CurrentTemperature"]) / 10.0 - 273.15;
            }
            catch { }
            return -1;
        }

        /// <summary>Summe der empfangenen und gesendeten Bytes aller aktiven Netzwerkkarten</summary>
        public static void NetBytes(out long rx, out long tx)
        {
            rx = tx = 0;
            try
            {
                foreach (NetworkInterface ni in Active())
                {
                    IPv4InterfaceStatistics st = ni.GetIPv4Statistics();
                    rx += st.BytesReceived; tx += st.BytesSent;
                }
            }
            catch { }
        }

        /// <summary>Aktive Netzwerkkarten ohne Loopback</summary>
        static IEnumerable<NetworkInterface> Active()
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                if (ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback) yield return ni;
        }

        public static string GB(double v) { return v.ToString(v < 100 ? "0.0" : "0") + " GB"; }
    }
}
