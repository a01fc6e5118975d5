/*
 * Plays a music clip to other players by taking over the game's voice-chat Recorder. It finds the
 * recorder through reflection, saves its settings, switches it to loop the clip and transmit
 * continuously, and later writes the saved settings back. Start can be called again while a song
 * is already broadcasting, and it saves the originals only when no broadcast is active, so the
 * saved state stays the microphone's. Stop, and any failure inside Start, go through Restore,
 * which clears both flags. All of this state is static and shared.
 */
using System;
using System.Reflection;
using Photon.Voice.Unity;
using UnityEngine;

namespace RepoMusicPlayer
{
    // 通过接管游戏自带的语音 Recorder 来把 AudioClip 广播出去。
    // 借用的是麦克风录音用的那套 PhotonVoice 通道，因此其它客户端上的听者
    // 并不需要安装这个插件就能听到歌。Recorder 类型来自 Photon.Voice.Unity。
    internal static class VoiceBroadcast
    {
        // 拿静态字段 PlayerVoiceChat.instance 的引用（缓存）
        private static readonly FieldInfo InstanceField =
            typeof(PlayerVoiceChat).GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        // 字段 PlayerVoiceChat.recorder
        private static readonly FieldInfo RecorderField =
            typeof(PlayerVoiceChat).GetField("recorder", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// This is set only by SaveOriginals, so Restore writes back to the recorder that was
        /// changed even if the game's instance is replaced later.
        /// </summary>
        private static Recorder _recorder;
        /// <summary>
        /// This is true from a successful Start until Restore runs.
        /// </summary>
        private static bool _active;

        // 保存接管前的 Recorder 参数，停播后原样复原，避免改坏游戏自带的麦克风录音
        private static bool _saved;
        /// <summary>
        /// These values mean something only while _saved is true, and Restore ignores them
        /// otherwise.
        /// </summary>
        private static Recorder.InputSourceType _originalSource;
        private static bool _originalTransmit;
        private static bool _originalVoiceDetection;
        private static AudioClip _originalClip;
        private static bool _originalLoop;

        private static bool _warned; // 避免每次都刷一次"找不到 PlayerVoiceChat"

        public static bool IsActive => _active;

        /// <summary>
        /// If the master-client check throws, the broadcast is refused rather than the error being
        /// passed on.
        /// </summary>
        public static bool CanBroadcast()
        {
            if (!MusicPlayerPlugin.Cfg.Broadcast.Value) return false;
            if (MusicPlayerPlugin.Cfg.HostOnlyBroadcast.Value)
            {
                try { if (!SemiFunc.IsMasterClientOrSingleplayer()) return false; }
                catch { return false; }
            }
            return true;
        }

        /// <summary>
        /// The clip, permission and recorder checks all happen before anything is changed, so a
        /// refusal leaves the microphone untouched.
        /// </summary>
        public static void Start(AudioClip clip)
        {
            if (clip == null) return;
            if (!CanBroadcast()) return;

            var recorder = GetRecorder();
            if (recorder == null) return;

            try
            {
                // When Start switches songs mid-broadcast, this skip stops the previous song's
                // settings from overwriting the saved microphone settings.
                if (!_active) SaveOriginals(recorder);
                recorder.SourceType = Recorder.InputSourceType.AudioClip;
                recorder.AudioClip = clip;
                recorder.LoopAudioClip = true;
                // With voice detection off, quiet passages are not cut out, and TransmitEnabled
                // keeps sending even without push-to-talk.
                recorder.VoiceDetection = false;
                recorder.TransmitEnabled = true;
                // The recorder is restarted so it picks up the new source and clip.
                recorder.RestartRecording();
                _active = true;

                MusicPlayerPlugin.Log.LogInfo("[音乐] 已通过语音通道广播当前歌曲（其它玩家无需插件）。");
            }
            catch (Exception e)
            {
                MusicPlayerPlugin.Log.LogWarning("[音乐] 广播失败：" + e.Message);
                // Any failure ends the broadcast completely, even one that was already playing,
                // and puts the microphone settings back.
                Restore();
            }
        }

        public static void Stop()
        {
            if (!_active) return;
            Restore();
            MusicPlayerPlugin.Log.LogInfo("[音乐] 已停止广播，恢复麦克风。");
        }

        /// <summary>
        /// Both flags are reset even if writing back throws, so a failed restore does not leave the
        /// state stuck as active.
        /// </summary>
        private static void Restore()
        {
            try
            {
                if (_recorder != null && _saved)
                {
                    _recorder.SourceType = _originalSource;
                    _recorder.AudioClip = _originalClip;
                    _recorder.LoopAudioClip = _originalLoop;
                    _recorder.VoiceDetection = _originalVoiceDetection;
                    _recorder.TransmitEnabled = _originalTransmit;
                    _recorder.RestartRecording();
                }
            }
            catch (Exception e)
            {
                MusicPlayerPlugin.Log.LogDebug("[音乐] 恢复麦克风失败：" + e.Message);
            }
            _active = false;
            _saved = false;
        }

        private static void SaveOriginals(Recorder recorder)
        {
            _recorder = recorder;
            _originalSource = recorder.SourceType;
            _originalClip = recorder.AudioClip;
            _originalLoop = recorder.LoopAudioClip;
            _originalVoiceDetection = recorder.VoiceDetection;
            _originalTransmit = recorder.TransmitEnabled;
            _saved = true;
        }

        /// <summary>
        /// A field that reflection could not find is null, and the ?. turns that into a null
        /// recorder instead of an exception.
        /// </summary>
        private static Recorder GetRecorder()
        {
            try
            {
                var vc = InstanceField?.GetValue(null) as PlayerVoiceChat;
                if (vc == null)
                {
                    if (!_warned)
                    {
                        _warned = true;
                        MusicPlayerPlugin.Log.LogInfo("[音乐] 未找到 PlayerVoiceChat，广播模式不可用（仅本地播放）。");
                    }
                    return null;
                }

                var r = RecorderField?.GetValue(vc) as Recorder;
                // The _warned flag is shared by both messages, so only the first missing-recorder
                // case is ever logged.
                if (r == null && !_warned)
                {
                    _warned = true;
                    MusicPlayerPlugin.Log.LogInfo("[音乐] PlayerVoiceChat 上没有 Recorder，广播模式不可用（仅本地播放）。");
                }
                return r;
            }
            catch (Exception e)
            {
                MusicPlayerPlugin.Log.LogDebug("[音乐] 获取 Recorder 失败：" + e.Message);
                return null;
            }
        }
    }
}
