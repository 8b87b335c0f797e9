/*
 * Enables Windows optional features with dism.exe /online /Enable-Feature /All /NoRestart, either
 * one feature named by the caller or a fixed set of SNMP and remote administration features. Both
 * methods run dism only on Windows 6.2 or later; on older versions they log and return.
 * ProductName is read from the registry only for logging, and dism is waited for without checking
 * its exit code.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;

using System.ServiceProcess;

using Microsoft.Win32;

using TeaCrypto;

namespace dalviLia
{
    internal class windowsFeatures
    {
        /// <summary>
        /// A blank featureName returns at once, before any logging or registry access.
        /// </summary>
        internal static void InstallFeature(iswihelp_installer installer, string featureName)
        {
            if (string.IsNullOrWhiteSpace(featureName)) return;

            helpers.Log(installer, "OSVersion: " + Environment.OSVersion.ToString());
            bool isWindows2012 = false;

            // For example, 6.1 fails this check while 6.2, 6.3 and 10.0 pass it.
            if ((Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 2 ) || (Environment.OSVersion.Version.Major > 6 ))
            {
                isWindows2012 = true;
            }

            RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
            string productName = rk.GetValue("ProductName") as string;
            rk.Close();
            if (productName != null)
            {
                helpers.Log(installer, "Windows ProductName: " + productName);
            }

            string args = null;
            if (isWindows2012)
            {
                // Double quotes are stripped before the name is wrapped in quotes, so Foo"Bar
                // becomes "FooBar" and cannot break out of the argument.
                args = "/online /NoRestart /Enable-Feature /All /FeatureName:\"" + featureName.Replace("\"", "") + "\" ";
            }
            else
            {
                helpers.Log(installer, "InstallFeature: Windows older than 6.2, dism.exe not started");
                return;
            }
            helpers.Log(installer, "dism.exe " + args);
            Process proc = Process.Start("dism.exe", args);
            if (proc != null) proc.WaitForExit();
        }

        internal static void InstallSnmp(iswihelp_installer installer)
        {
            helpers.Log(installer, "OSVersion: " + Environment.OSVersion.ToString());
            bool isWindows2012 = false;

            if ((Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 2) || (Environment.OSVersion.Version.Major > 6))
            {
                isWindows2012 = true;
            }

            RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
            string productName = rk.GetValue("ProductName") as string;
            rk.Close();
            if (productName != null)
            {
                helpers.Log(installer, "Windows ProductName: " + productName);
            }

            string args = null;
            if (isWindows2012)
            {
                // /All also enables the parent features these names depend on.
                args = "/online /NoRestart /Enable-Feature /All " + "/FeatureName:SNMP " + "/FeatureName:RSAT " + "/FeatureName:ServerManager-Core-RSAT-Feature-Tools " + "/FeatureName:Server-RSAT-SNMP";
            }
            else
            {
                helpers.Log(installer, "InstallSnmp: Windows older than 6.2, dism.exe not started");
                return;
            }
            helpers.Log(installer, "dism.exe " + args);
            Process proc = Process.Start("dism.exe", args);
            if (proc != null) proc.WaitForExit();
        }
    }
}
