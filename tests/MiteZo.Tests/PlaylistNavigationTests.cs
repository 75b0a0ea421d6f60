using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging.Abstractions;
using MiteZo.Model;
using MiteZo.Services;
using static MiteZo.Services.PlaylistNavigationDirection;
using Xunit;

namespace MiteZo.Tests;

// PlaylistNavigatorService over files a (two slides), b and c (one slide each), with the options
// set through PlaylistOptionsService. Cursor() reads the queued position, e.g. "a1".
public class PlaylistNavigationTests
{
    // SettingsService reads the screens through WinForms in its constructor, which does not run
    // here, so it is taken without its constructor; only its user settings are read.
    private readonly SettingsService _settings = (SettingsService)RuntimeHelpers.GetUninitializedObject(typeof(SettingsService));
    private readonly PlaylistStateService _state = new();
    private readonly PlaylistNavigatorService _nav;
    private readonly PlaylistOptionsService _options;
    private readonly MediaFile[] _files = [NewFile(2), NewFile(1), NewFile(1)];

    public PlaylistNavigationTests()
    {
        _settings.USettings = new UserSettings();
        _nav = new PlaylistNavigatorService(_settings, _state);
        // The session service's message box and list service are used only to ask about unsaved changes.
        _options = new PlaylistOptionsService(_settings,
            new PlaylistSessionService(null!, null!, NullLogger<PlaylistSessionService>.Instance), NullLogger<PlaylistOptionsService>.Instance);
        var list = new MediaList();
        foreach (var file in _files)
            list.MediaFileList.Add(file);
        _state.SetPlaylist(list, MediaListType.Playlist);
        Rebuild();
    }

    private static MediaFile NewFile(int slides)
    {
        var file = new MediaFile();
        for (int i = 0; i < slides; i++)
            file.AssociatedSlides.Add(new Slide { ParentID = file.ID });
        return file;
    }

    // As the playlist pane does after every change: flatten the slides, then tell the navigator.
    private void Rebuild()
    {
        var list = _state.CurrentPlaylist;
        list.AllSlidesList.Clear();
        foreach (var slide in new PlaylistProjectionService().BuildFlattenedSlides(list.MediaFileList))
            list.AllSlidesList.Add(slide);
        _nav.OnPlaylistChanged();
    }

    private string Cursor() =>
        (char)('a' + Array.IndexOf(_files, _nav.QueuedMediaFile)) + _nav.QueuedMediaFile!.AssociatedSlides.IndexOf(_nav.QueuedSlide!).ToString();

    private string Run(Func<bool> move, int times) =>
        string.Join(" ", Enumerable.Range(0, times).Select(_ => (move() ? "" : "stop ") + Cursor()));

    [Fact]
    public void StepsThroughSlidesAndFilesAndStopsAtBothEnds()
    {
        Assert.Equal("a1 b0 c0 stop c0", Run(() => _nav.Step(Next), 4));
        Assert.Equal("b0 a1 a0 stop a0", Run(() => _nav.Step(Reverse), 4));
    }

    [Fact]
    public void LoopWrapsForwardButNotBackward()
    {
        _options.Loop = true;
        Assert.Equal("a1 b0 c0 a0", Run(() => _nav.Step(Next), 4));
        Assert.Equal("stop a0", Run(() => _nav.Step(Reverse), 1));
    }

    [Fact]
    public void AutoAdvanceFollowsAutoPlayAndAutoQueue()
    {
        Assert.Equal("stop a0", Run(_nav.AutoAdvance, 1));
        _options.AutoPlay = true; // turns AutoQueue on
        Assert.Equal("a1 b0 c0 stop c0", Run(_nav.AutoAdvance, 4));
        _options.Loop = true;
        Assert.Equal("a0", Run(_nav.AutoAdvance, 1));
        _options.AutoQueue = false; // turns Loop and AutoPlay off
        Assert.Equal("stop a0", Run(_nav.AutoAdvance, 1));
    }

    [Fact]
    public void SelectedSlideIsTakenByTheNextStep()
    {
        _nav.SelectSlide(_files[1].AssociatedSlides[0]);
        Assert.Equal("b0 a1", Run(() => _nav.Step(Reverse), 2));
    }

    [Fact]
    public void RemovingTheCursorsFileMovesTheCursorToTheSlideThatFollowedIt()
    {
        _nav.SelectFile(_files[1]);
        _state.CurrentPlaylist.MediaFileList.Remove(_files[1]);
        Rebuild();
        Assert.Equal("c0", Cursor());
        // With nothing after it, the cursor goes back to the slide before it.
        _state.CurrentPlaylist.MediaFileList.Remove(_files[2]);
        Rebuild();
        Assert.Equal("a1", Cursor());
    }

    [Fact]
    public void ShufflePassVisitsEverySlideOnceThenStopsWithoutLoop()
    {
        _options.Shuffle = true;
        var seen = new List<string> { Cursor() };
        for (int i = 0; i < 8 && _nav.Step(Next); i++)
            seen.Add(Cursor());
        Assert.Equal(new[] { "a0", "a1", "b0", "c0" }, seen.Order());
    }

    // Next or Previous during a slideshow stops the loop and starts a new one at once; the old
    // loop, held here in its advance, ends after the new one has begun.
    [Fact]
    public async Task AutoPlayRestartedAtOnceKeepsRunningWhenTheOldLoopEnds()
    {
        _state.CurrentPlaylist.MediaListFileAttributes.SlideDuration = 0.1;
        using var autoPlay = new AutoPlayService(_settings, _state, NullLogger<AutoPlayService>.Instance);
        var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var first = autoPlay.StartAutoPlayAsync(() => { entered.TrySetResult(); return gate.Task; });
        await entered.Task.WaitAsync(TimeSpan.FromSeconds(10));

        autoPlay.StopAutoPlay();
        var advances = new SemaphoreSlim(0);
        var second = autoPlay.StartAutoPlayAsync(() => { advances.Release(); return Task.CompletedTask; });
        gate.SetResult();
        await first.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(autoPlay.IsAutoPlaying);
        Assert.True(await advances.WaitAsync(TimeSpan.FromSeconds(10)));
        autoPlay.StopAutoPlay();
        await second.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
