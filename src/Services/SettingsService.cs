/*
 * Holds the user settings, loads them from the settings file, and writes them back under a lock.
 * It also keeps a snapshot of the attached screens along with the left and right extent of the
 * combined desktop. From that snapshot it derives a Single or Multi screen mode using the screen
 * count and ForceMovableWindow. InitializeAsync creates the app directories and then loads the
 * settings. A system display change is debounced, rechecks the screens, reloads the settings file,
 * and then raises DisplaysChanged on the UI thread. Display names resolve to screens by exact
 * device name first, then by name suffix, and otherwise fall back to the primary screen.
 */
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using MiteZo.Model;
using MiteZo.View;
using Application = System.Windows.Application;

namespace MiteZo.Services;

public class SettingsService : ObservableObject, ISettingsService, IDisposable
{
	private DisplayType screenMode;
	private readonly IMediaPlayerService _mediaPlayerService;
	private readonly ISystemIOService _systemIOService;
	private readonly AppSettings _appSettings;
	private readonly ILogger<SettingsService> _logger;
	private readonly IMessenger _messenger;
	private readonly string settingsPath;

	/// <summary>
	/// Snapshot of the attached screens, replaced by CheckCurrentDisplays; index 1 in it becomes
	/// the default presentation screen when more than one screen is present.
	/// </summary>
	public System.Windows.Forms.Screen[] ScreenArray;
	/// <summary>
	/// Both extents start at 0 on every recheck, so MinScreenSurfaceLeft is never positive and
	/// MaxScreenSurfaceRight is never negative.
	/// </summary>
	private double minScreenSurfaceLeft;
	private double maxScreenSurfaceRight;
    private bool _disposed;
	/// <summary>
	/// Replaced on each display change, so only the latest change runs its handling to the end.
	/// </summary>
	private CancellationTokenSource? _displaySettingsChangedCts;
	public UserSettings USettings { get => uSettings; set => uSettings = value; }
	public DisplayType ScreenMode { get => screenMode; private set => SetProperty(ref screenMode, value); }
	public double MinScreenSurfaceLeft { get => minScreenSurfaceLeft; set => minScreenSurfaceLeft = value; }
	public double MaxScreenSurfaceRight { get => maxScreenSurfaceRight; set => maxScreenSurfaceRight = value; }

	private UserSettings uSettings = new();
	public Collection<AudioDeviceItem> AudioDevices { get; } = [];



	/// <summary>
	/// Lets only one SaveSettings call at a time on this instance write the settings file.
	/// </summary>
	private readonly SemaphoreSlim _saveLock = new(1, 1);

	public SettingsService(IMediaPlayerService mediaPlayerService, ISystemIOService systemIOService, AppSettings appSettings, ILogger<SettingsService> logger, IMessenger messenger)
	{
        _mediaPlayerService = mediaPlayerService;
		_systemIOService = systemIOService;
		_appSettings = appSettings;
		_logger = logger;
		_messenger = messenger;

		settingsPath = _appSettings.MiteZoSettingsPath;
		ScreenArray = System.Windows.Forms.Screen.AllScreens;
        // This is a static event, so the subscription keeps this instance referenced until Dispose
        // removes it.
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        // Runs with the settings object's initial values, since no file has been loaded yet.
        CheckCurrentDisplays();
    }

	private void OnDisplaySettingsChanged(object? sender, EventArgs e)
	{
		_logger.LogInformation("System display settings changed!");
		// Cancels any pending handling from an earlier event, so a burst of events collapses into
		// one run. The task is not awaited, and cancellation is caught inside it.
		_displaySettingsChangedCts?.Cancel();
		_displaySettingsChangedCts?.Dispose();
		_displaySettingsChangedCts = new CancellationTokenSource();
		_ = HandleDisplaySettingsChangedAsync(_displaySettingsChangedCts.Token);
	}

