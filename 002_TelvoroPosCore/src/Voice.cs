/*
 * Speaks payment and recharge announcements. MoneyText builds the amount wording, and the text
 * goes to a lazily created, shared SpeechSynthesizer, or to a SAPI COM voice when the synthesizer
 * cannot be created. The engine-setup and COM-speech paths lock one shared object, so engine state
 * is built once and shared across threads. A failed synthesizer start is retried only after 60 s.
 * Announce does nothing while Enabled is false and swallows every error, whereas SelfTest speaks
 * regardless of Enabled and reports which path it used.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Speech.Synthesis;
using System.Text;
using System.Threading;

namespace Telvoro.Pos.Core
{
    /// <summary>
    /// 收款语音播报：「收款成功，[支付方式][合计金额]」，金额按元+角+分读出。
    /// 语音引擎经 System.Speech 实现，失败时经 SAPI COM 备用通道发声。
    /// </summary>
    public static class Voice
    {
        /// <summary>播报开关。</summary>
        public static bool Enabled { get; set; } = true;

        /// <summary>到账播报。amount=实收合计；payLabel=支付方式名称（可空）。</summary>
        public static void AnnouncePay(double amount, string payLabel)
        {
            // For example, 12.3 with label 微信 gives "收款成功，微信12元3角". A blank label drops out
            // entirely.
            Announce("收款成功，" + PayText(payLabel) + MoneyText(amount));
        }

        /// <summary>会员充值到账播报。
        /// 充值金额为负时播「充值退款」。
        /// bonus&gt;0 时在播报里带出赠送金额。</summary>
        public static void AnnounceRecharge(double amount, string payLabel, double bonus = 0)
        {
            // The epsilon keeps tiny rounding noise such as -1e-9 from reading as a refund.
            // MoneyText drops the sign, so -20 is spoken as "20元".
            if (amount < -0.0000001)
            {
                Announce("充值退款，" + PayText(payLabel) + MoneyText(amount));
                return;
            }
            var text = "充值成功，" + PayText(payLabel) + MoneyText(amount);
            // The bonus is added only when positive, using the same epsilon. For example, 100 with
            // bonus 20 gives "…100元，赠送20元".
            if (bonus > 0.0000001) text += "，赠送" + MoneyText(bonus);
            Announce(text);
        }

        private static string PayText(string payLabel)
        {
            return string.IsNullOrWhiteSpace(payLabel) ? "" : payLabel.Trim();
        }

        /// <summary>金额朗读：按元+角+分（如 12.3 → 12元3角；0.35 → 0元3角5分；正好整元 → 12元）。</summary>
        public static string MoneyText(double amount)
        {
            // Works in whole fen from the absolute value. For example, 0.35 becomes 35 fen: yuan
            // 0, jiao 3, fen 5, read as "0元3角5分".
            long fen = (long)Math.Round(Math.Abs(amount) * 100);
            long yuan = fen / 100;
            long jiao = (fen % 100) / 10;
            long fenPart = fen % 10;
            if (jiao == 0 && fenPart == 0) return yuan + "元";
            if (fenPart == 0) return yuan + "元" + jiao + "角";
            // 12.05 gives 1205 fen with jiao 0 and fen 5, read as "12元零5分". The 零 marks the
            // skipped jiao.
            if (jiao == 0) return yuan + "元零" + fenPart + "分";
            return yuan + "元" + jiao + "角" + fenPart + "分";
        }

        /// <summary>
        /// Guards every engine field below. Both EnsureSynth and EnsureComVoice take it, so only
        /// one initialization runs at a time.
        /// </summary>
        static readonly object Lock = new object();
        static SpeechSynthesizer _synth;

        /// <summary>
        /// SAPI COM 备用通道：SpeechSynthesizer 初始化失败时经 COM 直接发声。
        /// </summary>
        static object _comVoice;
        static bool _comOk;

        // 初始化失败后退避重试；_speakable 为真时 EnsureSynth 直接复用就绪引擎。
        static bool _tried;
        /// <summary>
        /// Set only after a successful init and never cleared afterwards, so a working synthesizer
        /// is reused for the rest of the process.
        /// </summary>
        static bool _speakable;
        static string _lastError;
        static string _voiceName;
        /// <summary>
        /// Tick count of the last failure, used for the 60 s backoff. The int subtraction in
        /// EnsureSynth still gives the right gap when TickCount wraps.
        /// </summary>
        static int _failTicks;

        /// <summary>预热：后台单次初始化 TTS 引擎，避免首笔播报卡顿；失败下次播报惰性重试。</summary>
        public static void Prepare()
        {
            // Fire-and-forget. A failure is only recorded in _lastError and the backoff fields.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate { EnsureSynth(); });
        }

        /// <summary>「测试播放」用：发起一次测试播报并返回诊断摘要。</summary>
        public static string SelfTest()
        {
            var sb = new StringBuilder();
            sb.Append(Enabled ? "开关：已开启" : "开关：已关闭（收款时不会播报，请打开开关）");
            // Within 60 s of a failed init this returns null, so the COM branch is tried instead.
            var s = EnsureSynth();
            try
            {
                if (s != null)
                {
                    sb.Append("\n语音引擎：已就绪，音色：").Append(_voiceName ?? "系统默认");
                    // Cancels any queued announcement so the test phrase plays at once.
                    s.SpeakAsyncCancelAll();
                    SpeakOrFallback(s, "测试播放，收款成功，微信十二元三角");
                }
                else if (EnsureComVoice())
                {
                    // SpeechSynthesizer 不可用 → 经 COM 备用通道播。
                    sb.Append("\n语音引擎：系统语音组件异常，已自动切换备用播报通道（仍可正常播报）");
                    if (!string.IsNullOrEmpty(_lastError)) sb.Append("\n异常摘要：").Append(_lastError);
                    ComSpeak("测试播放，收款成功，微信十二元三角");
                }
                else
                {
                    sb.Append("\n语音引擎：不可用");
                    if (!string.IsNullOrEmpty(_lastError)) sb.Append("（").Append(_lastError).Append("）");
                    sb.Append("\n请检查系统是否安装中文语音（控制面板 → 语音识别 → 文字转语音），");
                    sb.Append("或稍后重试（引擎瞬时故障会自动恢复）。");
                    return sb.ToString();
                }
                sb.Append("\n已发起测试播报——若听到本句则播报链路正常；");
            }
            catch (Exception ex)
            {
                sb.Append("\n测试播报发起失败：").Append(DescribeError(ex));
            }
            sb.Append("\n若此处无声：请检查系统音量、默认输出设备（多声卡/HDMI 机器注意默认设备是否接音箱）。");
            sb.Append("\n若此处有声但收款无声：请反馈开发排查播报挂点。");
            return sb.ToString();
        }

        static void Announce(string text)
        {
            if (!Enabled) return;
            try { SpeakAny(text); }
            catch (Exception) { /* 语音播报失败不影响收款 */ }
        }

        /// <summary>优先 SpeechSynthesizer；不可用则经 COM 备用通道发声。</summary>
        static void SpeakAny(string text)
        {
            var s = EnsureSynth();
            if (s != null)
            {
                s.SpeakAsyncCancelAll(); // 新一笔到账：不播旧单残余
                SpeakOrFallback(s, text);
                return;
            }
            if (EnsureComVoice()) ComSpeak(text);
        }

        /// <summary>
        /// COM 备用通道：经 ProgID「SAPI.SpVoice」激活语音对象，绕开 SpeechSynthesizer 直接发声。
        /// </summary>
        static bool EnsureComVoice()
        {
            lock (Lock)
            {
                // A created COM voice is reused. A failed creation leaves _comOk false, so the
                // next call tries again with no backoff.
                if (_comOk && _comVoice != null) return true;
                try
                {
                    var t = Type.GetTypeFromProgID("SAPI.SpVoice");
                    if (t == null) return false;
                    _comVoice = Activator.CreateInstance(t);
                    _comOk = true;
                    _voiceName = "备用 SAPI 通道";
                    return true;
                }
                catch (Exception) { _comVoice = null; _comOk = false; return false; }
            }
        }

        static void ComSpeak(string text)
        {
            lock (Lock)
            {
                // Late-bound call, since no interop type is referenced. Holding the lock
                // serializes COM speak calls.
                try { _comVoice.GetType().InvokeMember("Speak", BindingFlags.InvokeMethod, null, _comVoice, new object[] { text, 1 }); }
                catch (Exception) { /* 备用通道也失败不影响收款 */ }
            }
        }

        /// <summary>报错摘要：SAPI 接口异常给短句，其余截断到 160 字。</summary>
        static string DescribeError(Exception e)
        {
            string msg = e?.Message ?? "";
            // Detection works by substring of the exception message. Any of the three markers
            // returns the fixed sentence instead of the message.
            if (msg.IndexOf("ISpDataKey", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("0x80004002", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("E_NOINTERFACE", StringComparison.OrdinalIgnoreCase) >= 0)
                return "系统语音组件（SAPI）接口异常：不支持此接口（常见于 Win7 精简系统、或装有替换/劫持系统语音的第三方软件），已自动改用备用播报通道";
            // Long messages are cut. For example, a 200-character message keeps its first 160
            // characters plus "…".
            return msg.Length > 160 ? msg.Substring(0, 160) + "…" : msg;
        }

        /// <summary>SSML 播报失败则降级 SpeakAsync 原文。</summary>
        static void SpeakOrFallback(SpeechSynthesizer s, string text)
        {
            // If starting the SSML prompt throws, the plain text is queued instead.
            try { s.SpeakSsmlAsync(BuildSsml(text)); }
            catch (Exception) { s.SpeakAsync(text); }
        }

        /// <summary>SSML 包装：音调稍降。</summary>
        static string BuildSsml(string text)
        {
            return "<speak version=\"1.0\" xmlns=\"http://www.w3.org/2001/10/synthesis\" xml:lang=\"zh-CN\">" +
                   "<prosody pitch=\"-10%\">" + XmlEscape(text) + "</prosody>" +
                   "</speak>";
        }

        static string XmlEscape(string text)
        {
            // Only element content needs escaping here. "&" is replaced first so the entities
            // added afterwards are not escaped again.
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// 惰性初始化：
        ///  - _speakable 为真则直接复用，
        ///  - 初始化失败退避 60s 后下次播报自动重试，
        ///    输出挂到默认音频设备，音色枚举失败不影响播报。
        /// </summary>
        static SpeechSynthesizer EnsureSynth()
        {
            lock (Lock)
            {
                // Fast path once the synthesizer has been built successfully.
                if (_speakable && _synth != null) return _synth;
                // On the first call _tried is false, so initialization is attempted. After a
                // failure, calls within 60000 ms return null without retrying.
                if (_tried && Environment.TickCount - _failTicks < 60000) return null;
                _tried = true;
                try
                {
                    var s = new SpeechSynthesizer();
                    s.SetOutputToDefaultAudioDevice();
                    // SpeechSynthesizer.Rate runs from -10 to 10, so 2 is slightly faster than
                    // normal.
                    s.Rate = 2;
                    _voiceName = null;
                    try
                    {
                        InstalledVoice pick = null;      // 备选：中文语音
                        foreach (var v in s.GetInstalledVoices())
                        {
                            if (!v.Enabled || v.VoiceInfo == null) continue;
                            // Only enabled voices whose culture language is zh are considered.
                            if (v.VoiceInfo.Culture != null && "zh".Equals(v.VoiceInfo.Culture.TwoLetterISOLanguageName,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                string n = (v.VoiceInfo.Name ?? "").ToLowerInvariant();
                                if (n.Contains("huihui") || n.Contains("xiaoxiao") || n.Contains("xiaoyi")
                                    || n.Contains("yaoyao") || n.Contains("hanhan"))
                                {
                                    // A preferred name is selected at once. Clearing pick keeps
                                    // the fallback assignment below from overriding it.
                                    s.SelectVoice(v.VoiceInfo.Name); _voiceName = v.VoiceInfo.Name; pick = null; break;
                                }
                                // Otherwise the first zh voice found is kept as the fallback. With
                                // no zh voice the default voice stays and _voiceName remains null.
                                if (pick == null) pick = v;
                            }
                        }
                        if (pick != null) { s.SelectVoice(pick.VoiceInfo.Name); _voiceName = pick.VoiceInfo.Name; }
                    }
                    catch (Exception) { /* 枚举音色失败沿用默认音色 */ }
                    _synth = s;
                    _speakable = true;
                    _lastError = null;
                    return _synth;
                }
                catch (Exception ex)
                {
                    _synth = null;
                    _speakable = false;
                    // Kept for SelfTest, which shows this summary when no engine is available.
                    _lastError = DescribeError(ex);
                    _failTicks = Environment.TickCount;
                    return null;
                }
            }
        }

    }
}
