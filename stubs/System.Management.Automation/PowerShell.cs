// Stand-in for Windows PowerShell (System.Management.Automation), not PowerShell: it holds only what
// dalviLia.CmdletHelper calls. It runs a script line by line: "$name = " assignments, "-Name value" and
// switch parameters, values that are bare words, comma lists, "double-quoted" (backtick escapes) and
// 'single-quoted' ('' escapes) strings, $variables with their .Property and .Method(...), and ( ... )
// holding a command or a "+" join. Its cmdlets are those that CreateSelfSignedCertficate sends; the
// certificate work is handed to openssl, and a store such as Cert:\LocalMachine\My is a folder under the
// temp path, with a folder for each certificate, named by its thumbprint.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace System.Management.Automation
{
    public sealed class PSObject
    {
        internal PSObject(object baseObject)
        {
            BaseObject = baseObject;
        }

        public object BaseObject { get; private set; }
    }

    public sealed class ErrorRecord
    {
        private readonly string message;

        internal ErrorRecord(string message)
        {
            this.message = message;
        }

        public override string ToString()
        {
            return message;
        }
    }

    public sealed class PSDataStreams
    {
        internal PSDataStreams()
        {
            Error = new List<ErrorRecord>();
        }

        public List<ErrorRecord> Error { get; private set; }
    }

    // What New-SelfSignedCertificate returns.
    public sealed class Certificate
    {
        public string Thumbprint { get; internal set; }
        public string Subject { get; internal set; }
        public string FriendlyName { get; internal set; }
        public string PSParentPath { get; internal set; }
    }

    public sealed class PowerShell : IDisposable
    {
        private readonly List<string> lines = new List<string>();
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private string line;
        private int pos;

        private PowerShell()
        {
            Streams = new PSDataStreams();
        }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PSDataStreams Streams { get; private set; }

        public bool HadErrors { get; private set; }

        public PowerShell AddScript(string script)
        {
            // The script is split at newlines, and Invoke runs each line as its own statement.
            // Pipelines, semicolons and statements spread over lines are not parsed as PowerShell
            // parses them.
            lines.AddRange(script.Split('\n'));
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            Collection<PSObject> output = new Collection<PSObject>();
            foreach (string scriptLine in lines)
            {
                line = scriptLine.Trim();
                pos = 0;
                if (line.Length == 0) continue;
                try
                {
                    string assignTo = null;
                    if (Next('$'))
                    {
                        pos++;
                        assignTo = Read(char.IsLetterOrDigit);
                        if (!Next('=')) throw new NotSupportedException("Unexpected token in '" + line + "'");
                        pos++;
                    }
                    object result = char.IsLetter(line[SkipSpaces()]) ? Command() : Value();
                    if (assignTo != null)
                        variables[assignTo] = result;
                    else if (result != null)
                        output.Add(new PSObject(result));
                }
                catch (Exception e)
                {
                    Streams.Error.Add(new ErrorRecord((e is TargetInvocationException ? e.InnerException : e).Message));
                    HadErrors = true;
                }
            }
            return output;
        }

        /// <summary>
        /// Dispose does nothing here, while the library's PowerShell releases the runspace it
        /// created.
        /// </summary>
        public void Dispose()
        {
        }

        private int SkipSpaces()
        {
            while (pos < line.Length && char.IsWhiteSpace(line[pos])) pos++;
            return pos;
        }

        private bool Next(char c)
        {
            return SkipSpaces() < line.Length && line[pos] == c;
        }

        private string Read(Func<char, bool> part)
        {
            int start = pos;
            while (pos < line.Length && part(line[pos])) pos++;
            return line.Substring(start, pos - start);
        }

        private object Command()
        {
            string name = Read(c => !char.IsWhiteSpace(c) && c != ')');
            Dictionary<string, object> args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (SkipSpaces() < line.Length && line[pos] != ')')
            {
                // Arguments without a -Name are refused here, where PowerShell binds them by
                // position.
                if (line[pos] != '-') throw new ArgumentException("A positional parameter cannot be found that accepts argument '" + Value() + "'.");
                pos++;
                string parameter = Read(char.IsLetterOrDigit);
                args[parameter] = (SkipSpaces() == line.Length || line[pos] == '-' || line[pos] == ')') ? (object)true : ValueList();
            }
            switch (name.ToLowerInvariant())
            {
                case "get-date": return DateTime.Now;
                case "new-selfsignedcertificate": return NewSelfSignedCertificate(args);
                // -AsPlainText and -Force are accepted but ignored, and the string is always taken
                // as plain text. PowerShell's ConvertTo-SecureString without -AsPlainText reads it
                // as an encrypted standard string instead.
                case "convertto-securestring": return new NetworkCredential("", (string)args["String"]).SecurePassword;
                case "export-pfxcertificate": return ExportPfxCertificate(args);
                // Remove-Item here maps any Path into the temp certificate folders and deletes
                // that folder, unlike PowerShell, which removes items of any provider.
                case "remove-item": Directory.Delete(StoreFolder((string)args["Path"]), true); return null;
                default: throw new InvalidOperationException("The term '" + name + "' is not recognized as the name of a cmdlet, function, script file, or operable program.");
            }
        }

        private object ValueList()
        {
            object value = Value();
            if (!Next(',')) return value;
            List<object> list = new List<object> { value };
            while (Next(','))
            {
                pos++;
                list.Add(Value());
            }
            return list.ToArray();
        }

        private object Value()
        {
            object value;
            char first = line[SkipSpaces()];
            // Double-quoted strings are not expanded here, so "$x" stays as the text $x, whereas
            // PowerShell substitutes the variable.
            if (first == '"' || first == '\'')
            {
                pos++;
                string text = "";
                while (line[pos] != first || (first == '\'' && pos + 1 < line.Length && line[pos + 1] == '\''))
                {
                    if (line[pos] == (first == '"' ? '`' : '\'')) pos++;
                    text += line[pos++];
                }
                pos++;
                return text;
            }
            if (first == '$')
            {
                pos++;
                variables.TryGetValue(Read(char.IsLetterOrDigit), out value);
            }
            else if (first == '(')
            {
                pos++;
                value = char.IsLetter(line[SkipSpaces()]) ? Command() : Value();
                while (Next('+'))
                {
                    pos++;
                    value = Convert.ToString(value) + Convert.ToString(Value());
                }
                if (!Next(')')) throw new NotSupportedException("Missing closing ')' in '" + line + "'");
                pos++;
            }
            else
            {
                return Read(c => !char.IsWhiteSpace(c) && c != ',' && c != ')');
            }
            while (pos < line.Length && line[pos] == '.')
            {
                pos++;
                string member = Read(char.IsLetterOrDigit);
                if (pos < line.Length && line[pos] == '(')
                {
                    pos++;
                    List<object> args = new List<object>();
                    while (!Next(')'))
                    {
                        args.Add(Value());
                        if (Next(',')) pos++;
                    }
                    pos++;
                    MethodInfo method = value.GetType().GetMethods().First(m => string.Equals(m.Name, member, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Count);
                    ParameterInfo[] parameters = method.GetParameters();
                    value = method.Invoke(value, args.Select((a, i) => Convert.ChangeType(a, parameters[i].ParameterType)).ToArray());
                }
                else
                {
                    // A missing property, or any member of a null value, throws here, where
                    // PowerShell outside strict mode gives $null.
                    value = value.GetType().GetProperty(member, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase).GetValue(value, null);
                }
            }
            return value;
        }

        // Cert:\LocalMachine\My and Microsoft.PowerShell.Security\Certificate::LocalMachine\My name the same store.
        private static string StoreName(string location)
        {
            return location.Substring(location.LastIndexOf(':') + 1).Trim('\\');
        }

        private static string StoreFolder(string location)
        {
            return Path.Combine(Path.GetTempPath(), "Cert", StoreName(location).Replace('\\', '/'));
        }

        private static Certificate NewSelfSignedCertificate(Dictionary<string, object> args)
        {
            // A call without -DnsName throws here, while PowerShell's New-SelfSignedCertificate
            // can also work from -Subject.
            object dnsName = args["DnsName"];
            string[] names = (dnsName is object[] ? (object[])dnsName : new[] { dnsName }).Select(Convert.ToString).Where(n => n.Length > 0).ToArray();
            string location = (string)args["CertStoreLocation"];
            DateTime notAfter = args.ContainsKey("NotAfter") ? (DateTime)args["NotAfter"] : DateTime.Now.AddYears(1);

            string store = StoreFolder(location);
            string folder = Path.Combine(store, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Openssl(string.Format("req -x509 -newkey rsa:2048 -nodes -keyout \"{0}/key.pem\" -out \"{0}/cert.pem\" -days {1} -subj \"/CN={2}\" -addext \"subjectAltName=DNS:{3}\"",
                folder, (int)Math.Ceiling((notAfter - DateTime.Now).TotalDays), names[0], string.Join(",DNS:", names)), "");

            Certificate cert = new Certificate
            {
                Thumbprint = new X509Certificate2(Path.Combine(folder, "cert.pem")).Thumbprint,
                Subject = "CN=" + names[0],
                FriendlyName = args.ContainsKey("FriendlyName") ? (string)args["FriendlyName"] : "",
                PSParentPath = "Microsoft.PowerShell.Security\\Certificate::" + StoreName(location),
            };
            Directory.Move(folder, Path.Combine(store, cert.Thumbprint));
            return cert;
        }

        private static FileInfo ExportPfxCertificate(Dictionary<string, object> args)
        {
            Certificate cert = (Certificate)args["Cert"];
            string folder = Path.Combine(StoreFolder(cert.PSParentPath), cert.Thumbprint);
            FileInfo file = new FileInfo((string)args["FilePath"]);
            if (file.Exists && !args.ContainsKey("Force")) throw new IOException("The file '" + file.FullName + "' already exists.");
            Openssl(string.Format("pkcs12 -export -in \"{0}/cert.pem\" -inkey \"{0}/key.pem\" -out \"{1}\" -name \"{2}\" -passout env:PFX_PASSWORD -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1",
                folder, file.FullName, cert.FriendlyName), new NetworkCredential("", (SecureString)args["Password"]).Password);
            file.Refresh();
            return file;
        }

        private static void Openssl(string arguments, string password)
        {
            ProcessStartInfo info = new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true };
            info.EnvironmentVariables["PFX_PASSWORD"] = password;
            using (Process process = Process.Start(info))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("openssl " + arguments.Split(' ')[0] + " failed: " + error);
            }
        }
    }
}
