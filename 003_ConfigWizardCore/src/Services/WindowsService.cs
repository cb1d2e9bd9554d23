/*
 * Controls an agent as a Windows service, with the same members as LinuxService. Existence is
 * checked through WMI Win32_Service, with a PowerShell Get-Service fallback. sc.exe creates,
 * reconfigures and deletes the service and sets its failure action, ServiceController starts and
 * stops it with 10-second waits, and SetServiceAccount changes the logon account through WMI and
 * grants the rights that account needs. Status and IsInstalled are computed on every read, so each
 * status check repeats the WMI query.
 */
using ConfigWizard.Core.Model;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;

namespace ConfigWizard.Core.Services
{
    public class WindowsService : IAgentService
    {

        #region ...properties...

        public string Name { get; set; }

        public string Description { get; set; }

        public Credential Credential { get; set; }

        public string[] Arguments { get; set; }

        public string Path { get; set; }

        [JsonIgnore]
        public bool IsInstalled
        {
            get
            {
                try
                {
                    // EscapeWql doubles backslashes and escapes quotes so Name fits inside the
                    // single-quoted WQL literal, e.g. a\b'c becomes a\\b\'c; any matching row
                    // counts as installed.
                    var mgmtObject = new ManagementObjectSearcher("root\\cimv2", $"select * from Win32_Service WHERE Name = '{EscapeWql(Name)}'");
                    return mgmtObject.Get().Count > 0;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error: {ex.Message}. Trying PowerShell fallback...");
                }

                // PowerShell fallback
                try
                {
                    // Single quotes are doubled for the PowerShell literal, e.g. O'B becomes
                    // 'O''B'. -EncodedCommand takes the Base64 of the UTF-16LE text, so no
                    // command-line quoting is needed.
                    string command = $"Get-Service -Name '{Name?.Replace("'", "''")}' | Select-Object -ExpandProperty Name";
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = "powershell";
                    psi.Arguments = "-EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
                    psi.RedirectStandardOutput = true;
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;

                    using (Process proc = Process.Start(psi))
                    {
                        string output = proc.StandardOutput.ReadToEnd().Trim();
                        proc.WaitForExit();
                        // A missing service makes Get-Service write its error to standard error,
                        // which is not captured; the output is then empty and the result is false.
                        // Only an exact match of the trimmed output counts.
                        if (output == Name)
                            return true;
                    }
                }
                catch (Exception psEx)
                {
                    Console.WriteLine($"Errore PowerShell: {psEx.Message}");
                }

                return false;
            }
        }

        [JsonIgnore]
        public string Status
        {
            get
            {
                if (!IsInstalled) return "Not Installed";

                try
                {
                    using (ServiceController sc = new ServiceController(Name))
                    {
                        // Returns ServiceControllerStatus names such as Running, Stopped,
                        // StartPending, StopPending and Paused. Start, Stop, Restart and Uninstall
                        // compare against these strings, and any error yields "Invalid".
                        var status = sc.Status;
                        return status.ToString();
                    }
                }
                catch
                {
                    return "Invalid";
                }
            }
        }
        #endregion

        #region ...methods...


