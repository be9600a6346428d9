/*
 * Runs the lines of a script file as commands on a remote host over SSH with password login,
 * taking the host, user, password and script path from command-line switches. Main parses the
 * switches into static fields, prints a banner, waits fifteen seconds, and then either calls
 * sshConnect or prints usage. sshConnect trusts the server only if knownHost finds its key in the
 * user's known_hosts file. It then opens a shell stream and passes each script line to
 * SendCommand, printing the text read back.
 */
using System;
using Microsoft.VisualBasic.Devices;
using Microsoft.VisualBasic.FileIO;
using Renci.SshNet;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SSHMATE {
    sealed class Module1 {
        /// <summary>
        /// These fields stay null until Main sees the matching switch; sshConnect and the host-key
        /// check read them, so Main must fill them first.
        /// </summary>
        private static string strhostname;
        private static string strusername;
        private static string strpassword;
        private static string strscriptFile;

        [STAThread] public static void Main() {
            // A switch is matched anywhere inside an argument, and a later argument with the same
            // switch overwrites the earlier value.
            foreach (var comargs in SSHMATE.My.MyProject.Application.CommandLineArgs) {
                if (comargs.Contains("-h=")) {
                    strhostname = comargs.Replace("-h=", "");
                    // All leading and trailing double quotes are stripped, so -h="srv1" yields
                    // srv1.
                    strhostname = strhostname.TrimEnd('"');
                    strhostname = strhostname.TrimStart('"');
                }

                if (comargs.Contains("-u=")) {
                    strusername = comargs.Replace("-u=", "");
                    strusername = strusername.TrimEnd('"');
                    strusername = strusername.TrimStart('"');
                }

                if (comargs.Contains("-p=")) {
                    strpassword = comargs.Replace("-p=", "");
                    strpassword = strpassword.TrimEnd('"');
                    strpassword = strpassword.TrimStart('"');
                }

                if (comargs.Contains("-s=")) {
                    strscriptFile = comargs.Replace("-s=", "");
                    strscriptFile = strscriptFile.TrimEnd('"');
                    strscriptFile = strscriptFile.TrimStart('"');
                }
            }

            // The banner and wait run before the switches are checked, so the usage text also
            // appears only after the delay.
            freeware();
            // Connects only when four or more arguments give all four switches; else shows usage.
            if (SSHMATE.My.MyProject.Application.CommandLineArgs.Count > 3 && strhostname != null &&
                strusername != null && strpassword != null && strscriptFile != null) {
                sshConnect();
            } else {
                Console.WriteLine("\r");
                Console.WriteLine("[======================> SSHMATE v1.1 <======================]");
                Console.WriteLine("You must enter hostname, username, password, and script");
                Console.WriteLine("Required command line arguments are:");
                Console.WriteLine("-h=hostname");
                Console.WriteLine("-u=username");
                Console.WriteLine("-p=password");
                Console.WriteLine("-s=script\r");
                Console.WriteLine("Example...");
                Console.WriteLine("sshmate.exe -h=\"myhostserver\" -u=\"joesmith\" -p=\"123abc\" -s=\"scriptfile.txt\"");
            }
        }

        private static void freeware() {
            Console.WriteLine("[======================>   FREEWARE   <======================]");
            Console.WriteLine("[ This software is free to use however if you would like to  ]");
            Console.WriteLine("[ remove this banner you can visit our website at            ]");
            Console.WriteLine("[ http://www.sylabex.example and send us a donation and recieve]");
            Console.WriteLine("[ an updated copy with no freeware banner.                   ]");
            Console.WriteLine("[               We appericiate your support!!                ]");
            Console.WriteLine("[======================>   FREEWARE   <======================]");
            // Counts down from 15 to 1 with a one-second sleep per step, printing ..15..14 and so
            // on, for about fifteen seconds in all.
            var waitTimeout = 15;
            Console.Write("Waiting");
            while (waitTimeout != 0) {
                Console.Write(".." + waitTimeout.ToString());
                System.Threading.Thread.Sleep(1000);
                waitTimeout -= 1;
            }
        }

        private static void sshConnect() {
            var connectionInfo = new PasswordConnectionInfo(strhostname, strusername, strpassword);
            var ssh = new SshClient(connectionInfo);
            // Trusts the server only when ~/.ssh/known_hosts lists its host key for this host.
            ssh.HostKeyReceived += (sender, e) => e.CanTrust = knownHost(strhostname, e.HostKeyName, e.HostKey);
            // Any exception from connecting, host-key rejection, reading the script or sending
            // commands ends the run with a single printed message.
            try {
                using (ssh) {
                    ssh.Connect();
                    var fileReader = FileSystem.OpenTextFileReader(strscriptFile);
                    // Requests a terminal of 80 columns by 24 rows (800 by 600 pixels) with a
                    // 1024-byte buffer.
                    var shellStream = ssh.CreateShellStream("terminal1", 80, 24, 800, 600, 1024);
                    using (shellStream) {
                        // The whole script is read at once, and its lines are sent in file order,
                        // with each line's output printed before the next line is sent.
                        var scriptLines = File.ReadAllLines(strscriptFile);
                        foreach (string lines in scriptLines) {
                            Console.WriteLine(SendCommand(lines, shellStream));
                        }
                        shellStream.Close();
                    }
                    ssh.Disconnect();
                    fileReader.Close();
                }
            }

            catch (Exception ex) {
                Console.WriteLine("Connection was terminated: " + ex.Message);
            }
        }

        /// <summary>
        /// Tells whether a line of ~/.ssh/known_hosts, plain or hashed, gives this host this key.
        /// </summary>
        private static bool knownHost(string host, string keyName, byte[] key) {
            // The file is looked up under the current user's profile. If it is absent, no key is
            // trusted.
            var knownHosts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".ssh", "known_hosts");
            if (!File.Exists(knownHosts))
                return false;
            var keyText = Convert.ToBase64String(key);
            foreach (string line in File.ReadAllLines(knownHosts)) {
                // A usable entry needs host patterns, key type and base64 key as its first three
                // fields; shorter lines, such as blank ones, are skipped.
                var fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 3 || fields[1] != keyName || fields[2] != keyText)
                    continue;
                foreach (string name in fields[0].Split(',')) {
                    var hashed = name.Split('|');
                    // A plain name must equal the host exactly. A hashed name |1|salt|hash splits
                    // into four parts, the first empty. It matches when HMAC-SHA1, keyed with the
                    // decoded salt over the host name, gives the stored base64 hash.
                    if (name == host || hashed.Length == 4 && hashed[1] == "1" && hashed[3] == Convert.ToBase64String(
                            new HMACSHA1(Convert.FromBase64String(hashed[2])).ComputeHash(Encoding.UTF8.GetBytes(host))))
                        return true;
                }
            }
            // No line gave this host with this key type and key.
            return false;
        }

        private static string SendCommand(string cmd, ShellStream sh) {
            StreamReader r = null;
            try {
                // The reader and writer share the shell stream, and AutoFlush sends the command as
                // soon as it is written.
                r = new StreamReader(sh);
                var w = new StreamWriter(sh);
                w.AutoFlush = true;
                w.WriteLine(cmd);
                // Polls every 500 ms, with no time limit, until the stream holds data, then
                // returns what the reader reads. Errors pass up to sshConnect's handler.
                while (sh.Length == 0)
                    Thread.Sleep(500);
            }
            catch (Exception ex) {
                throw;
            }
            return r.ReadToEnd();
        }
    }
}
