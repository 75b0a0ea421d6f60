using System.Diagnostics;
using CommunityToolkit.Mvvm.Messaging;
using LibVLCSharp.Shared;
using MiteZo.Model;
using MiteZo.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace MiteZo.Tests;

/// <summary>
/// MediaPlayerService on the engine the program's own LibVlcLoader creates (Debian's libvlc). With no
/// window and no sound card, VLC finds no video or audio output and plays on without them.
/// </summary>
public class PlaybackTests
{
    [Fact]
    public async Task AClipPlaysPausesSeeksTakesTheVolumeAndStops()
    {
        var dir = Directory.CreateTempSubdirectory("mitezo-play-").FullName;
        try
        {
            var clip = Path.Combine(dir, "clip.mp4");
            using (var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "testsrc=duration=10:size=64x48:rate=5",
                "-f", "lavfi", "-i", "sine=duration=10", "-shortest", clip])!)
            {
                ffmpeg.WaitForExit();
                Assert.Equal(0, ffmpeg.ExitCode);
            }
            using var libVLC = LibVlcLoader.Start().Get();
            using var player = new MediaPlayerService(new WeakReferenceMessenger(), libVLC, new AppSettings(), NullLogger<MediaPlayerService>.Instance);

            var loaded = await player.SetMediaSource(new Uri(clip));
            Assert.True(loaded.Success, loaded.ErrorMessage);
            Assert.InRange(player.MediaDuration, 9500, 10500);

            player.Play();
            await Until(() => player.MediaPlayerState == VLCState.Playing && player.MiniPlayer.IsPlaying);
            player.Pause();
            await Until(() => player.MediaPlayerState == VLCState.Paused);

            // The position is a percentage; both players go to the middle.
            await player.SeekAsync(50);
            Assert.Equal(0.5f, player.MediaPlayer.Position, 0.01f);
            Assert.Equal(0.5f, player.MiniPlayer.Position, 0.01f);

            // The volume is held to the slider's maximum, 125.
            player.SetVolume(40);
            await Until(() => player.MediaPlayer.Volume == 40);
            player.SetVolume(500);
            await Until(() => player.Volume == 125 && player.MediaPlayer.Volume == 125);

            // Another audio device while playing: playback goes on from where it was.
            player.Play();
            await Until(() => player.MediaPlayerState == VLCState.Playing);
            Assert.True((await player.SetAudioDevice(player.GetAudioDevices()[0])).Success);
            await Until(() => player.MediaPlayerState == VLCState.Playing && player.MediaPlayer.Position > 0);
            Assert.InRange(player.MediaPlayer.Position, 0.45f, 0.65f);

            Assert.True(await player.StopAsync());
            Assert.Equal(VLCState.Stopped, player.MediaPlayerState);
            // The players are disposed only after the mini player's own stop has run.
            await Until(() => player.MiniPlayer.State == VLCState.Stopped);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    // VLC answers from its own threads; waits up to five seconds.
    private static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }
}
