/*
 * Tracks unsaved playlist changes; SuppressDirtyTracking returns an IDisposable, so a using block
 * bounds the suppressed span.
 */
using System.ComponentModel;
using MiteZo.Model;

namespace MiteZo.Services;

public interface IPlaylistSessionService : INotifyPropertyChanged
{
    bool IsPlaylistDirty { get; }

    void MarkDirty();
    void MarkSaved();
    IDisposable SuppressDirtyTracking();
    Task<bool> CanProceedWithUnsavedChangesAsync(MediaList playlist);
    void SyncFileAttributesBeforeSave(MediaList playlist);
}
