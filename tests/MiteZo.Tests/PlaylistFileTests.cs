/*
 * Each test works in its own temp folder. Saves go through SaveMediaListAs or SaveMediaList and
 * are read back as MediaListFile JSON. Old-version files go straight to the private migration
 * method by reflection. SaveDialog answers the save dialog with a fixed path.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using MiteZo.Model;
using MiteZo.Services;
using Xunit;

namespace MiteZo.Tests;

// Saving and reading playlist files through MediaListService and the real SystemIOService.
public sealed class PlaylistFileTests : IDisposable
{
    /// <summary>
    /// Fresh per test instance and deleted with its contents on Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("mitezo-tests-").FullName;
    private readonly SystemIOService _io = new(NullLogger<SystemIOService>.Instance);

    public void Dispose() => Directory.Delete(_dir, true);

    // Test stand-in: DialogService opens WPF dialogs, so the save dialog is answered with a path.
    private sealed class SaveDialog(string path) : IDialogService
    {
        public string DefaultMediaFilter => string.Empty;
        public Task<ResultWrapper<string?>> SaveFileDialog(string filter) => Task.FromResult(ResultWrapper<string?>.Ok(path));
        /// <summary>
        /// Every overload except SaveFileDialog(filter) throws, so a save that asks for another
        /// dialog fails the test.
        /// </summary>
        public Task<ResultWrapper<string?>> SaveFileDialog(string t, string f, string n, string e) => throw new NotSupportedException();
        public Task<ResultWrapper<List<string>?>> OpenMultipleFileDialog(string t, string f) => throw new NotSupportedException();
        public Task<ResultWrapper<string?>> OpenSingleFileDialog(string t, string f, string e) => throw new NotSupportedException();
    }

    // MediaFileService is reached only once a file is loaded, which happens on the WPF dispatcher.
    private MediaListService Service(string savePath = "") =>
        new(null!, _io, new SaveDialog(savePath), NullLogger<MediaListService>.Instance);

    // OpenMediaList uses the WPF dispatcher and does not run here, so the version dispatch it
    // hands older files to is called directly.
    private Task<ResultWrapper<MediaListFile>> Migrate(string path, string version) =>
        (Task<ResultWrapper<MediaListFile>>)typeof(MediaListService)
            .GetMethod("MigrateToCurrentVersionAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(Service(), [path, version])!;

    private string Write(string name, string json)
    {
        // Writes raw JSON under the test folder and returns its path, for files in an older save
        // format.
        string path = Path.Combine(_dir, name);
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public async Task SaveAsWritesVersion101WithNamesAndNotesInListOrder()
    {
        string path = Path.Combine(_dir, "show.playlist");
        var list = new MediaList();
        // Three files in non-alphabetical order, with an empty note in the middle, so that both
        // order and blank notes show in the saved lists.
        foreach (var (file, notes) in new[] { ("/m/c.mp4", "intro"), ("/m/a.png", ""), ("/m/b.pdf", "end") })
            list.MediaFileList.Add(new MediaFile { FilePath = file, Notes = notes });
        var service = Service(path);

        // SaveDialog answers with path, so SaveMediaListAs writes there.
        Assert.True((await service.SaveMediaListAs(list, MediaListType.Playlist)).Success);
        var saved = (await _io.StreamReadAsync<MediaListFile>(path)).Data!;
        Assert.Equal("1.0.1", saved.MediaListFileVersionNumber);
        Assert.Equal(new[] { "/m/c.mp4", "/m/a.png", "/m/b.pdf" }, saved.MediaFilenameList);
        Assert.Equal(new[] { "intro", "", "end" }, saved.MediaNotesList);

        // A re-save rebuilds both lists, so the notes stay paired with their files.
        list.MediaFileList.RemoveAt(0);
        // SaveMediaList takes the path from the list, so this write lands in the file
        // SaveMediaListAs chose; after c.mp4 is removed, its note intro must go with it.
        Assert.True((await service.SaveMediaList(list)).Success);
        saved = (await _io.StreamReadAsync<MediaListFile>(path)).Data!;
        Assert.Equal(new[] { "/m/a.png", "/m/b.pdf" }, saved.MediaFilenameList);
        Assert.Equal(new[] { "", "end" }, saved.MediaNotesList);
    }

    [Fact]
    public async Task EmptyPlaylistIsRefusedAndNothingIsWritten()
    {
        string path = Path.Combine(_dir, "empty.playlist");
        var result = await Service(path).SaveMediaListAs(new MediaList(), MediaListType.Playlist);
        Assert.False(result.Success);
        Assert.Equal("Cannot save an empty playlist. Please add at least one media file.", result.ErrorMessage);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task SaveIntoAMissingFolderFailsWithItsMessage()
    {
        var list = new MediaList();
        list.MediaFileList.Add(new MediaFile { FilePath = "/m/a.png" });
        // Set directly, so SaveMediaList needs no dialog; the missing folder is never created.
        list.MediaListFileAttributes.MediaListFilePath = Path.Combine(_dir, "missing", "show.playlist");
        var result = await Service().SaveMediaList(list);
        Assert.False(result.Success);
        // Any message will do; the text comes from the file failure and is not pinned.
        Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
    }

    [Fact]
    public async Task Version100FileBecomesCurrentWithFilesFlagsAndSeconds()
    {
        // SlideDuration has TimeSpan's shape: 70000000 ticks at 10000000 per second is 7 seconds,
        // which matches Seconds.
        string path = Write("old.playlist", """
            {"MediaListFileVersionNumber":"1.0.0","SlideDuration":{"Ticks":70000000,"Days":0,"Seconds":7},
             "TransitionType":"Fade","Loop":true,"Shuffle":false,"AutoPlay":false,"AutoQueue":true,
             "MediaFilenameList":["/m/b.mp4","/m/a.png"]}
            """);
        // Migrate passes the version the caller read, here the file's own 1.0.0.
        var current = (await Migrate(path, "1.0.0")).Data!;
        Assert.Equal("1.0.1", current.MediaListFileVersionNumber);
        // The TimeSpan object becomes a plain number of seconds.
        Assert.Equal(7.0, current.SlideDuration);
        // The string Fade maps onto the TransitionName enum.
        Assert.Equal(MediaListFile.TransitionName.Fade, current.TransitionType);
        // Loop and AutoQueue are true in the file and Shuffle and AutoPlay false, so any swap
        // would show.
        Assert.Equal((true, false, false, true), (current.Loop, current.Shuffle, current.AutoPlay, current.AutoQueue));
        Assert.Equal(new[] { "/m/b.mp4", "/m/a.png" }, current.MediaFilenameList);
    }

    // TotalSeconds wins over Ticks, a plain number is seconds, and zero or null give 5 seconds.
    [Theory]
    [InlineData("""{"TotalSeconds":2.5,"Ticks":70000000}""", 2.5)]
    [InlineData("3", 3.0)]
    [InlineData("""{"Ticks":0}""", 5.0)]
    [InlineData("null", 5.0)]
    public void Version100SlideDurationShapes(string json, double seconds) =>
        Assert.Equal(seconds, JsonSerializer.Deserialize<MediaListFileV100>($$"""{"SlideDuration":{{json}}}""")!.ToCurrentVersion().SlideDuration);

    [Fact]
    public async Task UnknownVersionIsRefused()
    {
        string path = Write("new.playlist", """{"MediaListFileVersionNumber":"9.9.9"}""");
        var result = await Migrate(path, "9.9.9");
        Assert.False(result.Success);
        // The message quotes the version as given.
        Assert.Equal("No migration path exists for playlist version \"9.9.9\".", result.ErrorMessage);
    }
}
