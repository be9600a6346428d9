using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SSHMATE.Tests {
    /// <summary>
    /// Runs the built sshmate.exe under mono as a user would; every run waits behind the banner.
    /// The SSH runs need the server that tests/sshd.sh starts.
    /// </summary>
    public class SshmateTests {
        /// <summary>Runs sshmate with HOME set to home, or left as it is when home is null.</summary>
        private static string Run(string home, params string[] args) {
            var exe = Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/sshmate.exe");
            var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
            if (home != null) start.Environment["HOME"] = home;
            start.ArgumentList.Add(exe);
            foreach (var arg in args) start.ArgumentList.Add(arg);
            using (var process = Process.Start(start)) {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact] public void TooFewArgumentsShowBannerCountdownAndUsage() {
            var output = Run(null, "-h=onlyone");
            Assert.Contains("FREEWARE", output);
            Assert.Contains("Waiting..15..14..13..12..11..10..9..8..7..6..5..4..3..2..1", output);
            Assert.Contains("You must enter hostname, username, password, and script", output);
            Assert.EndsWith("-s=\"scriptfile.txt\"" + Environment.NewLine, output);
        }

        [Fact] public void ScriptLinesRunInOrderOverSsh() {
            var written = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var script = Path.GetTempFileName();
            // A reply may come out with the next line, so a last line follows the checked ones.
            File.WriteAllLines(script, new[] {
                "echo first-$((40+2))", "whoami > " + written, "echo second-$((6*9))", "echo end" });
            var output = Run(null, "-h=127.0.0.1", "-u=\"sshmate\"", "-p=sshmate-test", "-s=" + script);
            var first = output.IndexOf("first-42");
            Assert.True(first > 0, output);
            Assert.True(output.IndexOf("second-54") > first, output);
            Assert.Equal("sshmate", File.ReadAllText(written).Trim());
            File.Delete(written);
            // With no ~/.ssh/known_hosts listing the server's key, nothing is sent to it.
            var emptyHome = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            output = Run(emptyHome, "-h=127.0.0.1", "-u=sshmate", "-p=sshmate-test", "-s=" + script);
            Assert.Contains("Connection was terminated", output);
            Assert.False(File.Exists(written), output);
            Directory.Delete(emptyHome);
            File.Delete(script);
        }

        [Fact] public void WrongPasswordTerminatesConnection() {
            var script = Path.GetTempFileName();
            var output = Run(null, "-h=127.0.0.1", "-u=sshmate", "-p=wrong", "-s=" + script);
            Assert.Contains("Connection was terminated", output);
            File.Delete(script);
        }
    }
}
