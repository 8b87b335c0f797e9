/*
 * Checks the web service jobs through JobTest.Run. ModifyWebConfig runs on a web.config written
 * into the sandbox, and the app pool account jobs run on DefaultAppPool in the copied
 * applicationHost.config. The certificate job runs through the PowerShell stub and openssl, and
 * the last test checks the log line for an unknown function. Fill prepares a placeholder file and
 * returns its filled text; Account reads the pool's processModel attributes back.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Xunit;

namespace iswihelp.Tests
{
    public class WebserviceTests : JobTest
    {
        private string WebConfig { get { return Path.Combine(Temp, "web.config"); } }

        private string Fill(params string[] values)
        {
            // Fill writes a one-line file with five placeholder markers. It passes the folder Temp
            // as webconfigpath, so the job must find web.config in that folder.
            File.WriteAllText(WebConfig, "db=###placeholderdb###;fmsrv=###placeholderfmsrv###;voice=###placeholdervoice###;ldappw=###placeholderldappw###;smtp=###placeholderforcesmtptext###");
            Run(new[] { "function=ModifyWebConfig", "webconfigpath=" + Temp }.Concat(values).ToArray());
            return File.ReadAllText(WebConfig);
        }

        [Fact]
        public void ModifyWebConfig_FillsValuesAndDefaults()
        {
            Assert.Equal("db=Faxes;fmsrv=127.0.0.1;voice=voice0;ldappw=s3cret;smtp=1", Fill("db=Faxes", "voice=", "ldappw=s3cret", "forcesmtptext=1"));
        }

        [Fact]
        public void ModifyWebConfig_PlaceholderAsValueGivesDefault()
        {
            Assert.Equal("db=OfficeMaster;fmsrv=127.0.0.1;voice=voice0;ldappw=;smtp=", Fill("db=###placeholderdb###", "fmsrv=###PLACEHOLDERfmsrv###"));
        }

        [Fact]
        public void ModifyWebConfig_KeepsTheXmlWellFormed()
        {
            File.WriteAllText(WebConfig, "<appSettings><add key=\"ldappw\" value=\"###placeholderldappw###\" /></appSettings>");
            // Here webconfigpath names the file itself. The value carries &, < and ", which must
            // be written so that the file still loads as XML and reads back unchanged.
            Run("function=ModifyWebConfig", "webconfigpath=" + WebConfig, "ldappw=a&b<c\"d");

            XmlDocument config = new XmlDocument();
            config.Load(WebConfig);
            Assert.Equal("a&b<c\"d", ((XmlElement)config.SelectSingleNode("//add")).GetAttribute("value"));
        }

        [Fact]
        public void ModifyWebConfig_MissingWebConfigIsLogged()
        {
            Assert.Contains("File " + WebConfig + " not found", Run("function=ModifyWebConfig", "webconfigpath=" + Temp));
            // Temp exists but holds no web.config, so the first call logs the file as missing. The
            // file's own path does not exist, so the second call logs it as a directory not found.
            Assert.Contains("directory " + WebConfig + " not found", Run("function=ModifyWebConfig", "webconfigpath=" + WebConfig));
            // Neither call may create the file.
            Assert.False(File.Exists(WebConfig));
        }

        // The DefaultAppPool's processModel attributes, joined by spaces.
        private string Account(params string[] attributes)
        {
            XmlDocument config = new XmlDocument();
            config.Load(AppHostConfig);
            XmlElement processModel = (XmlElement)config.SelectSingleNode("//applicationPools/add[@name='DefaultAppPool']/processModel");
            return string.Join(" ", attributes.Select(processModel.GetAttribute));
        }

        [Fact]
        public void AppPoolAccount_IsSetSavedAndRestored()
        {
            // GetAppPoolAccount saves the account to DefaultAppPool.setting in the shared temp
            // folder, outside the sandbox, so the test deletes it before and after.
            string setting = Path.Combine(Path.GetTempPath(), "DefaultAppPool.setting");
            File.Delete(setting);
            try
            {
                // The password carries $ and non-ASCII letters and must be stored unchanged;
                // loaduserprofile=True must be stored as "true".
                string log = Run("function=SetAppPoolAccount", "applicationpoolname=DefaultAppPool", "user=CORP\\fax", "password=pä$$wörd", "loaduserprofile=True", "overwrite=True");
                Assert.Equal("SpecificUser CORP\\fax pä$$wörd true", Account("identityType", "userName", "password", "loadUserProfile"));
                Assert.Contains("ApplicationPool stopped", log);
                Assert.Contains("ApplicationPool started", log);

                Run("function=GetAppPoolAccount", "applicationpoolname=DefaultAppPool");
                string[] saved = File.ReadAllLines(setting);
                // The first, second and fourth lines of the setting file hold the identity type,
                // the user and the load-profile flag. The third line holds the password in a form
                // that must not show the plain text.
                Assert.Equal(new[] { "SpecificUser", "CORP\\fax", "True" }, new[] { saved[0], saved[1], saved[3] });
                Assert.DoesNotContain("wörd", saved[2]);

                // With no user given and overwrite=True the pool falls back to NetworkService.
                // With overwrite=False the next run brings back the saved account, password
                // included.
                Run("function=SetAppPoolAccount", "applicationpoolname=DefaultAppPool", "overwrite=True");
                Assert.Equal("NetworkService", Account("identityType"));

                Run("function=SetAppPoolAccount", "applicationpoolname=DefaultAppPool", "overwrite=False");
                Assert.Equal("SpecificUser CORP\\fax pä$$wörd", Account("identityType", "userName", "password"));
            }
            finally
            {
                File.Delete(setting);
            }
        }

        [Fact]
        public void CreateSelfSignedCertficate_ExportsPfxWithKey()
        {
            string pfx = Path.Combine(Temp, "ums.pfx");
            // The password mixes a backtick, $ and both kinds of quote, which must survive the
            // trip into the PowerShell script and out to the pfx.
            const string password = "p`a$s\"w'd";

            Assert.Contains(pfx + " True", Run("function=CreateSelfSignedCertficate", "path=" + pfx, "password=" + password));

            X509Certificate2 cert = new X509Certificate2(pfx, password);
            Assert.True(cert.HasPrivateKey);
            Assert.Equal("CN=" + Environment.MachineName, cert.Subject);
            Assert.Contains("DNS Name=OfficeMaster", cert.Extensions["2.5.29.17"].Format(false));
            Assert.True(cert.NotAfter > DateTime.Now.AddYears(9));
        }

        [Fact]
        public void CreateSelfSignedCertficate_FailingScriptIsLogged()
        {
            // Exporting into a folder that does not exist makes the script fail. The log must then
            // hold RunCmdlet's error and False, but not the script line that converts the
            // password.
            string pfx = Path.Combine(Temp, "missing", "ums.pfx");

            string log = Run("function=CreateSelfSignedCertficate", "path=" + pfx, "password=x");

            Assert.Contains("RunCmdlet: ", log);
            Assert.Contains(pfx + " False", log);
            Assert.DoesNotContain("ConvertTo-SecureString", log);
        }

        [Fact]
        public void UnknownFunction_IsLoggedOnly()
        {
            // Trim drops the line end that the console log adds after the message.
            Assert.Equal("Unknown function: InstallEverything", Run("function=InstallEverything").Trim());
        }
    }
}
