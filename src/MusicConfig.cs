/*
 * Binds every music player setting to the BepInEx config file once, when constructed, and exposes
 * each one as a read-only ConfigEntry. Callers read each entry's Value when they need it, as
 * CanBroadcast does, rather than copying settings out at startup. The settings fall into general,
 * playback, hotkey and broadcast groups.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RepoMusicPlayer
{
    // 把所有配置项按组分开绑定。
    internal sealed class MusicConfig
    {
        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<float> Volume;
        public readonly ConfigEntry<bool> Shuffle;
        public readonly ConfigEntry<bool> LoopPlaylist;
        public readonly ConfigEntry<bool> AlwaysShow;
        public readonly ConfigEntry<bool> Broadcast;
        public readonly ConfigEntry<bool> HostOnlyBroadcast;
        public readonly ConfigEntry<KeyCode> KeyNext;
        public readonly ConfigEntry<KeyCode> KeyPrevious;
        public readonly ConfigEntry<KeyCode> KeyPlayPause;
        public readonly ConfigEntry<KeyCode> KeyVolumeUp;
        public readonly ConfigEntry<KeyCode> KeyVolumeDown;
        public readonly ConfigEntry<KeyCode> KeyReload;

        /// <summary>
        /// Each entry is keyed by its section and key text, so renaming either creates a fresh
        /// entry at its default and orphans the value the user saved.
        /// </summary>
        public MusicConfig(ConfigFile cfg)
        {
            Enabled = cfg.Bind("1. 通用", "启用", true, "总开关。");
            // AcceptableValueRange clamps Volume into 0 to 1, so a stored 1.3 reads back as 1.
            Volume = cfg.Bind("2. 播放", "音量", 0.6f, new ConfigDescription(
                "0 ~ 1，热键可实时调整。",
                new AcceptableValueRange<float>(0f, 1f)));
            Shuffle = cfg.Bind("2. 播放", "随机播放", false,
                "下一首时随机选曲。");
            LoopPlaylist = cfg.Bind("2. 播放", "循环播放", true,
                "一首播完自动下一首；关闭则播完停止。");
            AlwaysShow = cfg.Bind("2. 播放", "常驻显示状态", false,
                "在屏幕上方一直显示当前曲目与音量。");

            Broadcast = cfg.Bind("4. 广播", "广播给所有玩家", true,
                "借用游戏语音通道，把当前歌曲当成麦克风播出去，其它玩家不装插件也能听到。" +
                "关闭则只在自己客户端播放。");
            // This only matters while Broadcast is on, because CanBroadcast checks Broadcast first
            // and returns false before reaching this setting.
            HostOnlyBroadcast = cfg.Bind("4. 广播", "仅房主可广播", true,
                "开启时只有主机（MasterClient）会广播，避免多个客户端同时抢占语音通道。");

            KeyNext = cfg.Bind("3. 热键", "下一首", KeyCode.F9, "切到下一首。");
            KeyPrevious = cfg.Bind("3. 热键", "上一首", KeyCode.F7, "切到上一首。");
            KeyPlayPause = cfg.Bind("3. 热键", "暂停/继续", KeyCode.F8,
                "暂停、继续，或没在播放时开始。");
            KeyVolumeUp = cfg.Bind("3. 热键", "音量 +", KeyCode.F10, "每次 +5%。");
            KeyVolumeDown = cfg.Bind("3. 热键", "音量 -", KeyCode.F6, "每次 -5%。");
            KeyReload = cfg.Bind("3. 热键", "重载列表", KeyCode.F5, "重新读取 playlist.txt 并播放。");
        }
    }
}