	private async Task HandleDisplaySettingsChangedAsync(CancellationToken cancellationToken)
	{
		try
		{
			// 500 ms debounce: a newer event during this wait cancels the token and ends this run
			// quietly.
			await Task.Delay(500, cancellationToken);
			CheckCurrentDisplays();
			await LoadSettingsOrDefaults();
			// Checked again after the reload, so a change that arrived during loading stops the
			// stale DisplaysChanged notification.
			cancellationToken.ThrowIfCancellationRequested();
			var dispatcher = Application.Current?.Dispatcher;
			// Raised directly when there is no WPF application or the caller is already on its
			// thread; otherwise it is marshalled synchronously through the dispatcher.
			if (dispatcher is null || dispatcher.CheckAccess())
			{
				DisplaysChanged?.Invoke(this, EventArgs.Empty);
			}
			else
			{
				dispatcher.Invoke(() => DisplaysChanged?.Invoke(this, EventArgs.Empty));
			}
		}
		catch (OperationCanceledException)
		{
		}
	}
	public event EventHandler? DisplaysChanged;

	public void CheckCurrentDisplays()
	{
		void UpdateDisplayState()
		{
			// Example: screens at Left -1920 width 1920 and Left 0 width 2560 give
			// MinScreenSurfaceLeft -1920 and MaxScreenSurfaceRight 2560.
			ScreenArray = System.Windows.Forms.Screen.AllScreens;

			MinScreenSurfaceLeft = 0;
			MaxScreenSurfaceRight = 0;

			foreach (System.Windows.Forms.Screen s in ScreenArray)
			{
				if (s.Bounds.Left < MinScreenSurfaceLeft)
				{
					MinScreenSurfaceLeft = s.Bounds.Left;
				}
				if (s.Bounds.Left + s.Bounds.Width >= MaxScreenSurfaceRight)
				{
					MaxScreenSurfaceRight = s.Bounds.Left + s.Bounds.Width;
				}
			}

			if (ScreenArray.Length > 1 && !USettings.ForceMovableWindow)
			{
				ScreenMode = DisplayType.Multi;
			}
			else
			{
				ScreenMode = DisplayType.Single;
			}
		}

		// ScreenMode raises PropertyChanged through SetProperty, so the update runs on the
		// dispatcher thread when one exists.
		var dispatcher = Application.Current?.Dispatcher;
		if (dispatcher is null || dispatcher.CheckAccess())
		{
			UpdateDisplayState();
		}
		else
		{
			dispatcher.Invoke(UpdateDisplayState);
		}
	}

