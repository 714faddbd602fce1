using System.IO;
using System.Threading.Tasks;
using Seltabex.Display.Models;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Plugin.Maui.Audio;

namespace Seltabex.Display.Services;

public sealed class AlarmSoundService
{
	private const string AisKeyPrefix = "aiscollision:";

	private readonly IAudioManager _audioManager;
	private readonly LiveDataStore _store;
	private readonly List<(IAudioPlayer Player, Stream Stream)> _players = new();
	private bool _starting;
	private string? _playingFile;
	private bool _mutedForCurrentAlarms; // MuteCurrent() lukker for de nuværende alarmer

	// Lyden spilles når mindst én alarm har lyd slået til, og de nuværende alarmer ikke er slukket.
	private bool ShouldPlay =>
		!_mutedForCurrentAlarms && _store.ActiveAlarms.Any(a => a.SoundEnabled);

	// Den lyd der skal spilles: en Flow-besked (Key "flowmsg:<besked>") med egen lyd har forrang;
	// ellers den ikke-AIS-valgte lyd, hvis mindst én ikke-AIS-alarm har lyd, og ellers den AIS-valgte.
	private string WantedFile => FlowMessageSound()?.File
	                             ?? AlarmSounds.Get(!_store.ActiveAlarms.Any(a => a.SoundEnabled && !a.Key.StartsWith(AisKeyPrefix, StringComparison.Ordinal))).File;

	private AlarmSounds.Sound? FlowMessageSound()
	{
		ActiveAlarm? flowMsg = _store.ActiveAlarms
			.Where(a => a.SoundEnabled && a.Sound is not null && a.Key.StartsWith("flowmsg:", StringComparison.Ordinal))
			.OrderByDescending(a => a.Level switch { "critical" => 2, "warning" => 1, _ => 0 })
			.FirstOrDefault();
		// An unknown sound id gives null, so the choice falls back to the alarm sounds.
		return flowMsg is null ? null : AlarmSounds.All.FirstOrDefault(s => s.Id == flowMsg.Sound);
	}

	public AlarmSoundService(IAudioManager audioManager, LiveDataStore store)
	{
		_audioManager = audioManager;
		_store = store;
		_store.AlarmsUpdated += (_, _) => MainThread.BeginInvokeOnMainThread(Refresh);
		// Skifter indstillingerne lydvalget, skal også den allerede spillende lyd skifte med det samme.
		AlarmSounds.Changed += () => MainThread.BeginInvokeOnMainThread(Refresh);
	}

	/// <summary>Spiller en valgt lyd én gang (forhåndslytning i indstillingerne). Én ad gangen.</summary>
	public async Task PreviewAsync(AlarmSounds.Sound lyd)
	{
		StopPreview();
		try
		{
			var stream = await FileSystem.OpenAppPackageFileAsync(lyd.File);
			IAudioPlayer player = _audioManager.CreatePlayer(stream);
			_preview = (player, stream);
			player.PlaybackEnded += (_, _) => MainThread.BeginInvokeOnMainThread(() =>
			{
				// Acts only if this player is still the current preview and not one that replaced
				// it.
				if (_preview?.Player == player)
				{
					StopPreview();
				}
			});
			player.Play();
		}
		catch (Exception ex)
		{
			DebugLog.Write("Lyd", lyd.File + " kunne ikke spilles: " + ex.Message);
		}
	}

	public void StopPreview()
	{
		if (_preview is not var (player, stream))
		{
			return;
		}
		// Cleared before stopping, so a second call returns at once.
		_preview = null;
		try { player.Stop(); } catch { }
		try { player.Dispose(); } catch { }
		try { stream.Dispose(); } catch { }
	}

	private (IAudioPlayer Player, Stream Stream)? _preview;
	private (IAudioPlayer Player, Stream Stream)? _setupMusic;
	private int _setupMusicGen;
	private bool _setupMusicStarting;

	/// <summary>Slukker lyden for de nuværende alarmer, indtil sættet af alarmer med lyd ændrer sig.</summary>
	public void MuteCurrent()
	{
		// Posted to the main thread like Refresh, so the flag and _players are only changed there.
		MainThread.BeginInvokeOnMainThread(() =>
		{
			_mutedForCurrentAlarms = true;
			StopAll();
		});
	}

	/// <summary>Spiller en kort kvitteringslyd (Resources/Raw/found.wav) én gang.</summary>
	public async Task PlayFoundAsync()
	{
		try
		{
			var stream = await FileSystem.OpenAppPackageFileAsync("found.wav");
			Stream holdStrømÅben = stream; // lukkes først når lyden er færdig
			IAudioPlayer player = _audioManager.CreatePlayer(holdStrømÅben);
			// This player is not tracked anywhere, so it is released only by PlaybackEnded.
			player.PlaybackEnded += (_, _) => { player.Dispose(); holdStrømÅben.Dispose(); };
			player.Play();
		}
		catch (Exception ex)
		{
			DebugLog.Write("Lyd", "fundet-lyden kunne ikke spilles: " + ex.Message);
		}
	}

