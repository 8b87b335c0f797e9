/*
 * Runs the given PowerShell lines as one script and returns true only when it ran without errors.
 * The unwrapped output objects come back through response, and the error records, joined by
 * newlines, through error. On failure the same error text is also written to the installer's log.
 */
using System.Collections.Generic;
using System.Management.Automation;

namespace dalviLia
{
    internal class CmdletHelper
    {
        internal static bool RunCmdlet(iswihelp_installer installer, string[] cmdlets, out string error, out List<object> response)
        {
            response = new List<object>();
            error = "";
            bool ok;
            using (PowerShell ps = PowerShell.Create())
            {
                ps.AddScript(string.Join("\n", cmdlets));
                foreach (PSObject result in ps.Invoke())
                    response.Add(result.BaseObject);
                foreach (ErrorRecord record in ps.Streams.Error)
                    error += record.ToString() + "\n";
                ok = !ps.HadErrors;
            }
            if (!ok)
                helpers.Log(installer, "RunCmdlet: " + error);
            return ok;
        }
    }
}
