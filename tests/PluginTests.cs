/*
 * Drives the music player plugin end to end through a test Host that is built from optional
 * playlist text plus named music files and disposed after each test. Tests press keys or advance
 * time, then check the text the host returns or records. From these checks, F9 is next, F7
 * previous, F8 pause or resume, F10 and F6 change the volume, and F5 reloads the playlist. Tests
 * that need other settings change the static MusicPlayerPlugin.Cfg values after the Host is built.
 */
using System;
using System.IO;
using System.Linq;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

namespace RepoMusicPlayer.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Shared audio bytes, which the WAV test expects to decode as a 20-second mono clip at
        /// 8000 Hz; this is long enough that no track ends during a test.
        /// </summary>
        private static readonly byte[] Long = Host.Wav(20);
        private static readonly (string, byte[])[] ThreeTracks = { ("a.wav", Long), ("b.wav", Long), ("c.wav", Long) };

        [Fact]
        public void StartWritesTheConfigThePlaylistAndTheMusicFolder()
        {
            using var host = new Host(null, ("a.wav", Long));

            // Expects the start message to report one loaded track.
            Assert.Contains("已加载：1 首", host.Output);
            var cfg = File.ReadAllText(Host.CfgPath);
            // Every setting and key binding must appear as its own "name = " line in the config,
            // from the enable switch through the volume keys to the reload key.
            foreach (var key in new[] { "启用", "音量", "随机播放", "循环播放", "常驻显示状态", "广播给所有玩家", "仅房主可广播",
                                        "下一首", "上一首", "暂停/继续", "音量 +", "音量 -", "重载列表" })
                Assert.Contains($"\n{key} = ", cfg);
            Assert.StartsWith("# R.E.P.O. 音乐播放器播放列表", File.ReadAllText(Playlist.FilePath));
            Assert.True(Directory.Exists(Playlist.MusicDir));
        }

        [Fact]
        public void PlaylistKeepsLocalFilesAndLinksInOrderAndFallsBackToTheMusicFolder()
        {
            var elsewhere = Path.Combine(Path.GetTempPath(), "elsewhere.ogg");
            File.WriteAllBytes(elsewhere, Long);
            // Traced: "#a.wav" is a comment even though a file by that name exists, and the blank
            // line is skipped. "b.wav" resolves into the music folder, the absolute path and the
            // trimmed link are kept as written, and the missing "gone.wav" is dropped. The final
            // "a.wav" resolves last.
            using (new Host($"#a.wav\n\nb.wav\n{elsewhere}\n  https://example.com/radio.mp3  \ngone.wav\na.wav\n", ("#a.wav", Long), ("a.wav", Long), ("b.wav", Long)))
                Assert.Equal(new[] { Path.Combine(Playlist.MusicDir, "b.wav"), elsewhere, "https://example.com/radio.mp3", Path.Combine(Playlist.MusicDir, "a.wav") },
                             Playlist.Load());

            // No entry: the music folder's audio files, sorted, other files ignored.
            using (new Host("# only comments\n", ("b.WAV", Long), ("notes.txt", Long), ("C.flac", Long), ("a.mp3", Long)))
                Assert.Equal(new[] { "a.mp3", "b.WAV", "C.flac" }, Playlist.Load().Select(Path.GetFileName));
        }

        [Fact]
        public void NextAndPreviousWrapBothWaysShufflePicksAnotherAndReloadPlaysTheNewFirstTrack()
        {
            using var host = new Host(null, ThreeTracks);
            // With nothing playing, the first "next" starts track a.
            host.Press(KeyCode.F9, "[GUI] ♪ a");
            host.Press(KeyCode.F9, "[GUI] ♪ b");
            host.Press(KeyCode.F7, "[GUI] ♪ a");
            // Previous from a wraps to the last track, c, and the next step wraps from c back to
            // a.
            host.Press(KeyCode.F7, "[GUI] ♪ c");
            host.Press(KeyCode.F9, "[GUI] ♪ a");

            File.WriteAllText(Playlist.FilePath, "c.wav\nb.wav\n");
            // Reload reports two tracks and starts the new first entry, c.
            Assert.Contains("播放列表已加载：2 首", host.Press(KeyCode.F5, "[GUI] ♪ c"));

            MusicPlayerPlugin.Cfg.Shuffle.Value = true;
            // Shuffle avoids the current track c, so it picks from the others.
            Assert.DoesNotContain("♪ c", host.Press(KeyCode.F9, "[GUI] ♪ "));
        }

        [Fact]
        public void ShuffleWithOneTrackPlaysIt()
        {
            using var host = new Host(null, ("a.wav", Long));
            MusicPlayerPlugin.Cfg.Shuffle.Value = true;
            // With only one track there is nothing else to pick, so shuffle must still play a.
            host.Press(KeyCode.F9, "[GUI] ♪ a");
        }

        [Fact]
        public void PauseStartsThenPausesAndResumes()
        {
            using var host = new Host(null, ThreeTracks);
            // Pause with nothing playing starts playback instead of doing nothing.
            host.Press(KeyCode.F8, "[GUI] ♪ a");
            host.Press(KeyCode.F8, "[GUI] 已暂停");
            host.Press(KeyCode.F8, "[GUI] 继续播放");
            Assert.DoesNotContain("♪", host.Run(0.1));   // still playing a, not skipped to the next
        }

        [Fact]
        public void VolumeStepsByFivePercentWithinItsRangeAndIsSaved()
        {
            using var host = new Host(null);
            // The default volume is 60%, so one step up gives 65%, and the change is written to
            // the config at once.
            host.Press(KeyCode.F10, "[GUI] 音量 65%");
            Assert.Contains("\n音量 = 0.65", File.ReadAllText(Host.CfgPath));
            host.Press(KeyCode.F6, "[GUI] 音量 60%");

            MusicPlayerPlugin.Cfg.Volume.Value = 0.98f;
            // 0.98 plus 0.05 is clamped to 1, which is shown as 100% and saved as "1".
            host.Press(KeyCode.F10, "[GUI] 音量 100%");
            Assert.Contains("\n音量 = 1\n", File.ReadAllText(Host.CfgPath));
            MusicPlayerPlugin.Cfg.Volume.Value = 0.02f;
            // 0.02 minus 0.05 is clamped to 0.
            host.Press(KeyCode.F6, "[GUI] 音量 0%");
        }

        [Fact]
        public void PlaysAWavFromAFileAndALinkAndShowsWhyOneFails()
        {
            using var server = Host.Serve(Long, out var root);
            using var host = new Host($"a.wav\n{root}b.wav\n{root}missing.wav\nbad.wav\n", ("a.wav", Long), ("bad.wav", new byte[] { 1, 2, 3 }));
            host.Press(KeyCode.F9, "[GUI] ♪ a");
            var first = host.Recorder.AudioClip;
            Assert.Equal((1, 8000, 20f), (first.channels, first.frequency, first.length));
            host.Press(KeyCode.F9, $"[GUI] ♪ {root}b.wav");
            Assert.False(first);   // destroyed once the next track plays
            // The server returns 404 for the missing file, and that status line is shown after
            // "load failed".
            host.Press(KeyCode.F9, "[GUI] 加载失败：HTTP/1.1 404");
            // Three bytes cannot be decoded, so "cannot decode this audio" is shown.
            host.Press(KeyCode.F9, "[GUI] 无法解码该音频");
        }

        [Fact]
        public void PlaysAFlacFromAFileAndALinkAndShowsWhenOneIsNotFlac()
        {
            var flac = File.ReadAllBytes(Path.Combine("data", "stereo.flac"));
            using var server = Host.Serve(flac, out var root);
            using var host = new Host($"stereo.flac\n{root}stereo.flac\nbad.flac\n", ("stereo.flac", flac), ("bad.flac", Long));
            // The decoder reports the stream as 44100 Hz with 2 channels.
            Assert.Contains("FLAC 解码完成：44100Hz / 2ch", host.Press(KeyCode.F9, "[GUI] ♪ stereo"));
            host.Press(KeyCode.F9, $"[GUI] ♪ {root}stereo.flac");
            // "bad.flac" holds WAV bytes, so it is rejected as not being a FLAC file.
            host.Press(KeyCode.F9, "[GUI] FLAC 解码失败：不是 FLAC 文件");
        }

        [Fact]
        public void AtTheEndOfATrackTheNextPlaysOnlyWithLoopPlaylistOn()
        {
            var shortTrack = Host.Wav(0.1);
            using (var host = new Host(null, ("a.wav", shortTrack), ("b.wav", shortTrack)))
            {
                host.Press(KeyCode.F9, "[GUI] ♪ a");
                // KeyCode.None presses nothing and only waits, so b comes from the 0.1-second
                // track a ending while playlist looping is on by default.
                host.Press(KeyCode.None, "[GUI] ♪ b");
            }
            using (var host = new Host(null, ("a.wav", shortTrack), ("b.wav", shortTrack)))
            {
                MusicPlayerPlugin.Cfg.LoopPlaylist.Value = false;
                host.Press(KeyCode.F9, "[GUI] ♪ a");
                host.Press(KeyCode.None, "[GUI] 播放结束");
                // With looping off, "playback ended" is shown and no further track starts.
                Assert.DoesNotContain("♪", host.Run(0.3));
            }
        }

        [Fact]
        public void AlwaysShowShowsTheTitleTheStateAndTheVolume()
        {
            using (var host = new Host(null, ("a.wav", Long)))
            {
                MusicPlayerPlugin.Cfg.AlwaysShow.Value = true;
                // Shows the title, the stopped state and the default 60% volume.
                Assert.Contains("[GUI] ♪ a  [已停止]  60%", host.Run(0));
            }
            using (var host = new Host(null))
            {
                MusicPlayerPlugin.Cfg.AlwaysShow.Value = true;
                // With no tracks, the banner shows "playlist is empty" in place of a title.
                Assert.Contains("[GUI] ♪ 播放列表为空", host.Run(0));
            }
        }

        [Fact]
        public void BroadcastPutsTheClipOnTheRecorderAndPauseAndStopPutTheMicrophoneBack()
        {
            using (var host = new Host(null, ThreeTracks))
            {
                host.Press(KeyCode.F9, "[GUI] ♪ a");
                var r = host.Recorder;
                // While broadcasting, the recorder plays the looping clip named after the track,
                // with voice detection off and transmit on.
                Assert.Equal((Recorder.InputSourceType.AudioClip, "a", true, false, true), (r.SourceType, r.AudioClip?.name, r.LoopAudioClip, r.VoiceDetection, r.TransmitEnabled));
                host.Press(KeyCode.F8, "[GUI] 已暂停");
                AssertOnTheMicrophone(r);
                host.Press(KeyCode.F8, "[GUI] 继续播放");
                Assert.Equal(Recorder.InputSourceType.AudioClip, r.SourceType);
                // Disposing the host while a clip is playing must also give the recorder back to
                // the microphone.
                host.Dispose();
                AssertOnTheMicrophone(r);
            }

            // Left alone: a client that is not the host while only the host may broadcast, or Broadcast off.
            foreach (var broadcastOff in new[] { false, true })
                using (var host = new Host(null, ThreeTracks))
                {
                    // One pass is a client that is not the host while only the host may broadcast;
                    // the other is the host with Broadcast off.
                    SemiFunc.MasterClientOrSingleplayer = broadcastOff;
                    MusicPlayerPlugin.Cfg.Broadcast.Value = !broadcastOff;
                    host.Press(KeyCode.F9, "[GUI] ♪ a");
                    AssertOnTheMicrophone(host.Recorder);
                    // In neither case is the recorder touched.
                    Assert.DoesNotContain("[Recorder]", host.Output);
                }
        }

        /// <summary>
        /// The microphone state is: no clip, no looping, voice detection on, and transmit on.
        /// </summary>
        private static void AssertOnTheMicrophone(Recorder r) =>
            Assert.Equal((Recorder.InputSourceType.Microphone, (AudioClip)null, false, true, true), (r.SourceType, r.AudioClip, r.LoopAudioClip, r.VoiceDetection, r.TransmitEnabled));

        [Fact]
        public void WithTheMasterSwitchOffTheKeysDoNothingAndNoBannerIsDrawn()
        {
            using var host = new Host(null, ThreeTracks);
            MusicPlayerPlugin.Cfg.Enabled.Value = false;
            MusicPlayerPlugin.Cfg.AlwaysShow.Value = true;
            // Even with AlwaysShow on and F9 held for 0.2 seconds, the master switch suppresses
            // both the banner and any "Playing:" message.
            var output = host.Run(0.2, KeyCode.F9);
            Assert.DoesNotContain("[GUI]", output);
            Assert.DoesNotContain("播放：", output);
        }
    }
}
