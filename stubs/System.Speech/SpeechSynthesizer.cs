// A stand-in for System.Speech (absent from Mono), for tests and tries on Linux: an unsigned
// assembly named System.Speech 4.0.0.0 holding only the members Voice.cs uses. It speaks through
// `espeak-ng -v cmn` (Mandarin); nothing here runs on Windows, where the real assembly is used.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace System.Speech.Synthesis
{
    /// <summary>Speaks text by starting espeak-ng; one utterance at a time.</summary>
    public sealed class SpeechSynthesizer
    {
        private readonly object _gate = new object();
        private Process _current;

        /// <summary>-10..10 as in System.Speech; mapped onto espeak-ng's words per minute.</summary>
        public int Rate { get; set; }

        /// <summary>espeak-ng plays on the default device already.</summary>
        public void SetOutputToDefaultAudioDevice()
        {
        }

        /// <summary>The one voice this stand-in offers: espeak-ng's Mandarin.</summary>
        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            return new ReadOnlyCollection<InstalledVoice>(new List<InstalledVoice>
            {
                new InstalledVoice(new VoiceInfo("cmn", new CultureInfo("zh-CN")))
            });
        }

        public void SelectVoice(string name)
        {
        }

        public Prompt SpeakAsync(string textToSpeak)
        {
            return Start(textToSpeak, false);
        }

        public Prompt SpeakSsmlAsync(string textToSpeak)
        {
            return Start(textToSpeak, true);
        }

        /// <summary>Stops the utterance still playing.</summary>
        public void SpeakAsyncCancelAll()
        {
            lock (_gate)
            {
                try
                {
                    if (_current != null && !_current.HasExited) _current.Kill();
                }
                catch (Exception)
                {
                }
                _current = null;
            }
        }

        private Prompt Start(string text, bool ssml)
        {
            var psi = new ProcessStartInfo("espeak-ng")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true
            };
            psi.Arguments = "-v cmn -s " + (175 + Rate * 15).ToString(CultureInfo.InvariantCulture) + (ssml ? " -m" : "") + " --stdin";
            lock (_gate)
            {
                _current = Process.Start(psi);
                // The text goes through stdin as UTF-8 bytes, so no quoting of arguments is needed.
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                _current.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                _current.StandardInput.Close();
            }
            return new Prompt();
        }
    }

    /// <summary>What SpeakAsync returns.</summary>
    public class Prompt
    {
        internal Prompt()
        {
        }
    }

    public class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo info)
        {
            VoiceInfo = info;
        }

        public bool Enabled
        {
            get { return true; }
        }

        public VoiceInfo VoiceInfo { get; private set; }
    }

    public class VoiceInfo
    {
        internal VoiceInfo(string name, CultureInfo culture)
        {
            Name = name;
            Culture = culture;
        }

        public string Name { get; private set; }

        public CultureInfo Culture { get; private set; }
    }
}
