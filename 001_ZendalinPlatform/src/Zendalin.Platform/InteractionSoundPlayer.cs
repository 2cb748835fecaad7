/*
 * Plays start, stop and cancel cues. Start and stop come from WAV resources embedded in this
 * assembly. Cancel comes from the first Windows Media file in the list that exists and loads. Each
 * sound loads once in the constructor; a missing one stays null and its Play call does nothing.
 * LastError is set by a play failure and cleared by the next successful play.
 */
using System.IO;
using System.Media;

namespace Zendalin.Platform;

public sealed class InteractionSoundPlayer
{
	private static readonly string[] CancelSoundFiles = new string[3] { "Speech On.wav", "Windows Navigation Start.wav", "Windows Ding.wav" };

	private readonly SoundPlayer? _startSound;

	private readonly SoundPlayer? _stopSound;

	private readonly SoundPlayer? _cancelSound;

	private volatile string? _lastError;

	public string? LastError => _lastError;

	public InteractionSoundPlayer()
	{
		_startSound = LoadEmbedded("Start.wav");
		_stopSound = LoadEmbedded("Stop.wav");
		_cancelSound = LoadSystemSound(CancelSoundFiles);
		if (_startSound == null && _stopSound == null && _cancelSound == null)
		{
			_lastError = "没有找到可用的提示音";
		}
	}

	public void PlayStart()
	{
		Play(_startSound);
	}

	public void PlayStop()
	{
		Play(_stopSound);
	}

	public void PlayCancel()
	{
		Play(_cancelSound);
	}

	private void Play(SoundPlayer? player)
	{
		if (player == null)
		{
			return;
		}
		try
		{
			player.Play();
			_lastError = null;
		}
		catch (Exception ex)
		{
			_lastError = "播放失败 " + ex.GetType().Name + ": " + ex.Message;
		}
	}

	private static SoundPlayer? LoadSystemSound(string[] fileNames)
	{
		string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media");
		// The order is a preference: a missing file or a failed load moves on to the next name.
		foreach (string fileName in fileNames)
		{
			string filePath = System.IO.Path.Combine(path, fileName);
			if (!File.Exists(filePath))
			{
				continue;
			}
			try
			{
				SoundPlayer soundPlayer = new SoundPlayer(filePath);
				soundPlayer.Load();
				return soundPlayer;
			}
			catch (Exception)
			{
			}
		}
		return null;
	}

	private static SoundPlayer? LoadEmbedded(string name)
	{
		try
		{
			using Stream stream = typeof(InteractionSoundPlayer).Assembly.GetManifestResourceStream("Zendalin.Platform.Sounds." + name);
			if (stream == null)
			{
				return null;
			}
			// Copied into a MemoryStream that outlives this method, because the resource stream is
			// disposed on return.
			MemoryStream memoryStream = new MemoryStream();
			stream.CopyTo(memoryStream);
			memoryStream.Position = 0L;
			SoundPlayer soundPlayer = new SoundPlayer(memoryStream);
			soundPlayer.Load();
			return soundPlayer;
		}
		catch (Exception)
		{
			return null;
		}
	}
}
