/*
 * The installer class that a setup runs. After the base Install, it reads the "function" parameter
 * of its context and hands the job to one of the Voice, webservice or windowsFeatures methods. It
 * passes itself, for logging, and further named context parameters. Parameter reads a context
 * parameter by name; InstallContext.Parameters is a StringDictionary, so names match without
 * regard to case, and a parameter that was not given arrives as null. A function name that matches
 * no case is only logged.
 */
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;

namespace dalviLia
{
    [RunInstaller(true)]
    public class iswihelp_installer : Installer
    {
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            string function = Context.Parameters["function"];
            // Parameter names ignore case, but the function value is matched with case, so
            // "installqwave" falls to the default branch.
            switch (function)
            {
                case "InstallQWave": Voice.InstallQWave(this); break;
                case "MoveVoicetreeBeforeUpgrade6": Voice.MoveVoicetreeBeforeUpgrade6(this, Parameter("voicepath")); break;
                case "RestoreVoiceUserAfterUpgrade6": Voice.RestoreVoiceUserAfterUpgrade6(this, Parameter("voicepath")); break;
                case "EnableNet4": webservice.EnableNet4(this); break;
                case "EnableNet4AppCmd": webservice.EnableNet4AppCmd(this); break;
                case "InstallIIS": webservice.InstallIIS(this); break;
                case "ModifyWebConfig":
                    // The 25 values are passed by position. They are all strings, so their order
                    // must match the method's parameters exactly, since a swap still compiles.
                    webservice.ModifyWebConfig(this, Parameter("webconfigpath"), Parameter("workpathroot"), Parameter("cover"), Parameter("stationery1"), Parameter("stationery2"),
                        Parameter("metadirserver"), Parameter("domain"), Parameter("db"), Parameter("dbserver"), Parameter("fmsrv"), Parameter("opmode"), Parameter("logintype"),
                        Parameter("userinfo"), Parameter("voice"), Parameter("voicegw"), Parameter("ldapserver"), Parameter("ldapbasedn"), Parameter("ldapuser"), Parameter("ldappw"),
                        Parameter("magic"), Parameter("forcecover"), Parameter("forcestationery"), Parameter("forcefaxtext"), Parameter("forcesmstext"), Parameter("forcesmtptext"));
                    break;
                case "GetAppPoolAccount": webservice.GetAppPoolAccount(this, Parameter("applicationpoolname")); break;
                case "SetAppPoolAccount":
                    webservice.SetAppPoolAccount(this, Parameter("applicationpoolname"), Parameter("user"), Parameter("password"), Parameter("loaduserprofile"), Parameter("overwrite"));
                    break;
                case "CreateSelfSignedCertficate": webservice.CreateSelfSignedCertficate(this, Parameter("path"), Parameter("password")); break;
                case "InstallFeature": windowsFeatures.InstallFeature(this, Parameter("featurename")); break;
                case "InstallSnmp": windowsFeatures.InstallSnmp(this); break;
                // A missing or empty function also lands here; null matches no case label and logs
                // "Unknown function: " with nothing after it.
                default: helpers.Log(this, "Unknown function: " + function); break;
            }
        }

        private string Parameter(string name)
        {
            return Context.Parameters[name];
        }
    }
}