        private static string EscapeWql(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private void GrantUserLogOnAsAService(string userName)
        {
            var lsaWrapper = new LsaWrapper();
            // SeServiceLogonRight is the Windows "Log on as a service" right, which a user account
            // needs in order to run a service.
            lsaWrapper.SetRight(userName, "SeServiceLogonRight");
            Console.WriteLine($"Logon as a Service right is granted successfully to {userName}");
        }

        /// <summary>
        /// Applies Credential to every service that WMI returns for Name, then grants the logon
        /// right and Modify access below the application directory. A failed Change throws before
        /// either grant. When no service matches, the loop is skipped but both grants still run.
        /// Credential must be set.
        /// </summary>
        public void SetServiceAccount()
        {
            ManagementObjectSearcher mgmtObject = new ManagementObjectSearcher("root\\cimv2", $"select * from Win32_Service WHERE Name = '{EscapeWql(Name)}'");

            // Sie können da auch LocalSystem oder NetworkService verwenden!
            foreach (ManagementObject service in mgmtObject.Get())
            {
                // Win32_Service.Change takes eleven positional arguments; null leaves a setting
                // unchanged, so only StartName and StartPassword are set. Any result but 0 means
                // the account was not changed.
                uint resultCode = (uint)service.InvokeMethod("Change", new object[] { null, null, null, null, null, null, Credential.UserName, Credential.Password, null, null, null });
                if (resultCode != 0) throw new Exception("Unable to change the account of the service " + Name + ": Win32_Service.Change returned " + resultCode);
            }

            GrantUserLogOnAsAService(Credential.UserName);

            // Berechtigung des Arbeitsverzeichnisses für das Anmeldekonto erweitern
            string strDirectory = Directory.GetParent(AppContext.BaseDirectory).FullName;
            PropagateSecurity(Credential.UserName, strDirectory); 
        }

        /// <summary>
        /// Reads StartName, the logon account, of the first matching service. WMI does not expose
        /// the password, so it is left empty; when no service matches, Credential is left
        /// unchanged.
        /// </summary>
        public void LoadServiceAccount()
        {
            ManagementObjectSearcher mgmtObject = new ManagementObjectSearcher("root\\cimv2", $"select * from Win32_Service WHERE Name = '{EscapeWql(Name)}'");

            ManagementObjectCollection resultCollection = mgmtObject.Get();
            if (resultCollection.Count <= 0) return;

            ManagementObject service = resultCollection.Cast<ManagementObject>().FirstOrDefault();
            if (service != null)
                Credential = new Credential(service["StartName"].ToString(), "");
        }

        // Dem Konto in UserId Änderungsrechte auf die Unterordner und Dateien
        // des Verzeichnisses Directory erteilen.
        private void PropagateSecurity(string userid, string directory)
        {
            // Both rules use InheritOnly, so the directory itself gains nothing: the first rule
            // reaches subfolders through ContainerInherit and the second reaches files through
            // ObjectInherit, each granting Modify.
            DirectoryInfo info = new DirectoryInfo(directory);
            DirectorySecurity security = info.GetAccessControl();
            
            // Unterordner:
            security.AddAccessRule
              (new FileSystemAccessRule
                (userid, FileSystemRights.Modify,
                 InheritanceFlags.ContainerInherit,
                 PropagationFlags.InheritOnly, AccessControlType.Allow));

            // Dateien:
            security.AddAccessRule
              (new FileSystemAccessRule
                (userid, FileSystemRights.Modify,
                 InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow));

            info.SetAccessControl(security);
        }

        public void Install()
        {
            // create makes a new service and config rewrites an existing one, so Install can be
            // run again for the same Name.
            string sc = "create";
            if (IsInstalled) sc = "config";

            try
            {
                // sc.exe expects a space after each option's '='. E.g. Name N, Description D, Path
                // C:\a\x.exe and Arguments ["/A=1"] give: create "N" start= auto displayname= "D"
                // binpath= "\"C:\a\x.exe\" /A=1". Quotes inside arguments become \". Arguments
                // must not be null, because string.Join would throw.
                string param = " " + sc + " \"" + Name + "\" start= auto displayname= \"" + Description + "\" binpath= \"\\\"" + Path + "\\\" " + string.Join(" ", Arguments).Replace("\"", "\\\"") + "\"";
                string exe = "sc.exe";

                Process p = new Process();
                p.StartInfo = new ProcessStartInfo() { FileName = exe, Arguments = param, UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                p.Start();
                p.WaitForExit();
                string result = "";

                while (!p.StandardOutput.EndOfStream) { result += p.StandardOutput.ReadLine(); }

                // The collected standard output of sc.exe goes into the exception text.
                if (p.ExitCode != 0) throw new Exception("Unable to create the service " + Name + ": " + result);

                // Sets the failure action to restart the service 5000 ms after it fails, with a
                // reset period of 0 seconds for the failure count.
                param = " failure \"" + Name + "\" reset=0 actions= restart/5000";

                p = new Process();
                p.StartInfo = new ProcessStartInfo() { FileName = exe, Arguments = param, UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                p.Start();
                p.WaitForExit();
                result = "";

                while (!p.StandardOutput.EndOfStream) { result += p.StandardOutput.ReadLine(); }

                if (p.ExitCode != 0) throw new Exception("Unable to create the service " + Name + ": " + result);

            }
            catch
            {
                throw;
            }

            // The account change runs only when the service exists after sc.exe finishes, and it
            // uses Credential, which must be set.
            if (IsInstalled)
                SetServiceAccount();
        }

        public void Start()
        {
            // Running and StartPending mean there is nothing to do. Any other status, including
            // Not Installed, tries a start; a failure, or a wait longer than 10 s, surfaces as a
            // plain Exception carrying the inner message.
            if (Status == "Running" || Status == "StartPending")
                return;

            using (ServiceController sc = new ServiceController(Name))
            {
                try
                {
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                }
                catch (Exception ex)
                {
                    throw new Exception("Unable to start the service " + Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The status check runs on the caller's thread, while Start and the 10-second wait run on
        /// a thread-pool thread; sc is disposed after they finish.
        /// </summary>
        public async Task StartAsync()
        {
            if (Status == "Running" || Status == "StartPending")
                return;

            using (ServiceController sc = new ServiceController(Name))
            {
                try
                {
                    await Task.Run(() =>
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    });
                }
                catch (Exception ex)
                {
                    throw new Exception("Unable to start the service " + Name + ": " + ex.Message);
                }
            }
        }

        public void Stop()
        {
            // Stopped and StopPending return at once; any other status, including Not Installed,
            // tries a stop and wraps any failure.
            if (Status == "Stopped" || Status == "StopPending")
                return;

            using (ServiceController sc = new ServiceController(Name))
            {
                try
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                }
                catch (Exception ex)
                {
                    throw new Exception("Unable to stop the service " + Name + ": " + ex.Message);
                }
            }
        }

        public async Task StopAsync()
        {
            if (Status == "Stopped" || Status == "StopPending")
                return;

            using (ServiceController sc = new ServiceController(Name))
            {
                try
                {
                    await Task.Run(() =>
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                    });
                }
                catch (Exception ex)
                {
                    throw new Exception("Unable to stop the service " + Name + ": " + ex.Message);
                }
            }
        }

        public void Restart()
        {
            // Only a running or paused service is stopped first; Start then does nothing if the
            // service is still Running or StartPending.
            if (Status == "Running" || Status == "Paused") 
                Stop();

            Start();
        }

        public void Uninstall()
        {
            if (!IsInstalled) return;

            // Only a Running service is stopped first; other states go straight to sc delete, and
            // a non-zero exit code throws with its output.
            if (Status == "Running")
                Stop();

            try
            {

                string param = "delete \"" + Name + "\"";
                string exe = "sc.exe";

                using (Process p = new Process()
                {
                    StartInfo = new ProcessStartInfo() { FileName = exe, Arguments = param, UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true }
                })
                {
                    p.Start();
                    p.WaitForExit();
                    string result = "";

                    while (!p.StandardOutput.EndOfStream) { result += p.StandardOutput.ReadLine(); }

                    if (p.ExitCode != 0) throw new Exception("Unable to delete the service " + Name + ": " + result);
                }

            }
            catch
            {
                throw;
            }
        }

        #endregion

    }
}
