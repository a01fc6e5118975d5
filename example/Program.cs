// 宿主示例：只做 BepInEx 加载器和游戏本身那一份活，然后按真实时间跑帧（约每秒 60 帧）。
// The host example: does the part of BepInEx and of the game and no more, then runs frames in real time.
// Usage: dotnet run --project example -- GAME_FOLDER
// Each line typed is a key name (F9, F8, F10 …) pressed for one frame; at the end of input the plug-in is destroyed.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using Photon.Voice.Unity;
using RepoMusicPlayer;
using UnityEngine;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- GAME_FOLDER");
    return 1;
}

// BepInEx: the config folder, then the plug-in on a GameObject of its own.
Paths.ConfigPath = Path.Combine(Path.GetFullPath(args[0]), "BepInEx", "config");
// The game: a voice chat whose recorder is on the microphone.
PlayerVoiceChat.instance = new PlayerVoiceChat
{
    recorder = new Recorder { SourceType = Recorder.InputSourceType.Microphone, VoiceDetection = true, TransmitEnabled = true },
};
var host = new GameObject("BepInEx_Manager");
host.AddComponent<MusicPlayerPlugin>();

var typed = new ConcurrentQueue<KeyCode>();
var input = Task.Run(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        if (Enum.TryParse(line.Trim(), true, out KeyCode key)) typed.Enqueue(key);
        else if (line.Trim().Length > 0) Console.WriteLine($"unknown key: {line.Trim()}");
    }
});

while (!input.IsCompleted || !typed.IsEmpty)
{
    Engine.Frame(typed.TryDequeue(out var key) ? new[] { key } : new KeyCode[0]);
    Thread.Sleep(16);
}
UnityEngine.Object.Destroy(host);
return 0;
