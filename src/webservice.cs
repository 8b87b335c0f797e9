/*
 * Prepares a Windows host for a web application during installation. It enables IIS and ASP.NET
 * features through dism.exe and marks the ASP.NET 4 ISAPI entries as allowed, either by editing
 * applicationHost.config directly or by running aspnet_regiis and appcmd. It also fills
 * ###placeholder### tokens in a web.config and creates a self-signed certificate exported to a PFX
 * file through PowerShell. Application pool identities are carried across in two steps:
 * GetAppPoolAccount writes a pool's identity to a .setting file in the temp folder, and a later
 * SetAppPoolAccount reads it back, applies it, commits and restarts the pool. Each internal method
 * logs through helpers.Log, and programs started with Process.Start are waited for without
 * checking exit codes.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Linq;

using System.ServiceProcess;

using Microsoft.Win32;

using TeaCrypto;
using System.Threading;

namespace dalviLia
{
    /// <summary>
    /// All members are static and keep no state, so the methods can run in any order except the
    /// GetAppPoolAccount/SetAppPoolAccount pair, which share the temp .setting file.
    /// </summary>
    internal class webservice
    {

        /// <summary>
        /// Edits applicationHost.config in place, setting allowed="true" on the isapiCgiRestriction
        /// entries for the 32-bit and 64-bit ASP.NET 4 aspnet_isapi.dll; no process is started.
        /// </summary>
        internal static void EnableNet4(iswihelp_installer installer)
        {
            string wow64ConfigPath = Path.Combine(new string[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "inetsrv", "config", "applicationHost.config"});

            // When the config file is absent nothing is changed and the method returns quietly, so
            // callers cannot tell this apart from success except through the log.
            if (!File.Exists(wow64ConfigPath))
            {
                helpers.Log(installer, wow64ConfigPath + "  Path does not exists");
                return;
            }
            helpers.Log(installer, wow64ConfigPath + "  File found");
            // The 32-bit framework folder is "Framework" and the 64-bit one is "Framework64"; both
            // are built from the current Windows folder.
            string aspWow32Isapi = Path.Combine(new string[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "Microsoft.NET", "Framework", "v4.0.30319","aspnet_isapi.dll"});


            string aspWow64Isapi = Path.Combine(new string[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "Microsoft.NET", "Framework64", "v4.0.30319","aspnet_isapi.dll"});

            XmlDocument wow64Config = new XmlDocument();

            wow64Config.Load(wow64ConfigPath);

            // The XPath matches an add element whose path attribute equals the built string
            // exactly, so an entry written with different casing or with an environment variable
            // such as %windir% does not match and stays unchanged.
            XmlNode wow64_32bit = wow64Config.SelectSingleNode(
            string.Format(
                    "configuration/system.webServer/security/isapiCgiRestriction/add[@path=\"{0}\"]",
                    aspWow32Isapi)
            );

            XmlNode wow64_64bit = wow64Config.SelectSingleNode(
                string.Format(
                        "configuration/system.webServer/security/isapiCgiRestriction/add[@path=\"{0}\"]",
                        aspWow64Isapi)
            );

            // A null node means no entry exists; entries are only updated, never created.
            if (wow64_32bit != null) ((XmlElement)wow64_32bit).SetAttribute("allowed", "true");
            if (wow64_64bit != null) ((XmlElement)wow64_64bit).SetAttribute("allowed", "true");

            // The document is saved even when neither entry was found, rewriting the file with
            // unchanged content.
            wow64Config.Save(wow64ConfigPath);

        }


        /// <summary>
        /// Reaches the same goal as EnableNet4 through external tools, in this order: 64-bit
        /// aspnet_regiis -iru, appcmd allow for the 64-bit ISAPI dll, 32-bit aspnet_regiis -iru,
        /// appcmd allow for the 32-bit ISAPI dll.
        /// </summary>
        internal static void EnableNet4AppCmd(iswihelp_installer installer)
        {
            string appcmdPath = Path.Combine(new string[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "inetsrv", "appcmd.exe"});

            if (!File.Exists(appcmdPath))
            {
                helpers.Log(installer, appcmdPath + "  Path does not exists");
                return;
            }
            helpers.Log(installer, appcmdPath + "  File found");

           

            string aspWow32Isapi = Path.Combine(new string[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "Microsoft.NET",
                    "Framework",
                    "v4.0.30319",
					"aspnet_isapi.dll"});

            string aspWow64Isapi = Path.Combine(new string[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "Microsoft.NET",
                    "Framework64",
                    "v4.0.30319",
					"aspnet_isapi.dll"});


            Process proc = null;

			// The same variable is reused, first holding the aspnet_regiis.exe path and later
			// switched back to the ISAPI dll path.
			aspWow64Isapi = Path.Combine(new string[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "Microsoft.NET",
                    "Framework64",
                    "v4.0.30319",
					"aspnet_regiis.exe"});
			if (File.Exists(aspWow64Isapi))
            {
                helpers.Log(installer, aspWow64Isapi + "  -iru");
                // Waiting for exit keeps the steps sequential, so appcmd only runs after
                // registration has finished.
                proc = Process.Start(aspWow64Isapi, "-iru");
                if (proc != null) proc.WaitForExit();
				// The variable goes back to the ISAPI dll path only on this branch.
				aspWow64Isapi = Path.Combine(new string[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "Microsoft.NET",
                    "Framework64",
                    "v4.0.30319",
					"aspnet_isapi.dll"});
			}
			else
            {
                // On this branch the variable still holds the aspnet_regiis.exe path, so the
                // existence check below fails and the 64-bit appcmd step is skipped.
                helpers.Log(installer, "File not found: "+aspWow64Isapi);
            }


            helpers.Log(installer, aspWow64Isapi + "  set config -section:isapiCgiRestriction \"/[path='" + aspWow64Isapi + "'].allowed:\"True\"\" /commit:apphost");
            if (File.Exists(aspWow64Isapi))
            {
                // With the usual Windows folder the arguments read: set config
                // -section:isapiCgiRestriction
                // "/[path='C:\Windows\Microsoft.NET\Framework64\v4.0.30319\aspnet_isapi.dll'].allowed:"True""
                // /commit:apphost, which writes the change at the applicationHost level.
                proc = Process.Start(appcmdPath, "set config -section:isapiCgiRestriction \"/[path='" + aspWow64Isapi + "'].allowed:\"True\"\" /commit:apphost");
                if (proc != null) proc.WaitForExit();
            }
            else
            {
                helpers.Log(installer, "File not found: " + aspWow64Isapi);
            }

			// The 32-bit steps repeat the 64-bit pattern, but with separate assignments for the
			// regiis and dll paths, so a missing aspnet_regiis.exe does not skip the appcmd step.
			aspWow32Isapi = Path.Combine(new string[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "Microsoft.NET",
                    "Framework",
                    "v4.0.30319",
                    "aspnet_regiis.exe"});

            if (File.Exists(aspWow32Isapi))
            {
                helpers.Log(installer, aspWow32Isapi + "  -iru");
                proc = Process.Start(aspWow32Isapi, "-iru");
                if (proc != null) proc.WaitForExit();
            }
            else
            {
                helpers.Log(installer, "File not found: " + aspWow32Isapi);
            }

			aspWow32Isapi = Path.Combine(new string[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "Microsoft.NET",
                    "Framework",
                    "v4.0.30319",
                    "aspnet_isapi.dll"});

            if (File.Exists(aspWow32Isapi))
            {
                helpers.Log(installer, aspWow32Isapi + "  set config -section:isapiCgiRestriction \"/[path='" + aspWow32Isapi + "'].allowed:\"True\"\" /commit:apphost");
                proc = Process.Start(appcmdPath, "set config -section:isapiCgiRestriction \"/[path='" + aspWow32Isapi + "'].allowed:\"True\"\" /commit:apphost");
                if (proc != null) proc.WaitForExit();
            }
            else
            {
                helpers.Log(installer, "File not found: " + aspWow32Isapi);
            }

        }


        /// <summary>
        /// Picks one of three dism feature lists from the OS version and product name, then runs
        /// dism.exe and waits for it.
        /// </summary>
        internal static void InstallIIS(iswihelp_installer installer)
        {
            helpers.Log(installer, "OSVersion: " + Environment.OSVersion.ToString());
            bool isWindows2012 = false;
            bool isWindows10 = false;

            // Version 6.2 or any major above 6 sets the flag: for example 6.1 gives false, while
            // 6.2, 6.3 and 10.0 give true.
            if ((Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 2) || (Environment.OSVersion.Version.Major > 6))
            {
                isWindows2012 = true;
            }

            // ProductName is read from the registry because the Windows 10 check below needs the
            // product name in addition to the version number.
            RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
            string productName = rk.GetValue("ProductName") as string;
            rk.Close();
            if (productName != null)
            {
                helpers.Log(installer, "Windows ProductName: " + productName);
                // The Windows 10 list is used only when the major version is 10 and ProductName
                // starts with "Windows 10"; other names on version 10 fall through to the 6.2+
                // list.
                if (Environment.OSVersion.Version.Major == 10 )
                {
                    if (productName.StartsWith("Windows 10"))
					{
                        isWindows10 = true;
                    }
                }
            }

            string args = null;
            if (isWindows10)
            {
                helpers.Log(installer, "Is Windows 10 = TRUE ");
                // Compared with the 6.2+ list below, this one leaves out NetFx4 and
                // NetFx4ServerFeatures and keeps the same IIS and WCF 4.5 features.
                args = "/online /NoRestart /Enable-Feature /All /FeatureName:NetFx4Extended-ASPNET45 /FeatureName:IIS-WebServerRole /FeatureName:IIS-WebServer /FeatureName:IIS-CommonHttpFeatures /FeatureName:IIS-HttpErrors /FeatureName:IIS-ApplicationDevelopment /FeatureName:IIS-Security /FeatureName:IIS-RequestFiltering /FeatureName:IIS-HealthAndDiagnostics /FeatureName:IIS-HttpLogging /FeatureName:IIS-LoggingLibraries /FeatureName:IIS-Performance /FeatureName:IIS-WebServerManagementTools /FeatureName:IIS-ManagementConsole /FeatureName:IIS-ManagementScriptingTools /FeatureName:IIS-BasicAuthentication /FeatureName:IIS-WindowsAuthentication /FeatureName:WCF-Services45 /FeatureName:WCF-HTTP-Activation45 /FeatureName:WCF-TCP-Activation45 /FeatureName:WCF-Pipe-Activation45 /FeatureName:WCF-TCP-PortSharing45 /FeatureName:IIS-ISAPIExtensions /FeatureName:IIS-ISAPIFilter /FeatureName:IIS-NetFxExtensibility45 /FeatureName:IIS-StaticContent /FeatureName:IIS-HttpRedirect /FeatureName:IIS-WebSockets /FeatureName:IIS-DefaultDocument /FeatureName:IIS-ASPNET45 /FeatureName:IIS-IIS6ManagementCompatibility /FeatureName:IIS-WMICompatibility /FeatureName:IIS-Metabase /FeatureName:IIS-LegacyScripts";
            }
            else if (isWindows2012)
            {
                helpers.Log(installer, "Is Windows 2012/2016 = TRUE ");
                args = "/online /NoRestart /Enable-Feature /All /FeatureName:NetFx4 /FeatureName:NetFx4Extended-ASPNET45 /FeatureName:NetFx4ServerFeatures /FeatureName:IIS-WebServerRole /FeatureName:IIS-WebServer /FeatureName:IIS-CommonHttpFeatures /FeatureName:IIS-HttpErrors /FeatureName:IIS-ApplicationDevelopment /FeatureName:IIS-Security /FeatureName:IIS-RequestFiltering /FeatureName:IIS-HealthAndDiagnostics /FeatureName:IIS-HttpLogging /FeatureName:IIS-LoggingLibraries /FeatureName:IIS-Performance /FeatureName:IIS-WebServerManagementTools /FeatureName:IIS-ManagementConsole /FeatureName:IIS-ManagementScriptingTools /FeatureName:IIS-BasicAuthentication /FeatureName:IIS-WindowsAuthentication /FeatureName:WCF-Services45 /FeatureName:WCF-HTTP-Activation45 /FeatureName:WCF-TCP-Activation45 /FeatureName:WCF-Pipe-Activation45 /FeatureName:WCF-TCP-PortSharing45 /FeatureName:IIS-ISAPIExtensions /FeatureName:IIS-ISAPIFilter /FeatureName:IIS-NetFxExtensibility45 /FeatureName:IIS-StaticContent /FeatureName:IIS-HttpRedirect /FeatureName:IIS-WebSockets /FeatureName:IIS-DefaultDocument /FeatureName:IIS-ASPNET45 /FeatureName:IIS-IIS6ManagementCompatibility /FeatureName:IIS-WMICompatibility /FeatureName:IIS-Metabase /FeatureName:IIS-LegacyScripts";
            }
            else
            {
                helpers.Log(installer, "Is Windows 2012/2016 = FALSE ");
                // Pre-6.2 systems get NetFx3, the WAS features and the non-4.5 ASP.NET, WCF and
                // NetFx extensibility feature names.
                args = "/online /NoRestart /Enable-Feature /All /FeatureName:NetFx3 /FeatureName:IIS-WebServerRole /FeatureName:IIS-WebServer /FeatureName:IIS-CommonHttpFeatures /FeatureName:IIS-HttpErrors /FeatureName:IIS-ApplicationDevelopment /FeatureName:IIS-Security /FeatureName:IIS-RequestFiltering /FeatureName:IIS-HealthAndDiagnostics /FeatureName:IIS-HttpLogging /FeatureName:IIS-LoggingLibraries /FeatureName:IIS-Performance /FeatureName:IIS-WebServerManagementTools /FeatureName:IIS-ManagementConsole /FeatureName:IIS-ManagementScriptingTools /FeatureName:IIS-BasicAuthentication /FeatureName:IIS-WindowsAuthentication /FeatureName:WAS-WindowsActivationService /FeatureName:WAS-ProcessModel /FeatureName:WAS-NetFxEnvironment /FeatureName:WAS-ConfigurationAPI /FeatureName:WCF-HTTP-Activation /FeatureName:WCF-NonHTTP-Activation /FeatureName:IIS-ISAPIExtensions /FeatureName:IIS-ISAPIFilter /FeatureName:IIS-NetFxExtensibility /FeatureName:IIS-StaticContent /FeatureName:IIS-DefaultDocument /FeatureName:IIS-ASPNET /FeatureName:IIS-IIS6ManagementCompatibility /FeatureName:IIS-WMICompatibility /FeatureName:IIS-Metabase /FeatureName:IIS-LegacyScripts";
            }
            helpers.Log(installer, "dism.exe " + args);
            // /All also enables the parent features each named feature depends on, and /NoRestart
            // stops dism from rebooting in the middle of the installation.
            Process proc = Process.Start("dism.exe", args);
            if (proc != null) proc.WaitForExit();
        }


        /// <summary>
        /// Fills the ###placeholder### tokens in a web.config with escaped parameter values or
        /// built-in defaults and rewrites the file; webconfigpath may name the file itself or the
        /// folder that contains web.config.
        /// </summary>
        internal static void ModifyWebConfig(iswihelp_installer installer, string webconfigpath, string workpathroot,string cover, string stationery1, string stationery2, string metadirserver, string domain, string db, string dbserver, string fmsrv, string opmode,string logintype, string userinfo, string voice, string voicegw, string ldapserver, string ldapbasedn, string ldapuser, string ldappw,string magic, string forceCover, string forceStationery, string forceFaxText, string forceSmsText, string forceSmtpText)
        {
            // The LDAP password is shown only as *** (or empty) so it never reaches the log.
            helpers.Log(installer, "ModifyWebConfig(" + webconfigpath + ","+ workpathroot + "," + cover + "," + stationery1 + "," + stationery2 + "," + metadirserver+"," + domain +"," + db +"," + dbserver +"," + fmsrv + opmode +"," + logintype + "," + userinfo + "," + voice + "," + voicegw + "," + ldapserver + "," + ldapbasedn + "," + ldapuser + "," + (string.IsNullOrEmpty(ldappw) ? "" : "***") +"," + magic  + forceCover + "," + forceStationery + "," + forceFaxText + "," + forceSmsText + "," + forceSmtpText + ")");

            // If the path is not a file, it is tried as a directory with web.config appended; if
            // neither exists, the method returns without changes.
            if (!File.Exists(webconfigpath))
            {
                helpers.Log(installer, "File " + webconfigpath + " not found");
                if (!Directory.Exists(webconfigpath))
                {
                    helpers.Log(installer, "directory " + webconfigpath + " not found");
                    return;
                }
                webconfigpath = Path.Combine(webconfigpath, "web.config");
                if (!File.Exists(webconfigpath))
                {
                    helpers.Log(installer, "File " + webconfigpath + " not found");
                    return;
                }
            }

            helpers.Log(installer, "File " + webconfigpath + " found");

            // Reading happens outside the try block, so a read failure propagates to the caller,
            // while write failures below are only logged.
            StreamReader sr = File.OpenText(webconfigpath);
            string t = sr.ReadToEnd();
            sr.Close();

            // Each Replace is case-sensitive and replaces every occurrence; a token absent from
            // the file is simply left alone.
            t = t.Replace("###placeholderworkpath###", webconfig_default(workpathroot,"~\\AppData"));
            t = t.Replace("###placeholdercover###", webconfig_default(cover, ""));
            t = t.Replace("###placeholderstationery1###", webconfig_default(stationery1, ""));
            t = t.Replace("###placeholderstationery2###", webconfig_default(stationery2, ""));
            // With no domain given, the default is empty when userinfo contains "notes" and the
            // current user's domain otherwise.
            t = t.Replace("###placeholderdomain###", webconfig_default(domain, (!string.IsNullOrWhiteSpace(userinfo) && userinfo.Contains("notes")) ? "" : Environment.UserDomainName));
            t = t.Replace("###placeholderdb###", webconfig_default(db, "OfficeMaster"));
            // The default database server is this machine's name plus a fixed named instance, for
            // example HOST\OFFICEMASTERSQL.
            t = t.Replace("###placeholderdbserver###", webconfig_default(dbserver, Environment.MachineName + "\\OFFICEMASTERSQL"));
            t = t.Replace("###placeholderfmsrv###", webconfig_default(fmsrv, "127.0.0.1"));
            t = t.Replace("###placeholdermetadir###", webconfig_default(metadirserver, ""));
            t = t.Replace("###placeholderopmode###", webconfig_default(opmode, "1"));
            t = t.Replace("###placeholderlogintype###", webconfig_default(logintype, "0"));
            t = t.Replace("###placeholderuserinfo###", webconfig_default(userinfo, "msx2kgate0"));
            t = t.Replace("###placeholdervoice###", webconfig_default(voice, "voice0"));
            t = t.Replace("###placeholdervoicegw###", webconfig_default(voicegw, "msx2kgate0"));

            t = t.Replace("###placeholderldapserver###", webconfig_default(ldapserver, ""));
            t = t.Replace("###placeholderldapbasedn###", webconfig_default(ldapbasedn, ""));
            t = t.Replace("###placeholderldapuser###", webconfig_default(ldapuser, ""));
            // The password goes through the same XML escaping as every other value and is written
            // into the file as readable text.
            t = t.Replace("###placeholderldappw###", webconfig_default(ldappw, ""));

            t = t.Replace("###placeholdermagic###", webconfig_default(magic, "YOUR_MAGIC_KEY"));

            t = t.Replace("###placeholderforcecover###", webconfig_default(forceCover, ""));
            t = t.Replace("###placeholderforcestationery###", webconfig_default(forceStationery, ""));
            t = t.Replace("###placeholderforcefaxtext###", webconfig_default(forceFaxText, ""));
            t = t.Replace("###placeholderforcesmstext###", webconfig_default(forceSmsText, ""));
            t = t.Replace("###placeholderforcesmtptext###", webconfig_default(forceSmtpText, ""));


            try
            {
                // CreateText truncates and overwrites the file, so the placeholders are gone after
                // a successful write and a second run finds nothing to replace.
                using (StreamWriter sw = File.CreateText(webconfigpath))
                {
                    sw.Write(t);
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (Exception e)
            {
                // Write failures are logged and swallowed, so the caller continues with the file
                // possibly unchanged.
                helpers.Log(installer, e.Message);
            }
        }

        /// <summary>
        /// Returns def when param is null, empty, whitespace or contains "placeholder" in any
        /// casing, as with an unresolved "###PlaceholderDb###" property. Otherwise it XML-escapes
        /// the value, for example a&lt;b&amp;c becomes a&amp;lt;b&amp;amp;c. Defaults are returned
        /// unescaped.
        /// </summary>
        static private string webconfig_default(string param, string def)
        {
            if (string.IsNullOrWhiteSpace(param))
            {
                return def;
            }
            if (param.ToLower().Contains("placeholder"))
            {
                return def;
            }
            return System.Security.SecurityElement.Escape(param);
        }

        /// <summary>
        /// Saves the identity of the named application pool to %TEMP%\&lt;poolname&gt;.setting so
        /// that SetAppPoolAccount can restore it later; the call must come before the pool is
        /// changed.
        /// </summary>
        internal static void GetAppPoolAccount(iswihelp_installer installer, string applicationpoolname)
        {
            helpers.Log(installer, "GetAppPoolAccount(" + applicationpoolname + ")");
            // A blank pool name makes the method return without logging anything beyond the entry
            // line.
            if (string.IsNullOrWhiteSpace(applicationpoolname)) return;

            try
            { 
                Microsoft.Web.Administration.ServerManager serverManager = Microsoft.Web.Administration.ServerManager.OpenRemote("localhost");
                foreach (Microsoft.Web.Administration.ApplicationPool apppool in serverManager.ApplicationPools)
                {
                    helpers.Log(installer, "GetAppPoolAccount(" + applicationpoolname + "): found " + apppool.Name);
                    // The name comparison ignores case, and only the first matching pool is
                    // handled because of the breaks below.
                    if (string.Compare(apppool.Name, applicationpoolname, true) == 0)
                    {
                        helpers.Log(installer, "ApplicationPool "+ applicationpoolname +" found");
                        Microsoft.Web.Administration.ApplicationPoolProcessModel appproc = apppool.ProcessModel;

                        if (appproc != null)
                        {
                            // SetAppPoolAccount builds this exact same path, so the pool name ties
                            // the two calls together.
                            string tempini = Path.Combine(Path.GetTempPath(), applicationpoolname + ".setting");
                            helpers.Log(installer, "Writing ApplicationPool settings to" + tempini);

                            using (StreamWriter sw = File.CreateText(tempini))
                            {
                                helpers.Log(installer, "Writing ApplicationPool identitytype" + appproc.IdentityType.ToString());
                                // First line: the identity type's enum name, for example
                                // ApplicationPoolIdentity or SpecificUser.
                                sw.WriteLine(appproc.IdentityType.ToString());

                                // Only for SpecificUser do three more lines follow: user name, the
                                // password passed through Tea.Encrypt, and LoadUserProfile as
                                // "True" or "False".
                                if (appproc.IdentityType == Microsoft.Web.Administration.ProcessModelIdentityType.SpecificUser)
                                {
                                    helpers.Log(installer, "Writing ApplicationPool username" + appproc.UserName);
                                    sw.WriteLine(appproc.UserName);
                                    // SetAppPoolAccount reverses this line with Tea.Decrypt, so
                                    // the two must stay paired.
                                    sw.WriteLine(Tea.Encrypt(appproc.Password));
                                    helpers.Log(installer, "Writing ApplicationPool loadprofile" + appproc.LoadUserProfile.ToString());
                                    sw.WriteLine(appproc.LoadUserProfile.ToString());
                                }
                                sw.Flush();
                                sw.Close();
                            }
                            break;
                        }
                        else
                        {
                            helpers.Log(installer, "GetAppPoolAccount(" + applicationpoolname + "): ProcessModel==null ");
                            break;
                        }                       
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including IIS management being unavailable, is logged and
                // swallowed; the .setting file may then be missing or incomplete.
                helpers.Log(installer, e.Message);
            }
        }

        /// <summary>
        /// Applies an identity to the named pool, commits it and restarts the pool. Values come
        /// from the .setting file when it exists and overwrite is "False"; otherwise they come from
        /// the parameters.
        /// </summary>
        internal static void SetAppPoolAccount(iswihelp_installer installer, string applicationpoolname, string user, string password, string loaduserprofile, string overwrite)
        {
            helpers.Log(installer, "SetAppPoolAccount(" + applicationpoolname + "," + user + "," + (string.IsNullOrEmpty(password) ? "" : "***") + "," + loaduserprofile +"," + overwrite  + ")");
            if (string.IsNullOrWhiteSpace(applicationpoolname)) return;
            try
            {
                Microsoft.Web.Administration.ServerManager serverManager = Microsoft.Web.Administration.ServerManager.OpenRemote("localhost");
                foreach (Microsoft.Web.Administration.ApplicationPool apppool in serverManager.ApplicationPools)
                {
                    helpers.Log(installer, "SetAppPoolAccount(" + applicationpoolname + "): found " + apppool.Name);
                    if (string.Compare(apppool.Name, applicationpoolname, true) == 0)

                    {
                        helpers.Log(installer, "ApplicationPool " + applicationpoolname + " found");
                        Microsoft.Web.Administration.ApplicationPoolProcessModel appproc = apppool.ProcessModel;

                        if (appproc != null)
                        {
                            // Without a saved file, the identity type defaults to NetworkService,
                            // and that is what is applied when no credentials are given.
                            string identitytype = Microsoft.Web.Administration.ProcessModelIdentityType.NetworkService.ToString();


                            string tempini = Path.Combine(Path.GetTempPath(), applicationpoolname + ".setting");
                            // The file is used only when overwrite equals "False" exactly,
                            // compared case-sensitively; "false" or an empty string uses the
                            // parameters instead.
                            if (File.Exists(tempini) && (string.Compare(overwrite, false.ToString()) == 0))
                            {
                                helpers.Log(installer, "Reading ApplicationPool settings from" + tempini);

                                using (StreamReader sr = File.OpenText(tempini))
                                {
                                    // Credential lines are read only when the first line is
                                    // SpecificUser, matching the layout GetAppPoolAccount writes.
                                    identitytype = sr.ReadLine();
                                    helpers.Log(installer, "Read ApplicationPool identitytype" + identitytype);
                                    if (string.Compare(identitytype, Microsoft.Web.Administration.ProcessModelIdentityType.SpecificUser.ToString()) == 0)
                                    {
                                        user = sr.ReadLine();
                                        helpers.Log(installer, "Read ApplicationPool username" + user);
                                        password = Tea.Decrypt(sr.ReadLine());
                                        loaduserprofile = sr.ReadLine();
                                        helpers.Log(installer, "Read ApplicationPool loadprofile" + loaduserprofile);
                                    }
                                    sr.Close();
                                }
                            }


                            // Credentials, from the file or the parameters, take priority over the
                            // identity type. For example, overwrite "True" with user "svc" and a
                            // password gives SpecificUser, while a blank user gives
                            // NetworkService.
                            if (!string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(password))
                            {
                                helpers.Log(installer, "Set ApplicationPool identitytype" + Microsoft.Web.Administration.ProcessModelIdentityType.SpecificUser.ToString());
                                appproc.IdentityType = Microsoft.Web.Administration.ProcessModelIdentityType.SpecificUser;

                                helpers.Log(installer, "Set ApplicationPool username" + user);
                                appproc.UserName = user;
                                appproc.Password = password;
                                helpers.Log(installer, "Set ApplicationPool loadprofile" + loaduserprofile);
                                // LoadUserProfile becomes true only for the exact string "True";
                                // anything else, including null, gives false.
                                appproc.LoadUserProfile = (string.Compare(loaduserprofile, bool.TrueString) == 0);
                            }
                            else if (string.Compare(identitytype, Microsoft.Web.Administration.ProcessModelIdentityType.NetworkService.ToString()) == 0)
                            {
                                helpers.Log(installer, "Set ApplicationPool identitytype" + Microsoft.Web.Administration.ProcessModelIdentityType.NetworkService.ToString());
                                appproc.IdentityType = Microsoft.Web.Administration.ProcessModelIdentityType.NetworkService;
                            }
                            else if (string.Compare(identitytype, Microsoft.Web.Administration.ProcessModelIdentityType.LocalService.ToString()) == 0)
                            {
                                helpers.Log(installer, "Set ApplicationPool identitytype" + Microsoft.Web.Administration.ProcessModelIdentityType.LocalService.ToString());
                                appproc.IdentityType = Microsoft.Web.Administration.ProcessModelIdentityType.LocalService;
                            }
                            else if (string.Compare(identitytype, Microsoft.Web.Administration.ProcessModelIdentityType.LocalSystem.ToString()) == 0)
                            {
                                helpers.Log(installer, "Set ApplicationPool identitytype" + Microsoft.Web.Administration.ProcessModelIdentityType.LocalSystem.ToString());
                                appproc.IdentityType = Microsoft.Web.Administration.ProcessModelIdentityType.LocalSystem;
                            }
                            else if (string.Compare(identitytype, Microsoft.Web.Administration.ProcessModelIdentityType.ApplicationPoolIdentity.ToString()) == 0)
                            {
                                helpers.Log(installer, "Set ApplicationPool identitytype" + Microsoft.Web.Administration.ProcessModelIdentityType.ApplicationPoolIdentity.ToString());
                                appproc.IdentityType = Microsoft.Web.Administration.ProcessModelIdentityType.ApplicationPoolIdentity;
                            }
                            // The commit runs even when no branch matched, for example when the
                            // file says SpecificUser but its user or password line is blank; the
                            // identity is then left as it was.
                            helpers.Log(installer, "Commit Changes");
                            serverManager.CommitChanges();

                            // The pool is restarted so the worker process picks up the new
                            // identity; a pool that was not Started is not stopped.
                            if (apppool.State == Microsoft.Web.Administration.ObjectState.Started)
                            {
                                helpers.Log(installer, "Stopping ApplicationPool");
                                apppool.Stop();
                                // At most 50 rounds, sleeping 100 ms only while the state is
                                // Stopping, which allows about 5 seconds for the pool to stop.
                                for (int i = 0; i < 50; i++)
                                {
                                    if (apppool.State == Microsoft.Web.Administration.ObjectState.Stopping)
                                    {
                                        Thread.Sleep(100);
                                    }
                                    if (apppool.State == Microsoft.Web.Administration.ObjectState.Stopped)
                                    {
                                        break;
                                    }
                                }
                                // This is logged after the loop whether or not Stopped was
                                // reached.
                                helpers.Log(installer, "ApplicationPool stopped");
                            }

                            // Any pool that is Stopped at this point is started, including one
                            // that was stopped before this call.
                            if (apppool.State == Microsoft.Web.Administration.ObjectState.Stopped)
                            {
                                helpers.Log(installer, "Starting ApplicationPool");
                                apppool.Start();
                                // Only 5 rounds of 100 ms, about half a second, are allowed here,
                                // so the method may return before the pool reports Started.
                                for (int i = 0; i < 5; i++)
                                {
                                    if (apppool.State == Microsoft.Web.Administration.ObjectState.Starting)
                                    {
                                        Thread.Sleep(100);
                                    }
                                    if (apppool.State == Microsoft.Web.Administration.ObjectState.Started)
                                    {
                                        break;
                                    }
                                }
                                helpers.Log(installer, "ApplicationPool started");
                            }
                            break;
                        }
                        else
                        {
                            helpers.Log(installer, "SetAppPoolAccount(" + applicationpoolname + "): ProcessModel==null ");
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                helpers.Log(installer,e.Message);
            }
        }



        /// <summary>
        /// Creates a self-signed certificate in LocalMachine\My through PowerShell, exports it with
        /// the given password to a PFX file at path, then removes it from the store. It does
        /// nothing when installer or path is missing.
        /// </summary>
        internal static void CreateSelfSignedCertficate(iswihelp_installer installer, string path, string password)
        {
            if (installer == null) return;
            if (string.IsNullOrWhiteSpace(path)) return;

            helpers.Log(installer, "OSVersion: " + Environment.OSVersion.ToString());
            bool isWindows2012 = false;
            bool isWindows2016 = false;

            // Versions 6.2 and 6.3 set the 2012 flag, which only affects the log message below.
            if ((Environment.OSVersion.Version.Major == 6 ) && (Environment.OSVersion.Version.Minor  == 2 ))
            {
                isWindows2012 = true;
            }
            else if ((Environment.OSVersion.Version.Major == 6) && (Environment.OSVersion.Version.Minor == 3))
            {
                isWindows2012 = true;
            }

            RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
            string productName = rk.GetValue("ProductName") as string;
            if (productName != null)
            {
                helpers.Log(installer, "Windows ProductName: " + productName);
            }

            // A numeric ReleaseId of 1607 or higher sets the 2016 flag: "1809" sets it, "1511"
            // does not, and a missing or non-numeric value leaves it false.
            string ReleaseId = rk.GetValue("ReleaseId") as string;
            rk.Close();
            if (ReleaseId != null)
            {
                helpers.Log(installer, "Windows ReleaseId: " + ReleaseId);

                int version;
                if (int.TryParse(ReleaseId, out version ))
                {
                    if (version >= 1607)
                    {
                        isWindows2016 = true;
                    }
                }
            }

            if (isWindows2016)
            {
                helpers.Log(installer, "Is Windows > 2016 = TRUE ");
            }
            else if (isWindows2012)
            {
                helpers.Log(installer, "Is Windows 2012(r2) = TRUE ");
            }

            string name = Environment.MachineName;
            // An empty name makes GetHostEntry resolve the local host, and its HostName supplies
            // the fully qualified name for the certificate.
            string fqdn = System.Net.Dns.GetHostEntry("").HostName;

            #region Create powershell script to create self-signed certificate
            // The certificate covers three DNS names: the machine name, the resolved host name and
            // a fixed product name.
            string ps1a = "$cert = New-SelfSignedCertificate "+ string.Format(" -DnsName {0}, {1}, {2}", name, fqdn,"OfficeMaster") + " -CertStoreLocation Cert:\\LocalMachine\\My";

            if (isWindows2016)
            {
                // The friendly name and the ten-year validity are added only when the 2016 flag is
                // set.
                ps1a =  ps1a + " -FriendlyName OfficeMaster.UmsSite -NotAfter (Get-Date).AddYears(10)";
            }

            // The value is escaped for a double-quoted PowerShell string. Backticks are doubled
            // first so the escape characters added afterwards are not doubled again: a"b$c becomes
            // a`"b`$c.
            string escapedPassword = (password ?? "").Replace("`", "``").Replace("\"", "`\"").Replace("$", "`$");
            string ps1b = string.Format("$mypwd = ConvertTo-SecureString -String \"{0}\" -Force -AsPlainText", escapedPassword);

            // Inside a single-quoted PowerShell string a quote is escaped by doubling it, so
            // O'Brien.pfx becomes O''Brien.pfx.
            string ps1c = "Export-PfxCertificate " + " -Password $mypwd " +" -Cert $cert " +" -FilePath '" + path.Replace("'", "''") + "' -Force";

            //remove-item to cleanup the windows certificate store.
            string ps1d = "Remove-Item " + " -path ($cert.PSParentPath.ToString()+\"\\\"+$cert.Thumbprint)";


            List<object> response;
            #endregion



            // The lines share $cert and $mypwd, so they must stay in this order: create, make the
            // password, export, then remove from the store. Only the success flag is logged; error
            // and response are not used.
            bool ok = CmdletHelper.RunCmdlet(installer, new string[] { ps1a, ps1b, ps1c, ps1d }, out string error, out response);
            helpers.Log(installer, "CreateSelfSignedCertficate " + path + " " + ok.ToString());


        }
    }
}
