// Photon Voice（游戏的语音聊天）的替身：Recorder 只保存 VoiceBroadcast 设的属性。
// Stand-in for Photon Voice, the game's voice chat: the Recorder holds what VoiceBroadcast sets, and
// RestartRecording() prints what it now transmits. Nothing is sent anywhere.
using System;
using UnityEngine;

namespace Photon.Voice.Unity
{
    public class Recorder
    {
        public enum InputSourceType { Microphone, AudioClip }

        public InputSourceType SourceType { get; set; }
        public AudioClip AudioClip { get; set; }
        public bool LoopAudioClip { get; set; }
        public bool VoiceDetection { get; set; }
        public bool TransmitEnabled { get; set; }

        public void RestartRecording() => Console.WriteLine(SourceType == InputSourceType.AudioClip
            ? $"[Recorder] transmitting clip \"{AudioClip?.name}\"{(LoopAudioClip ? ", looping" : "")}"
            : "[Recorder] transmitting the microphone");
    }
}
