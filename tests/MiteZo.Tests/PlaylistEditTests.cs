using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using MiteZo.Model;
using MiteZo.Services;
using Xunit;

namespace MiteZo.Tests;

// Reordering and deleting a multi-selection through MediaListService, adding and opening through
// their workflows. The list holds f0..f5 and Order() reads it back as digits, e.g. "012345".
public class PlaylistEditTests
{
    // MediaFileService is not reached by moving or deleting.
    private readonly MediaListService _service = new(null!, new SystemIOService(NullLogger<SystemIOService>.Instance),
        new DialogService(NullLogger<DialogService>.Instance), NullLogger<MediaListService>.Instance);
    private readonly MediaList _list = new();

    public PlaylistEditTests()
    {
        for (int i = 0; i < 6; i++)
            _list.MediaFileList.Add(new MediaFile { FilePath = "f" + i });
    }

    private MediaFile[] Pick(int[] indexes) => indexes.Select(i => _list.MediaFileList[i]).ToArray();

    private string Order() => string.Concat(_list.MediaFileList.Select(f => f.FilePath[1]));

    [Theory]
    [InlineData(true, new[] { 3, 2 }, "023145")]  // a block moves up as one
    [InlineData(true, new[] { 0, 2 }, "012345")]  // the top item is first: nothing moves
    [InlineData(false, new[] { 1, 2 }, "031245")] // a block moves down as one
    [InlineData(false, new[] { 3, 5 }, "012345")] // the bottom item is last: nothing moves
    public void MoveUpAndDown(bool up, int[] selected, string expected)
    {
        if (up)
            _service.MoveSelectedPlaylistItemsUp(_list, Pick(selected));
        else
            _service.MoveSelectedPlaylistItemsDown(_list, Pick(selected));
        Assert.Equal(expected, Order());
    }

    [Theory]
    [InlineData(new[] { 1, 2 }, 5, "034125", 3)]  // the comment's worked example
    [InlineData(new[] { 4, 1 }, 0, "140235", 0)]  // gaps close up, playlist order kept
    [InlineData(new[] { 0, 1 }, -1, "234501", 4)] // a negative target is past the last item
    [InlineData(new[] { 1, 3 }, 2, "012345", 1)]  // a drop inside the selection moves nothing
    public void MoveToIndexInsertsTheSelectionAsOneBlock(int[] selected, int target, string expected, int head)
    {
        Assert.Equal(head, _service.MoveSelectedPlaylistItemsToIndex(_list, Pick(selected), target));
        Assert.Equal(expected, Order());
    }

    // Test stand-in for MediaListService, whose adding and opening run on the WPF dispatcher: it
    // inserts each file at the index it is given, fails a file named "bad" and fails every open.
    public class InsertingListService : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            if (method!.Name == nameof(IMediaListService.OpenMediaList))
                return Task.FromResult(ResultWrapper<MediaList>.Fail("could not be read"));
            var (list, path) = ((MediaList)args![0]!, (string)args[1]!);
            if (path == "bad")
                return Task.FromResult(ResultWrapper<MediaList>.Fail("unreadable"));
            list.MediaFileList.Insert((int)args[6]!, new MediaFile { FilePath = path });
            return Task.FromResult(ResultWrapper<MediaList>.Ok(list));
        }
    }

    private readonly IMediaListService _standIn = DispatchProxy.Create<IMediaListService, InsertingListService>();
    private readonly LicenseService _unlicensed = new(null!, new AppSettings(), null!, null!, null!, null!,
        NullLogger<LicenseService>.Instance, new HttpClient(), "test-machine");

    // Adding at a position through the add workflow, unlicensed (five files at most): a file that
    // fails leaves no gap, and the files added are reported.
    [Fact]
    public async Task AddedFilesStandTogetherAtTheChosenPosition()
    {
        while (_list.MediaFileList.Count > 2)
            _list.MediaFileList.RemoveAt(2);
        var workflow = new PlaylistAddWorkflowService(_standIn, _unlicensed, NullLogger<PlaylistAddWorkflowService>.Instance);

        var result = await workflow.AddFilesAsync(new(_list, ["fx", "bad", "fy"], 1, default, null));

        Assert.Equal("0xy1", Order());
        Assert.Equal("xy", string.Concat(result.AddedMediaFiles.Select(f => f.FilePath[1])));
        Assert.Equal("bad", Assert.Single(result.FailedFiles).FilePath);
    }

    // A failed open through the open workflow keeps its message and still carries the playlist
    // it was opened into.
    [Fact]
    public async Task AFailedOpenCarriesItsMessageAndPlaylist()
    {
        var workflow = new PlaylistOpenWorkflowService(_standIn, _unlicensed, NullLogger<PlaylistOpenWorkflowService>.Instance);

        var result = await workflow.OpenPlaylistAsync(new("show.playlist", "Open", "", "playlist", default,
            new Progress<ConversionProgress>(), TargetPlaylist: _list));

        Assert.False(result.Success);
        Assert.Equal("could not be read", result.ErrorMessage);
        Assert.Same(_list, result.Playlist);
    }

    [Fact]
    public void DeleteRemovesTheSelectionAndOrphansItsSlides()
    {
        var picked = Pick([4, 1, 3]);
        picked[0].AssociatedSlides.Add(new Slide());
        // An item that is not in the playlist is ignored.
        _service.DeleteSelectedPlaylistItems(_list, [.. picked, new MediaFile()]);
        Assert.Equal("025", Order());
        Assert.Empty(picked[0].AssociatedSlides);
    }
}
