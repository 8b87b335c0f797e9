/*
 * Writes a message to the log of the installer's current InstallContext.
 */
namespace dalviLia
{
    internal class helpers
    {
        internal static void Log(iswihelp_installer installer, string message)
        {
            installer.Context.LogMessage(message);
        }
    }
}
