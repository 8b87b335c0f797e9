using System.Collections;
using System.Configuration.Install;
using dalviLia;

// Does the setup's part: hands the command line's name=value pairs to the installer class and calls Install.
public class Program
{
    public static void Main(string[] args)
    {
        // Mono's InstallContext lower-cases the values it parses, so the pairs go into Parameters as they are.
        InstallContext context = new InstallContext(null, new[] { "LogToConsole=true" });
        foreach (string arg in args)
        {
            int split = arg.IndexOf('=');
            context.Parameters[arg.Substring(0, split)] = arg.Substring(split + 1);
        }
        new iswihelp_installer { Context = context }.Install(new Hashtable());
    }
}
