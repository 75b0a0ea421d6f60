/*
 * Describes an audio output device whose ToString falls back from Description to AOut to the text
 * Default.
 */
namespace MiteZo.Model;

public class AudioOutputDevice
{
    public string AOut { get; set; }
    public string DeviceIdentifier { get; set; }
    public string Description { get; set; }

    public override string ToString()
    {
        if (!string.IsNullOrWhiteSpace(Description)) return Description;
        return !string.IsNullOrWhiteSpace(AOut) ? AOut : "Default";
    }
}
