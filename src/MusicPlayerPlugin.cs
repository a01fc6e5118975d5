/*
 * A BepInEx plugin that plays a playlist through an AudioSource on the plugin's GameObject,
 * controlled by hotkeys read from MusicConfig. Awake creates the source and loads the list from
 * Playlist, and Update polls keys and detects when a track has finished. Next and Previous cancel
 * any pending load and start LoadTrack, which lets UnityWebRequest decode MP3/OGG/WAV or hands
 * FLAC to LoadFlac, where FlacDecoder runs on the thread pool. Both paths end in Play, which swaps
 * the clip and starts VoiceBroadcast. The _loading, _playing and _paused flags are shared by these
 * paths and gate Update's end-of-track check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;

namespace RepoMusicPlayer
{
	// 主插件：循环播放播放列表里的本地或在线音乐。
	// 播放列表见 BepInEx/config/RepoMusicPlayer/playlist.txt，音乐文件放在 playlist.txt 同目录的 music 子文件夹。
	// 切歌、暂停、音量、重载列表的热键都在配置文件里设置。
	[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
	[BepInProcess("REPO.exe")]
	public class MusicPlayerPlugin : BaseUnityPlugin
	{
		public const string PluginGuid = "belraVel.RepoMusicPlayer";
		public const string PluginName = "REPO Music Player";
		public const string PluginVersion = "1.0.0";

		internal static ManualLogSource Log;
		internal static MusicConfig     Cfg;

		private AudioSource _source;
		private readonly List<string> _tracks = new List<string>();
		/// <summary>
		/// -1 means no track has been chosen yet. Next then moves to index 0, and CurrentStatus
		/// clamps it for display.
		/// </summary>
		private int     _index = -1;
		private bool    _playing;
		private bool    _paused;
		private bool    _loading;

		// 歌名横幅。
		private float  _toastUntil;
		private string _toastText = string.Empty;
		private GUIStyle _style;

		// 挂起中的加载协程/请求，切歌时要停掉旧的。
		private Coroutine        _loadRoutine;
		/// <summary>
		/// Kept so CancelLoad can dispose an in-flight request; it is cleared once the request
		/// completes.
		/// </summary>
		private UnityWebRequest  _request;

		private void Awake()
		{
			Log = Logger;
			Cfg = new MusicConfig(Config);

			// A 2D source (spatialBlend 0) that never loops on its own; Update advances to the
			// next track instead.
			_source = gameObject.AddComponent<AudioSource>();
			_source.playOnAwake = false;
			_source.loop        = false;
			_source.spatialBlend = 0f;
			_source.volume      = Mathf.Clamp01(Cfg.Volume.Value);

			ReloadPlaylist();
			Log.LogInfo($"{PluginName} v{PluginVersion} 已加载：{_tracks.Count} 首，热键 F7/F8/F9，音量 F6/F10。");
			Log.LogInfo($"播放列表：{Playlist.FilePath}");
		}

		private void Update()
		{
			if (Cfg == null || !Cfg.Enabled.Value) return;

			// The else-if chain handles at most one hotkey per frame. Reload resets _index to -1,
			// so the following Next starts at the first track unless shuffle is on.
			if (Input.GetKeyDown(Cfg.KeyNext.Value))      Next();
			else if (Input.GetKeyDown(Cfg.KeyPrevious.Value)) Previous();
			else if (Input.GetKeyDown(Cfg.KeyPlayPause.Value)) TogglePause();
			else if (Input.GetKeyDown(Cfg.KeyVolumeUp.Value))  ChangeVolume(0.05f);
			else if (Input.GetKeyDown(Cfg.KeyVolumeDown.Value)) ChangeVolume(-0.05f);
			else if (Input.GetKeyDown(Cfg.KeyReload.Value))   { ReloadPlaylist(); Next(); }

			// 自然播完检测：在播、未暂停、加载完成且 AudioSource 已经跑完时切下一首。
			if (_playing && !_paused && !_loading && _source != null && !_source.isPlaying)
				OnTrackEnded();
		}

		private void OnDestroy()
		{
			VoiceBroadcast.Stop();
		}

		private void OnGUI()
		{
			if (Cfg == null || !Cfg.Enabled.Value) return;

			// Unscaled time keeps the banner's 3.5-second lifetime independent of Time.timeScale.
			bool hasToast = _toastUntil > Time.unscaledTime;
			if (!hasToast && !Cfg.AlwaysShow.Value) return;

			// Created lazily because GUI.skin may only be used inside OnGUI.
			if (_style == null)
				_style = new GUIStyle(GUI.skin.label)
				{
					fontSize  = 20,
					alignment = TextAnchor.MiddleCenter,
					richText  = false,
				};
			_style.normal.textColor = Color.white;

			string text = hasToast ? _toastText : CurrentStatus();
			if (string.IsNullOrEmpty(text)) return;

			// 黑色阴影 + 白字
			Rect rect = new Rect(Screen.width / 2f - 400, 36, 800, 32);
			// The shadow copy is drawn one pixel down and right first, so the white label covers
			// it.
			GUI.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), text, ShadowStyle());
			GUI.Label(rect, text, _style);
		}

		private GUIStyle ShadowStyle()
		{
			var s = new GUIStyle(_style);
			s.normal.textColor = new Color(0f, 0f, 0f, 0.75f);
			return s;
		}

		private string CurrentStatus()
		{
			if (_tracks.Count == 0) return "♪ 播放列表为空";
			// The clamp covers _index being -1 right after a reload.
			string title = Title(_tracks[Mathf.Clamp(_index, 0, _tracks.Count - 1)]);
			string tail = _loading ? "加载中" : (_paused ? "已暂停" : (_playing ? "播放中" : "已停止"));
			return $"♪ {title}  [{tail}]  {Mathf.RoundToInt(_source.volume * 100)}%";
		}

		// ---------------- 播放控制 ----------------

		public void Next()
		{
			if (_tracks.Count == 0) { Toast("播放列表为空，见 BepInEx/config/RepoMusicPlayer/playlist.txt"); return; }
			CancelLoad();
			if (Cfg.Shuffle.Value)
			{
				// With one track there is nothing else to pick, and _index may still be −1 after a reload.
				int next = _tracks.Count > 1 ? _index : 0;
				// With more than one track, next starts equal to _index, so the loop runs at least
				// once and redraws until a different track comes up. Integer Random.Range excludes
				// its upper bound.
				if (_tracks.Count > 1)
					while (next == _index) next = UnityEngine.Random.Range(0, _tracks.Count);
				_index = next;
			}
			else _index = (_index + 1) % _tracks.Count;
			_loadRoutine = StartCoroutine(LoadTrack(_tracks[_index]));
		}

		public void Previous()
		{
			if (_tracks.Count == 0) return;
			CancelLoad();
			// Adding the count before the modulo keeps the index non-negative, so index 0 of 5
			// tracks goes to 4.
			_index = (_index - 1 + _tracks.Count) % _tracks.Count;
			_loadRoutine = StartCoroutine(LoadTrack(_tracks[_index]));
		}

		public void TogglePause()
		{
			// With no clip, or after a track has ended, the pause key starts playback instead.
			// AudioSource.isPlaying is false while paused, which is why _paused is checked first.
			if (_source == null || _source.clip == null) { Next(); return; }
			if (_paused)
			{
				_source.UnPause();
				_paused = false;
				if (_source.clip != null) VoiceBroadcast.Start(_source.clip);
				Toast("继续播放");
			}
			else if (_source.isPlaying)
			{
				_source.Pause();
				_paused = true;
				VoiceBroadcast.Stop();
				Toast("已暂停");
			}
			else
			{
				Next();
			}
		}

		private void ChangeVolume(float delta)
		{
			// The new volume is written back to Cfg.Volume because Play re-reads it for each new
			// clip.
			float v = Mathf.Clamp01(Cfg.Volume.Value + delta);
			Cfg.Volume.Value = v;
			if (_source != null) _source.volume = v;
			Toast($"音量 {Mathf.RoundToInt(v * 100)}%");
		}

		private void OnTrackEnded()
		{
			// Clearing _playing stops Update from calling this again every frame once the last
			// track has ended.
			if (!Cfg.LoopPlaylist.Value) { _playing = false; VoiceBroadcast.Stop(); Toast("播放结束"); return; }
			Next();
		}

		// ---------------- 列表与加载 ----------------

		private void ReloadPlaylist()
		{
			_tracks.Clear();
			_tracks.AddRange(Playlist.Load());
			_index = -1;
			Log.LogInfo($"[音乐] 播放列表已加载：{_tracks.Count} 首。");
		}

		private void CancelLoad()
		{
			VoiceBroadcast.Stop();
			// Clearing _loading below lets Update's end check and the status line stop treating a
			// load as pending.
			if (_loadRoutine != null) { StopCoroutine(_loadRoutine); _loadRoutine = null; }
			try { _request?.Dispose(); } catch { }
			_request = null;
			_loading = false;
		}

		private IEnumerator LoadTrack(string track)
		{
			_loading = true;
			_playing = false;
			_paused  = false;
			Toast("加载中：" + Title(track));

			// Any scheme marker counts as a URL here, while Playlist only passes http and https
			// lines through unchanged.
			bool isUrl = track.Contains("://");
			string ext = Path.GetExtension(track).ToLowerInvariant();

			if (ext == ".flac")
			{
				// UnityWebRequest 的 GetAudioClip 解不了 FLAC，
				// 所以自己把 FLAC 帧解成 PCM，再灌进 AudioClip.Create/SetData 里播放。
				yield return LoadFlac(track, isUrl);
				yield break;
			}

			// Local paths are turned into file URIs for UnityWebRequest.
			string uri = isUrl ? track : new Uri(track).AbsoluteUri;

			// DownloadHandlerAudioClip 能自动解码 MP3/OGG/WAV；FLAC 不在这个列表里 GetContent() 会拿到 null。
			AudioType type = ext switch {
				".ogg" => AudioType.OGGVORBIS,
				".wav" => AudioType.WAV,
				_      => AudioType.MPEG,
			};
			var request = UnityWebRequestMultimedia.GetAudioClip(uri, type);
			_request = request;
			yield return request.SendWebRequest();
			// Flags and the stored request are cleared before the result checks, so every exit
			// leaves the player not loading. A failure leaves _playing false, so Update does not
			// jump to the next track.
			_loading = false;
			_loadRoutine = null;
			_request = null;

			if (request.result != UnityWebRequest.Result.Success)
			{
				string error = request.error;
				request.Dispose();
				Toast("加载失败：" + error);
				Log.LogWarning($"[音乐] 加载失败 {track}：{error}");
				yield break;
			}

			var clip = DownloadHandlerAudioClip.GetContent(request);
			request.Dispose();
			if (clip == null) { Toast("无法解码该音频"); yield break; }

			Play(clip, track);
		}

		private IEnumerator LoadFlac(string track, bool isUrl)
		{
			// 先把原始字节拿到手：URL 走 UnityWebRequest 抓完整副本，本地文件直接读。
			Toast("解码 FLAC：" + Title(track));
			byte[] bytes;
			if (isUrl)
			{
				// using var disposes the request when this block is left, including through yield
				// break.
				using var request = UnityWebRequest.Get(track);
				_request = request;
				yield return request.SendWebRequest();
				_request = null;
				if (request.result != UnityWebRequest.Result.Success)
				{
					_loading = false;
					_loadRoutine = null;
					Toast("加载失败：" + request.error);
					Log.LogWarning($"[音乐] FLAC 下载失败 {track}：{request.error}");
					yield break;
				}
				bytes = request.downloadHandler.data;
			}
			else
			{
				try { bytes = File.ReadAllBytes(track); }
				catch (Exception e) { _loading = false; _loadRoutine = null; Toast("读取失败：" + e.Message); yield break; }
			}

			// 解码是纯 CPU 活，扔到线程池，主线程上只做 AudioClip.Create 这一步。
			FlacDecoder.Result decoded = null;
			Exception failure = null;
			// decoded and failure are written by the worker and read here only after IsCompleted,
			// polled once per frame. Exceptions are caught inside the task and surface as failure.
			var task = Task.Run(() => { try { decoded = FlacDecoder.Decode(bytes); } catch (Exception e) { failure = e; } });
			while (!task.IsCompleted) yield return null;
			_loading = false;
			_loadRoutine = null;

			if (failure != null || decoded == null || decoded.Samples == null || decoded.Samples.Length == 0)
			{
				Toast("FLAC 解码失败：" + (failure?.Message ?? "无音频数据"));
				Log.LogWarning($"[音乐] FLAC 解码失败 {track}：{failure}");
				yield break;
			}

			// Samples is interleaved, so the number of sample frames is its length divided by the
			// channel count.
			int frames = decoded.Samples.Length / decoded.Channels;
			if (frames <= 0) { Toast("FLAC 没有音频帧"); yield break; }
			if (frames * decoded.Channels > FlacDecoder.MaxTotalSamples)
			{
				// ~240MB 的 float 样本，继续往下灌 AudioClip 大概率直接把游戏顶到 OOM。
				Toast("FLAC 文件过大，已跳过");
				Log.LogWarning($"[音乐] FLAC 过大跳过 {track}：{frames} 帧 × {decoded.Channels} 声道");
				yield break;
			}

			// AudioClip.Create and SetData run on the main thread after the worker has finished.
			// stream is false, so the whole buffer is held in the clip.
			var clip = AudioClip.Create(Title(track), frames, decoded.Channels, decoded.SampleRate, false);
			clip.SetData(decoded.Samples, 0);
			Log.LogInfo($"[音乐] FLAC 解码完成：{clip.frequency}Hz / {clip.channels}ch / {clip.length:F0}s");
			Play(clip, track);
		}

		private void Play(AudioClip clip, string track)
		{
			// The previous clip is stopped before the new one is swapped in, then destroyed so its
			// samples are freed.
			var previous = _source.clip;
			_source.Stop();
			_source.clip   = clip;
			if (previous != null) Destroy(previous);
			_source.volume = Mathf.Clamp01(Cfg.Volume.Value);
			_source.Play();
			VoiceBroadcast.Start(clip);
			_playing = true;
			_paused  = false;
			Toast("♪ " + Title(track));
			Log.LogInfo($"[音乐] 播放：{Title(track)}");
		}

		private static string Title(string track)
		{
			if (string.IsNullOrEmpty(track)) return "<空>";
			// URLs are shown whole as their title.
			if (track.Contains("://"))        return track;
			return Path.GetFileNameWithoutExtension(track);
		}

		private void Toast(string text)
		{
			_toastText = text;
			// Each call restarts the 3.5-second banner and replaces any earlier text.
			_toastUntil = Time.unscaledTime + 3.5f;
		}
	}
}
