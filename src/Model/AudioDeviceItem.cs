/*
 * Holds one audio device for selection lists; ToString returns Description, so a list shows that
 * text.
 */
namespace MiteZo.Model;

public class AudioDeviceItem
{
    public string Description { get; set; } = string.Empty;
    public string Module { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;

    public override string ToString() => Description;
}
