using Microsoft.Extensions.Logging.Abstractions;
using MiteZo.Model;
using MiteZo.Services;
using Xunit;

namespace MiteZo.Tests;

// Reordering and deleting a multi-selection through MediaListService. The list holds f0..f5 and
// Order() reads it back as digits, e.g. "012345".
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