	/// <summary>
	/// Copies fields from the settings file into the existing USettings object and checks the
	/// stored display names against the current screens. If the file cannot be read, it builds
	/// defaults from the screen mode and the first audio device and saves them.
	/// </summary>
	private async Task LoadSettingsOrDefaults()
	{
		var jsonResult = await _systemIOService.StreamReadAsync<UserSettings>(settingsPath);

		if (jsonResult.Success && jsonResult.Data is not null)
		{
			USettings.WindowTheme = jsonResult.Data.WindowTheme;

			// Attempt to retrieve forceMovableWindow bool from user settings
			USettings.ForceMovableWindow = jsonResult.Data.ForceMovableWindow;

			// ForceMovableWindow is copied first, so the recomputed screen mode reflects the
			// stored value.
			CheckCurrentDisplays();

			// Attempt to retrieve presentation display from user settings
			USettings.PresentationDisplayDeviceName = jsonResult.Data.PresentationDisplayDeviceName;

			// Matches by suffix, ignoring case. An empty stored name matches every screen, so the
			// empty check below is what catches it.
			bool userSettingsDisplayExists = System.Windows.Forms.Screen.AllScreens.Any(s =>
				s.DeviceName.EndsWith(USettings.PresentationDisplayDeviceName, StringComparison.OrdinalIgnoreCase));

			if (string.IsNullOrEmpty(USettings.PresentationDisplayDeviceName) || !userSettingsDisplayExists)
			{
				SetDefaultPresentationDisplay();
			}
			// Compares the raw stored names. When they are equal, presentation is reset to the
			// default before the control name is loaded, and the control name itself is kept.
			if (jsonResult.Data.PresentationDisplayDeviceName == jsonResult.Data.ControlDisplayDeviceName)
			{
				SetDefaultPresentationDisplay();
			}

			// Attempt to retrieve control display from user settings
			USettings.ControlDisplayDeviceName = jsonResult.Data.ControlDisplayDeviceName;

			userSettingsDisplayExists = System.Windows.Forms.Screen.AllScreens.Any(
				s => s.DeviceName.EndsWith(USettings.ControlDisplayDeviceName, StringComparison.OrdinalIgnoreCase));

			// A missing or unknown control display falls back to the primary screen, or to an
			// empty string when there is none.
			if (string.IsNullOrEmpty(USettings.ControlDisplayDeviceName) || !userSettingsDisplayExists)
			{
				USettings.ControlDisplayDeviceName = System.Windows.Forms.Screen.PrimaryScreen?.DeviceName ?? string.Empty;
			}

			if (jsonResult.Data.SelectedAudioDevice is not null)
			{
				USettings.SelectedAudioDevice = jsonResult.Data.SelectedAudioDevice;
			}
			else
			{
				USettings.SelectedAudioDevice = string.Empty;
			}

			USettings.AutoQueue = jsonResult.Data.AutoQueue;
			USettings.AutoPlay = jsonResult.Data.AutoPlay;
			USettings.Loop = jsonResult.Data.Loop;
			USettings.Shuffle = jsonResult.Data.Shuffle;

			USettings.LicenseKey = jsonResult.Data.LicenseKey;
            USettings.LicenseInvalidNoticeShown = jsonResult.Data.LicenseInvalidNoticeShown;
			USettings.SelectedBackgroundItem = jsonResult.Data.SelectedBackgroundItem;
			USettings.BackgroundColour = jsonResult.Data.BackgroundColour;

			USettings.MediaControlWindowParameters.Left = jsonResult.Data.MediaControlWindowParameters.Left;
			USettings.MediaControlWindowParameters.Top = jsonResult.Data.MediaControlWindowParameters.Top;
			USettings.MediaControlWindowParameters.Width = jsonResult.Data.MediaControlWindowParameters.Width;
			USettings.MediaControlWindowParameters.Height = jsonResult.Data.MediaControlWindowParameters.Height;

			USettings.PresentationWindowParameters.Left = jsonResult.Data.PresentationWindowParameters.Left;
			USettings.PresentationWindowParameters.Top = jsonResult.Data.PresentationWindowParameters.Top;
			USettings.PresentationWindowParameters.Width = jsonResult.Data.PresentationWindowParameters.Width;
			USettings.PresentationWindowParameters.Height = jsonResult.Data.PresentationWindowParameters.Height;

			USettings.BackgroundImagePath = jsonResult.Data.BackgroundImagePath;
			USettings.SlideDurationSeconds = jsonResult.Data.SlideDurationSeconds;
			USettings.PresentationImageWidth = jsonResult.Data.PresentationImageWidth;
			// Migrates an older field. When the override is absent, a stored legacy false becomes
			// false and anything else becomes null; for example, legacy true gives null. The
			// legacy value is then cleared in memory.
			USettings.ProgramViewVideoOverride = jsonResult.Data.ProgramViewVideoOverride ?? (jsonResult.Data.LegacyProgramViewVideoEnabled == false ? false : (bool?)null);
			USettings.LegacyProgramViewVideoEnabled = null;
			USettings.MuteOtherAppsWhilePresenting = jsonResult.Data.MuteOtherAppsWhilePresenting;
			USettings.LockNextPreviousDuringPlayback = jsonResult.Data.LockNextPreviousDuringPlayback;

			IdentifyAudioDevices();

			// Picks the saved device by exact description, otherwise the first listed device; with
			// no devices, the message carries null.
			AudioDeviceItem? settingsDevice = AudioDevices
				.FirstOrDefault(d => d.Description == USettings.SelectedAudioDevice);

			if (settingsDevice is null)
			{
				settingsDevice = AudioDevices.FirstOrDefault();
			}
			_messenger.Send(new SetAudioDeviceMessage(settingsDevice!));

            return;
		}
		_logger.LogWarning("SettingsService:  Failed to load Settings file.  Using defaults.");

		IdentifyAudioDevices();

		// Single mode puts both roles on the primary screen and resets the presentation window
		// geometry.
		if (ScreenMode == DisplayType.Single)
		{
			USettings.ControlDisplayDeviceName = System.Windows.Forms.Screen.PrimaryScreen?.DeviceName ?? string.Empty;
			USettings.PresentationDisplayDeviceName = USettings.ControlDisplayDeviceName;
			InitializePresentationScreen();
		}
		else if (ScreenMode == DisplayType.Multi)
		{
			// Multi mode puts control on the primary screen and presentation on the second entry
			// of ScreenArray.
			USettings.ControlDisplayDeviceName = System.Windows.Forms.Screen.PrimaryScreen?.DeviceName ?? string.Empty;
			SetDefaultPresentationDisplay();
		}
		if (AudioDevices.Count > 0)
		{
			_messenger.Send(new SetAudioDeviceMessage(AudioDevices[0]));
			USettings.SelectedAudioDevice = AudioDevices[0].Description;
		}

		USettings.LicenseKey = string.Empty;
		USettings.LicenseInvalidNoticeShown = false;

		// Defaults are written at once; a failed save is only logged.
		ResultWrapper<bool> setAndSaveResult = await SaveSettings();

		if (!setAndSaveResult.Success)
		{
			_logger.LogError(setAndSaveResult.ErrorMessage);
		}
	}

