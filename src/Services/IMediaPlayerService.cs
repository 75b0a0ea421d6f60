/*
 * LibVLCSharp playback behind two players, MediaPlayer and MiniPlayer, with state, position,
 * volume and mute reported through property-change notices. StopAsync takes a timeout in
 * milliseconds, 2000 by default, and returns a bool. MuteForScrubbing and UnmuteAfterScrubbing
 * come as a pair.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using LibVLCSharp.Shared;
using MiteZo.Model;

namespace MiteZo.Services;

public interface IMediaPlayerService : INotifyPropertyChanged
{
    VLCState MediaPlayerState { get; }
    float CurrentPosition { get; }
    double Volume { get; }
    bool IsMuted { get; }
    MediaPlayer MediaPlayer { get; }
    MediaPlayer MiniPlayer { get; }
    Collection<AudioDeviceItem> GetAudioDevices();
    void Play();
    void Pause();
    Task<bool> StopAsync(int timeoutMs = 2000);
    Task<ResultWrapper<bool>> SetMediaSource(Uri source);
    Task SeekAsync(float position);
    void SetVolume(double volume);
    void MuteForScrubbing();
    void UnmuteAfterScrubbing();
}
