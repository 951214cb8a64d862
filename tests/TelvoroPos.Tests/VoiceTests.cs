/*
 * Checks that, off Windows, a payment announcement launches espeak-ng. A fake script placed first
 * on PATH records the arguments it gets and the text it reads from stdin into a log. The test
 * polls up to 10 s for that log and then checks the spoken Mandarin text. PATH is restored and the
 * temp folder removed in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Telvoro.Pos.Core;
using Xunit;

namespace TelvoroPos.Tests
{
    /// <summary>Voice under Mono, through the System.Speech stand-in (stubs/System.Speech).</summary>
    public class VoiceTests
    {
        [Fact]
        public void AnnouncePay_UnderMono_RunsEspeakNgInMandarin()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) return;
            // A fake espeak-ng first on PATH records its arguments and the text it is given.
            string dir = Path.Combine(Path.GetTempPath(), "telvoro-voice-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string log = Path.Combine(dir, "log.txt");
            string fake = Path.Combine(dir, "espeak-ng");
            // Writing to .tmp and then moving it makes the log appear only once complete, so the
            // poll never reads a partial file.
            File.WriteAllText(fake, "#!/bin/sh\n{ echo \"$@\"; cat; } > '" + log + ".tmp' && mv '" + log + ".tmp' '" + log + "'\n");
            Process.Start("chmod", "+x " + fake).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try
            {
                Voice.Enabled = true;
                // The amount 12.3 is expected to be spoken as 12元3角.
                Voice.AnnouncePay(12.3, "微信");
                var sw = Stopwatch.StartNew();
                while (!File.Exists(log) && sw.ElapsedMilliseconds < 10000) Thread.Sleep(50);
                // If the poll timed out, reading the missing log throws and fails the test.
                string said = File.ReadAllText(log);
                Assert.Contains("收款成功，微信12元3角", said);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                // Cleanup IO errors are swallowed so they cannot replace the assertion's outcome.
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }
    }
}