	/// <summary>
	/// Uses ScreenArray index 1 when more than one screen is known, otherwise the primary screen,
	/// or an empty string if there is no primary.
	/// </summary>
	private void SetDefaultPresentationDisplay()
	{
		if (ScreenArray.Length > 1)
		{
			USettings.PresentationDisplayDeviceName = ScreenArray[1].DeviceName;
		}
		else
		{
			USettings.PresentationDisplayDeviceName = System.Windows.Forms.Screen.PrimaryScreen?.DeviceName ?? string.Empty;
		}
	}

	public void InitializePresentationScreen()
	{
		// Each screen overwrites the geometry, so the last screen in ScreenArray decides the
		// result. That is its top-left corner if it is not primary, otherwise 0,0, with a size of
		// 854x480 in both cases.
		foreach (System.Windows.Forms.Screen s in ScreenArray)
		{
			if (!s.Primary)
			{
				USettings.PresentationWindowParameters.Top = s.Bounds.Top;
				USettings.PresentationWindowParameters.Left = s.Bounds.Left;
				USettings.PresentationWindowParameters.Width = 854;
				USettings.PresentationWindowParameters.Height = 480;
			}
			else
			{
				USettings.PresentationWindowParameters.Top = 0;
				USettings.PresentationWindowParameters.Left = 0;
				USettings.PresentationWindowParameters.Width = 854;
				USettings.PresentationWindowParameters.Height = 480;
			}
		}
	}

	public async Task InitializeAsync()
	{
		await CreateDirectories();
		await LoadSettingsOrDefaults();
	}

	private async Task CreateDirectories()
	{
		ResultWrapper<bool> dir1Result = await _systemIOService.CreateDirectory(_appSettings.MiteZoLogsPath);
		ResultWrapper<bool> dir2Result = await _systemIOService.CreateDirectory(_appSettings.RoamingConfigPath);
		ResultWrapper<bool> dir3Result = await _systemIOService.CreateDirectory(_appSettings.MiteZoTempPath);

		// Results are inspected, but both branches simply return, so a failed directory does not
		// stop settings loading.
		if (dir1Result.Success && dir2Result.Success && dir3Result.Success)
		{
			return;
		}
	}

	private void IdentifyAudioDevices()
	{
		// Refills the same collection instance from the media player service instead of replacing
		// it.
		AudioDevices.Clear();

		foreach (AudioDeviceItem device in _mediaPlayerService.GetAudioDevices())
		{
			AudioDevices.Add(device);
		}
	}
		
