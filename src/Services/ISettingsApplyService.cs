/*
 * Each Apply call takes one setting as the window holds it, mostly as display text or names.
 * ApplyBackgroundItem returns whether the colour and image controls show.
 * EnforceDisplayMutualExclusion returns the pair of display indices after settling both, and
 * presentationChangedLast tells it which one changed last.
 */
using System.Windows;
using MiteZo.Model;

namespace MiteZo.Services;

/// <summary>Applies and saves what the settings window changes.</summary>
public interface ISettingsApplyService
{
    void ApplyPresentationDisplay(string displayName);
    void ApplyControlDisplay(string displayName);
    void ApplyAudioDevice(AudioDeviceItem device);
    void ApplyBackgroundColour(string colour);
    (Visibility colourVisibility, Visibility imageVisibility) ApplyBackgroundItem(string item);
    void ApplyWindowTheme(string themeName);
    void ApplyPresentationImageWidth(string displayValue);
    void ApplyProgramViewVideo(bool? choice);
    void ApplyViewMode(bool forceMovableWindow);
    void ApplyMuteOtherApps(bool enabled);
    void ApplyNextPreviousLockout(bool enabled);
    (int presentationIndex, int controlIndex) EnforceDisplayMutualExclusion(int presentationIndex, int controlIndex, bool presentationChangedLast);
}