	/// <summary>Baggrundsmusik (Resources/Raw/setup.mp3) i løkke under opsætningen, med fade ind
	/// over 2 s (20 * 100 ms). Stoppes med StopSetupMusic().</summary>
	public async Task StartSetupMusicAsync()
	{
		if (_setupMusic is not null || _setupMusicStarting)
		{
			return;
		}
		_setupMusicStarting = true;
		// StopSetupMusic bumps the generation, so a start that is still opening the file can tell
		// it was stopped.
		int gen = _setupMusicGen;
		try
		{
			var stream = await FileSystem.OpenAppPackageFileAsync("setup.mp3");
			if (gen != _setupMusicGen) // stoppet mens filen blev åbnet
			{
				stream.Dispose();
				return;
			}
			IAudioPlayer player = _audioManager.CreatePlayer(stream);
			player.Loop = true;
			player.Volume = 0;
			_setupMusic = (player, stream);
			_setupMusicStarting = false; // nu fanget af _setupMusic-tjekket
			player.Play();
			// The fade ends early if the music is stopped or replaced meanwhile. Example: i = 10
			// gives 0.3 and i = 20 gives the final 0.6.
			for (int i = 1; i <= 20 && ReferenceEquals(_setupMusic?.Player, player); i++)
			{
				await Task.Delay(100);
				player.Volume = 0.6 * i / 20;
			}
		}
		catch (Exception ex)
		{
			DebugLog.Write("Lyd", "opsætningens lyd kunne ikke spilles: " + ex.Message);
		}
		finally
		{
			// Only clears the flag if no stop came in between; StopSetupMusic has already cleared
			// it, and a newer start may have set it.
			if (gen == _setupMusicGen)
			{
				_setupMusicStarting = false; // fejlet + ingen ny start nåede at sætte flaget højt
			}
		}
	}

	public void StopSetupMusic()
	{
		_setupMusicGen++;
		_setupMusicStarting = false;
		if (_setupMusic is not var (player, stream))
		{
			return;
		}
		_setupMusic = null;
		try
		{
			player.Stop();
			player.Dispose();
			stream.Dispose();
		}
		catch
		{
		}
	}

	private void Refresh()
	{
		// En alarm der forsvinder og en ny melder sig (ny key) åbner lyden igen – ellers ville
		// "lukke for de nuværende alarmer" også lukke for alle senere alarmer.
		List<ActiveAlarm> alarmer = _store.ActiveAlarms.Where(a => a.SoundEnabled).ToList();
		// The keys are joined in store order, so the same alarms in a new order also count as a
		// change and lift the mute.
		string signature = string.Join(",", alarmer.Select(a => a.Key));
		if (signature != _lastAlarmSignature)
		{
			_mutedForCurrentAlarms = false;
			_lastAlarmSignature = signature;
		}
		if (!ShouldPlay)
		{
			StopAll();
			return;
		}
		// A start is already in progress; the next AlarmsUpdated calls Refresh again.
		if (_starting)
		{
			return;
		}
		if (_players.Any(p => p.Player.IsPlaying) && _playingFile == WantedFile)
		{
			return;
		}
		_ = PlayAsync();
	}

	private string? _lastAlarmSignature;

	/// <summary>
	/// Runs only on the main thread; _starting blocks a second start from Refresh while the file is
	/// being opened.
	/// </summary>
	private async Task PlayAsync()
	{
		_starting = true;
		try
		{
			// Stops the current player first, so _players never holds more than one looping
			// player.
			StopAll();
			string fil = WantedFile;
			Stream stream = await FileSystem.OpenAppPackageFileAsync(fil);
			// The alarms may have cleared or been muted while the file was opening; in that case
			// it is closed again rather than played.
			if (!ShouldPlay)
			{
				stream.Dispose();
				return;
			}
			IAudioPlayer player = _audioManager.CreatePlayer(stream);
			player.Loop = true;
			_players.Add((player, stream));
			_playingFile = fil;
			player.Play();
		}
		catch
		{
			// lyden kan fejle på platforme uden lydunderstøttelse
		}
		finally
		{
			_starting = false;
		}
	}

	private void StopAll()
	{
		foreach ((IAudioPlayer player, Stream stream) in _players)
		{
			try { player.Stop(); } catch { }
			try { player.Dispose(); } catch { }
			try { stream.Dispose(); } catch { }
		}
		_players.Clear();
	}
}
