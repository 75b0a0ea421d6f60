/*
 * Message types passed through the CommunityToolkit messenger between parts of the UI. Most wrap
 * one get-only value set by the constructor. The ValueChangedMessage subclasses expose their
 * payload as Value. The three request types carry nothing, so the type itself is the signal.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MiteZo.Model;

// All of the messages we are passing around//
public class SetAudioDeviceMessage
{
    /// <summary>
    /// The chosen device is passed as the whole AudioDeviceItem, so receivers also get its DeviceId
    /// and Module.
    /// </summary>
    public AudioDeviceItem Device { get; }

    public SetAudioDeviceMessage(AudioDeviceItem device)
    {
        Device = device;
    }
}
//===========================================================//
public class UpdateImageMessage
{
    /// <summary>
    /// Holds the bitmap to show; the message keeps the reference it was given.
    /// </summary>
    public BitmapSource Image { get; }
    public UpdateImageMessage(BitmapSource image)
    {
        Image = image;
    }
}
//===========================================================//
public class SetBackgroundColourMessage
{
    /// <summary>
    /// Any WPF Brush can be sent here, not only a solid colour.
    /// </summary>
    public Brush Colour { get; }
    public SetBackgroundColourMessage(Brush colour)
    {
        Colour = colour;
    }
}
//===========================================================//
public class SetMediaPlayerVisibilityMessage
{
    public bool Visibility { get; }
    public SetMediaPlayerVisibilityMessage(bool visibility)
    {
        Visibility = visibility;
    }
}
//===========================================================//
public class SetSlideViewerVisibilityMessage
{
    public bool Visibility { get; }
    public SetSlideViewerVisibilityMessage(bool visibility)
    {
        Visibility = visibility;
    }
}
//===========================================================//
public class SetSelectedBackgroundItemMessage
{
    public string Value { get; }
    public SetSelectedBackgroundItemMessage(string value)
    {
        Value = value;
    }
}
//===========================================================//
public class MediaDurationChangedMessage : ValueChangedMessage<long>
{
    /// <summary>
    /// Carries the new duration as a long in Value.
    /// </summary>
    public MediaDurationChangedMessage(long value) : base(value) { }
}
//===========================================================//
public class PresentationToggleRequest
{
    public PresentationToggleRequest() { }
}
//===========================================================//
public class PresentationSizeRequest
{
    public PresentationSizeRequest() { }
}
//===========================================================//
public class SetPresentationBackground
{
    public SetPresentationBackground() { }
}
//===========================================================//
public class KeyStrokeMessage : ValueChangedMessage<Key>
{
    /// <summary>
    /// Carries a WPF Key in Value, so receivers can act on key presses raised elsewhere.
    /// </summary>
    public KeyStrokeMessage(Key key) : base(key) { }
}
//===========================================================//
public class LicenseStateChangedMessage : ValueChangedMessage<(string LicensePath, bool IsValid)>
{
    /// <summary>
    /// Path and validity travel together as one tuple, so a receiver reads both from a single
    /// Value, e.g. Value.IsValid.
    /// </summary>
    public LicenseStateChangedMessage((string LicensePath, bool IsValid) value) : base(value) { }
}
//===========================================================//
