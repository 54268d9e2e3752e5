using System;
using System.Diagnostics;
using System.IO;

namespace MiteVex
{
    /// <summary>
    /// Installs the driver package of a USB device. Only Windows has driver packages (pnputil adds
    /// them); elsewhere libusb reaches the device without one.
    /// </summary>
    internal static class Wdi
    {
        public static bool InstallSetupPackage(string hardwareId, string infPath)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return true;
            if (!File.Exists(infPath))
                return false;
            using (Process p = Process.Start(new ProcessStartInfo("pnputil", "/add-driver \"" + infPath + "\" /install") { UseShellExecute = false, CreateNoWindow = true }))
            {
                p.WaitForExit();
                return p.ExitCode == 0;
            }
        }
    }
}
