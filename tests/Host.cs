using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using BepInEx;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;
using Xunit.Sdk;

// 播放列表路径、插件的配置和日志、广播状态都是静态的：所有测试共用一个游戏目录，逐个运行。
// The playlist's paths, the plug-in's config and log and the broadcast state are static: the tests share one game
// folder and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepoMusicPlayer.Tests
{
    // 像宿主一样挂上插件：一个 GameObject、AddComponent<MusicPlayerPlugin>()，再用 Unity 替身的帧驱动它。
    // Joins the plug-in as the host does, on a game folder made anew from the given playlist and music files, and
    // reads what it prints: log lines, banners ([GUI]) and the recorder.
    internal sealed class Host : IDisposable
    {
        private static readonly StringWriter Out = new StringWriter();
        public static readonly string CfgPath;

        static Host()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "RepoMusicPlayerTests", "BepInEx", "config");
            CfgPath = Path.Combine(Paths.ConfigPath, MusicPlayerPlugin.PluginGuid + ".cfg");
            Console.SetOut(Out);
        }

        private readonly GameObject _object = new GameObject();
        private readonly int _start;
        public readonly Recorder Recorder = new Recorder { SourceType = Recorder.InputSourceType.Microphone, VoiceDetection = true, TransmitEnabled = true };

        // playlist: the text of playlist.txt, or null for none; music: files put into the music folder.
        public Host(string playlist, params (string Name, byte[] Data)[] music)
        {
            if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
            Directory.CreateDirectory(Playlist.MusicDir);
            foreach (var (name, data) in music) File.WriteAllBytes(Path.Combine(Playlist.MusicDir, name), data);
            if (playlist != null) File.WriteAllText(Playlist.FilePath, playlist);
            PlayerVoiceChat.instance = new PlayerVoiceChat { recorder = Recorder };
            SemiFunc.MasterClientOrSingleplayer = true;
            _start = Out.GetStringBuilder().Length;
            _object.AddComponent<MusicPlayerPlugin>();
        }

        public string Output => Out.GetStringBuilder().ToString(_start, Out.GetStringBuilder().Length - _start);

        // Presses the key for one frame, then runs frames until what is printed after it holds expected.
        public string Press(KeyCode key, string expected)
        {
            int from = Output.Length;
            Engine.Frame(key);
            var clock = Stopwatch.StartNew();
            while (!Output.Substring(from).Contains(expected))
            {
                if (clock.Elapsed.TotalSeconds > 10) throw new XunitException($"no \"{expected}\" after {key} in:\n{Output.Substring(from)}");
                Engine.Frame();
                Thread.Sleep(2);
            }
            return Output.Substring(from);
        }

        // Runs frames for the given time and returns what they printed.
        public string Run(double seconds, params KeyCode[] pressed)
        {
            int from = Output.Length;
            Engine.Frame(pressed);
            for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(2)) Engine.Frame();
            return Output.Substring(from);
        }

        public void Dispose() => UnityEngine.Object.Destroy(_object);

        // A mono 16-bit WAV at 8 kHz.
        public static byte[] Wav(double seconds)
        {
            int samples = (int)(8000 * seconds);
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write("RIFF".ToCharArray()); writer.Write(36 + samples * 2); writer.Write("WAVEfmt ".ToCharArray());
                writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(8000); writer.Write(16000);
                writer.Write((short)2); writer.Write((short)16); writer.Write("data".ToCharArray()); writer.Write(samples * 2);
                for (int i = 0; i < samples; i++) writer.Write((short)(8000 * Math.Sin(i / 5.0)));
            }
            return stream.ToArray();
        }

        // A listener on 127.0.0.1 that serves body at every path but /missing…, which gets 404.
        public static HttpListener Serve(byte[] body, out string root)
        {
            var listener = new HttpListener();
            for (int port = 18000 + Environment.ProcessId % 1000; ; port++)
            {
                root = $"http://127.0.0.1:{port}/";
                listener.Prefixes.Add(root);
                try { listener.Start(); break; }
                catch (HttpListenerException) { listener = new HttpListener(); }
            }
            var server = listener;
            new Thread(() =>
            {
                while (server.IsListening)
                {
                    try
                    {
                        var context = server.GetContext();
                        bool missing = context.Request.Url.AbsolutePath.StartsWith("/missing");
                        context.Response.StatusCode = missing ? 404 : 200;
                        if (!missing) context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch (Exception) { return; }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }
    }
}
