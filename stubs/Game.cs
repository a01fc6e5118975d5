// 游戏本体的替身：VoiceBroadcast 按名字反射的两个字段，和房主判断。
// Stand-in for the game's own assembly: the two fields VoiceBroadcast finds by reflection, and the host check.
using Photon.Voice.Unity;

public class PlayerVoiceChat
{
    public static PlayerVoiceChat instance;
    public Recorder recorder;
}

public static class SemiFunc
{
    // Set by the host example or a test; single player (true) unless set.
    public static bool MasterClientOrSingleplayer = true;

    public static bool IsMasterClientOrSingleplayer() => MasterClientOrSingleplayer;
}
