/*
 * Builds the track list from a text file under the BepInEx config folder, creating the folder, a
 * music subfolder and a commented template when they are missing. Each line that is not blank and
 * does not start with # is resolved to an http(s) URL or an existing file. If nothing survives,
 * the top level of the music folder is scanned for supported extensions and the result is sorted
 * case-insensitively. Errors are logged, and whatever was collected so far is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace RepoMusicPlayer
{
	// 播放列表文件：BepInEx/config/RepoMusicPlayer/playlist.txt，每行一个音频文件路径（或歌曲 URL）。
	// 相对路径相对于 BepInEx/config/RepoMusicPlayer/music 文件夹。
	internal static class Playlist
	{
		public static string Root     { get; } = Path.Combine(Paths.ConfigPath, "RepoMusicPlayer");
		public static string FilePath { get; } = Path.Combine(Root, "playlist.txt");
		public static string MusicDir { get; } = Path.Combine(Root, "music");

		private static readonly string[] Extensions = { ".mp3", ".ogg", ".wav", ".flac" };

		private const string Header =
			"# R.E.P.O. 音乐播放器播放列表\n" +
			"# 每行一个本地文件或 http(s) 直链；相对路径相对于本文件同目录下的 music 文件夹。\n" +
			"# 支持格式：mp3 / ogg / wav / flac。\n" +
			"# 例：\n" +
			"#   song.mp3\n" +
			"#   D:\\Music\\album\\track01.ogg\n" +
			"#   https://example.com/radio.mp3\n" +
			"#\n" +
			"# 列表为空时会自动扫描 music 文件夹里的音频文件。\n";

		public static List<string> Load()
		{
			var result = new List<string>();
			try
			{
				Directory.CreateDirectory(Root);
				Directory.CreateDirectory(MusicDir);

				// The template is written as UTF-8 without a byte-order mark.
				if (!File.Exists(FilePath))
					File.WriteAllText(FilePath, Header, new System.Text.UTF8Encoding(false));

			foreach (var raw in File.ReadAllLines(FilePath, System.Text.Encoding.UTF8)) {
					var line = raw.Trim();
					// Lines are trimmed first, so indented comments are skipped too.
					if (line.Length == 0 || line[0] == '#') continue;
					var resolved = Resolve(line);
					if (resolved != null) result.Add(resolved);
				}

				// 列表为空时回退：扫描 music 目录。
				if (result.Count == 0)
				{
					foreach (var file in Directory.GetFiles(MusicDir))
					{
						var ext = Path.GetExtension(file).ToLowerInvariant();
						if (Array.IndexOf(Extensions, ext) < 0) continue;
						result.Add(file);
					}
					result.Sort(StringComparer.OrdinalIgnoreCase);
				}
			}
			catch (Exception e)
			{
				MusicPlayerPlugin.Log.LogError("读取播放列表失败：" + e.Message);
			}
			return result;
		}

		// 解析成绝对路径或 URL；URL 原样返回。
		private static string Resolve(string line)
		{
			if (line.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
				line.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
				return line;

			try
			{
				// Rooted paths are kept as they are, and other paths are taken relative to the
				// music folder. Paths that do not exist, or that make Path throw, yield null and
				// are dropped.
				var path = Path.IsPathRooted(line) ? line : Path.Combine(MusicDir, line);
				return File.Exists(path) ? path : null;
			}
			catch { return null; }
		}
	}
}
