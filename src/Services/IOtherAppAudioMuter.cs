namespace MiteZo.Services;

/// <summary>Turns other programs' sound down while the presentation plays.</summary>
public interface IOtherAppAudioMuter : IDisposable
{
    void Start();
}
