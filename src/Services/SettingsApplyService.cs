/*
 * Takes values from settings controls and writes them into the user settings held by the settings
 * service. Some values also notify other parts of the app, either through messenger messages or
 * through the theme service. Display names are resolved to screens by the settings service, and
 * resolution labels are turned into pixel widths through a static table. Only some setters persist
 * at once by calling SaveSettings; the display, audio, background and theme setters change only
 * the in-memory settings. EnforceDisplayMutualExclusion is pure index arithmetic and touches no
 * state.
 */
using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using MiteZo.Model;

namespace MiteZo.Services;

//----------------------------------------------------------
// SettingsApplyService — translates combo-box display
// strings and control values into typed domain
// objects before committing them to ISettingsService.
//----------------------------------------------------------
public sealed class SettingsApplyService : ISettingsApplyService
{
	private readonly ISettingsService _settingsService;
	private readonly IMessageBoxService _messageBoxService;
	private readonly IMessenger _messenger;
	private readonly ILogger<SettingsApplyService> _logger;
	private readonly IThemeService _themeService;

	/// <summary>
	/// "Match Display" maps to 0, which GetPresentationImageWidth reads as "use the presentation
	/// screen's own width" instead of a fixed value.
	/// </summary>
	private static readonly Dictionary<string, int> _resolutionWidthMap = new()
	{
		["Match Display"] = 0,
		["1280x720"] = 1280,
		["1920x1080"] = 1920,
		["2560x1440"] = 2560,
		["3840x2160"] = 3840,
		["7680x4320"] = 7680,
	};

	public SettingsApplyService(ISettingsService settingsService,
			IMessageBoxService messageBoxService,
			IMessenger messenger,
			ILogger<SettingsApplyService> logger,
			IThemeService themeService)
	{
		_themeService = themeService;
		_settingsService = settingsService;
		_messageBoxService = messageBoxService;
		_messenger = messenger;
		_logger = logger;
	}

	public void ApplyPresentationDisplay(string displayName)
	{
		if (string.IsNullOrEmpty(displayName))
		{
			return;
		}

		// GetDisplayByName falls back to the primary screen when nothing matches, so an
		// unrecognised name stores the primary screen's device name rather than keeping the old
		// value.
		var activeScreen = _settingsService.GetDisplayByName(displayName);
		_settingsService.USettings.PresentationDisplayDeviceName = activeScreen.DeviceName;
		_logger.LogDebug("SettingsApplyService: PresentationDisplay -> {Name}", activeScreen.DeviceName);
	}

	public void ApplyControlDisplay(string displayName)
	{
		if (string.IsNullOrEmpty(displayName))
		{
			return;
		}

		System.Windows.Forms.Screen activeScreen = _settingsService.GetDisplayByName(displayName);
		_settingsService.USettings.ControlDisplayDeviceName = activeScreen.DeviceName;
		_logger.LogDebug("SettingsApplyService: ControlDisplay -> {Name}", activeScreen.DeviceName);
	}

	public void ApplyAudioDevice(AudioDeviceItem device)
	{

		// A null device clears the stored description to an empty string, but the message is still
		// sent and carries null.
		_settingsService.USettings.SelectedAudioDevice = device?.Description ?? string.Empty;
		_messenger.Send(new SetAudioDeviceMessage(device));
		_logger.LogDebug("SettingsApplyService: AudioDevice -> {Desc}", device?.Description);
	}

	public void ApplyBackgroundColour(string colour)
	{
		if (string.IsNullOrEmpty(colour))
		{
			return;
		}

		_settingsService.USettings.BackgroundColour = colour;
		// Only the colour string is stored here; the message carries no data, so receivers must
		// read the new colour back from the settings.
		_messenger.Send(new SetPresentationBackground());
	}

	/// <summary>
	/// Returns a (colour, image) visibility pair. Only the exact, case-sensitive string "Image
	/// File" shows the image side; any other item, including null, shows the colour side. The item
	/// is stored and the message is sent before that choice is made.
	/// </summary>
	public (Visibility colourVisibility, Visibility imageVisibility) ApplyBackgroundItem(string item)
	{
		_settingsService.USettings.SelectedBackgroundItem = item;
		_messenger.Send(new SetPresentationBackground());

		return item == "Image File"
			? (Visibility.Collapsed, Visibility.Visible)
			: (Visibility.Visible, Visibility.Collapsed);
	}

	public void ApplyWindowTheme(string themeName)
	{
		// A name that does not parse leaves both the stored theme and the applied theme unchanged.
		if (!Enum.TryParse<AppTheme>(themeName, out var theme))
		{
			return;
		}

		_settingsService.USettings.WindowTheme = theme;
		_themeService.SetTheme(theme);
	}

	public void ApplyPresentationImageWidth(string displayValue)
	{
		// Null or unknown labels become 0, the same as "Match Display"; for example, "2560x1440"
		// stores 2560.
		int width = _resolutionWidthMap.TryGetValue(displayValue ?? string.Empty, out int w) ? w : 0;
		_settingsService.USettings.PresentationImageWidth = width;
		_settingsService.SaveSettings();
		_logger.LogDebug("SettingsApplyService: PresentationImageWidth -> {Width} from {Display}", width, displayValue);
	}

	public void ApplyProgramViewVideo(bool? choice)
	{
		_settingsService.USettings.ProgramViewVideoOverride = choice;
		_settingsService.SaveSettings();
	}

	public void ApplyViewMode(bool forceMovableWindow)
	{
		_settingsService.USettings.ForceMovableWindow = forceMovableWindow;
		// Screen mode depends on ForceMovableWindow, so it is recomputed after the flag changes
		// and before the save.
		_settingsService.CheckCurrentDisplays();
		_settingsService.SaveSettings();
	}

	public void ApplyMuteOtherApps(bool enabled)
	{
		_settingsService.USettings.MuteOtherAppsWhilePresenting = enabled;
		_settingsService.SaveSettings();
	}

	public void ApplyNextPreviousLockout(bool enabled)
	{
		_settingsService.USettings.LockNextPreviousDuringPlayback = enabled;
		_settingsService.SaveSettings();
	}

	//============================================================
	// Mutual-exclusion: presentation display and control display
	// must not resolve to the same physical screen.
	//============================================================
	public (int presentationIndex, int controlIndex) EnforceDisplayMutualExclusion(
		int presentationIndex, int controlIndex, bool presentationChangedLast)
	{
		// Both arguments are indices into the display list; when they differ they are returned as
		// given.
		if (presentationIndex != controlIndex)
		{
			return (presentationIndex, controlIndex);
		}

		// Conflict: pick a safe alternative
		if (presentationChangedLast)
		{
			// The side changed last keeps its index, and the other side moves to 1 if that index
			// is 0, otherwise to 0. For example, presentation 2 and control 2 with presentation
			// changed last gives (2, 0), and control 0 and presentation 0 with control changed
			// last gives (1, 0).
			int altControl = presentationIndex == 0 ? 1 : 0;
			return (presentationIndex, altControl);
		}
		else
		{
			int altPresentation = controlIndex == 0 ? 1 : 0;
			return (altPresentation, controlIndex);
		}
	}
}