	public async Task<ResultWrapper<bool>> SaveSettings()
	{
		await _saveLock.WaitAsync();
		try
		{
			return await _systemIOService.StreamWriteAsync(USettings, settingsPath);
		}
		finally
		{
			_ = _saveLock.Release();
		}
	}

	/// <summary>
	/// A configured width above zero wins. Otherwise the presentation screen's width is used, or
	/// 1920 when no screen resolves or its width is not positive; for example, 0 with a 2560-wide
	/// presentation screen returns 2560.
	/// </summary>
	public int GetPresentationImageWidth()
	{
		int configuredWidth = USettings.PresentationImageWidth;
        if (configuredWidth > 0)
        {
			return configuredWidth;
        }

		Screen? displayedScreen = GetDisplayByName(USettings.PresentationDisplayDeviceName);
		int width = displayedScreen?.Bounds.Width ?? 1920;
		return width > 0 ? width : 1920;
	}

	/// <summary>
	/// Accepts either a full device name or a label built by GetAllDisplayNames. Empty names and
	/// names that match nothing both return the primary screen.
	/// </summary>
	public Screen GetDisplayByName(string deviceName)
	{
		if (string.IsNullOrEmpty(deviceName))
		{
			return System.Windows.Forms.Screen.PrimaryScreen;
		}

		// Exact match for the full device name like \\.\DISPLAY1
		Screen? d = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s => s.DeviceName == deviceName);
		if (d is not null)
		{
			return d;
		}

		// Match just the raw name like DISPLAY1 from a formatted string like DISPLAY1 (1920x1080) - Primary
		string rawName = deviceName.Split(' ')[0];
		d = System.Windows.Forms.Screen.AllScreens.FirstOrDefault(s => s.DeviceName.EndsWith(rawName));
		if (d is not null)
		{
			return d;
		}

		_logger.LogWarning("Configured display '" + deviceName + "' not found. Falling back to primary display.");
		return System.Windows.Forms.Screen.PrimaryScreen;
	}

	/// <summary>
	/// Builds labels that GetDisplayByName can parse back: the device name without its leading \\.\
	/// prefix, then the resolution, then " - Primary" on the primary screen. The primary screen is
	/// listed first.
	/// </summary>
	public List<string> GetAllDisplayNames()
	{
		List<string> displays = [];
		foreach (Screen s in System.Windows.Forms.Screen.AllScreens
									.OrderByDescending(s => s.Primary))
		{
			string cleanDevName = s.DeviceName.Replace("\\\\.\\", "");
			string name = $"{cleanDevName} ({s.Bounds.Width}x{s.Bounds.Height})";
			if (s.Primary)
			{
				name += " - Primary";
			}
			displays.Add(name);
		}
		return displays;
	}

	public async Task IdentifyScreens()
	{
		int i = 0;

		// One label window per entry of ScreenArray. The windows' own array is walked below, as a
		// display change during the delay can replace ScreenArray.
		ScreenIdentifyWindow[] identifyWindows = new ScreenIdentifyWindow[ScreenArray.Length];

		foreach (Screen s in ScreenArray)
		{
			// Windows are created and shown directly here, so this method runs on the UI thread.
			identifyWindows[i] = new ScreenIdentifyWindow();
			identifyWindows[i].SetDisplay(s.DeviceName, s.Bounds.X, s.Bounds.Y, s.Primary, s.Bounds.Width, s.Bounds.Height);
			identifyWindows[i].Show();
			i++;
		}

		//delay & close
		await Task.Delay(3000);
		foreach (ScreenIdentifyWindow window in identifyWindows)
		{
			window.Close();
		}
	}

    public void Dispose()
    {
        // Repeated calls do nothing. The first call unsubscribes from the static system event and
        // cancels any pending display-change handling.
        if (_disposed)
            return;

        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
		_displaySettingsChangedCts?.Cancel();
		_displaySettingsChangedCts?.Dispose();

        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
