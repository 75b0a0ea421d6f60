/*
 * Wraps a MediaFile for the UI, exposing its name, media type, notes and file info, plus bindable
 * playing and queued flags. Note edits are kept as typed in a private field while also being
 * written to Model.Notes. When the stored value changes, Notes change is announced and the
 * optional callback passed to the constructor runs. FinishNotesEdit drops the typed copy so Notes
 * reads from the model again.
 */
using MiteZo.Helpers;
using MiteZo.Model;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;

namespace MiteZo.ViewModels
{
    public partial class MediaFileViewModel : ObservableObject
    {
        public MediaFile Model { get; }
        public string FileName => Model.FileName;

        [ObservableProperty]
        private bool isPlaying;
        [ObservableProperty]
        private bool isQueued;

        public override string ToString()
        {
            // MediaTypeName gives an empty string for unlisted types, and the FindAll filter drops
            // empty parts, so no blank slot appears between commas.
            var parts = new List<string> { FileName, MediaTypeName(MediaType) };
            if (!string.IsNullOrWhiteSpace(Notes))
            {
                parts.Add("note: " + Notes.Trim());
            }
            // Playing wins over queued, so a file that is both is described only as playing.
            if (IsPlaying)
            {
                parts.Add("playing");
            }
            else if (IsQueued)
            {
                parts.Add("queued");
            }
            return string.Join(", ", parts.FindAll(p => !string.IsNullOrEmpty(p)));
        }

        internal static string MediaTypeName(MiteZoMediaType type) => type switch
        {
            MiteZoMediaType.Video => "video",
            MiteZoMediaType.Image => "picture",
            MiteZoMediaType.Audio => "audio",
            MiteZoMediaType.Pdf => "PDF",
            MiteZoMediaType.Powerpoint => "PowerPoint",
            MiteZoMediaType.Document => "document",
            MiteZoMediaType.Slideshow => "slideshow",
            _ => string.Empty,
        };
        public MiteZoMediaType MediaType => Model.MediaType;
        public int MaxNotesLength => MediaFile.MaxNotesLength;

        private string _notesAsTyped;
        private readonly System.Action _notesChanged;

        public string Notes
        {
            get => _notesAsTyped ?? Model.Notes;
            set
            {
                // Null becomes an empty string so the getter keeps returning the typed text
                // instead of falling back to Model.Notes.
                _notesAsTyped = value ?? string.Empty;
                string oldValue = Model.Notes;
                Model.Notes = _notesAsTyped;
                // Compares against what the model holds after assignment, so the notification and
                // callback fire only when the stored notes actually change.
                if (oldValue != Model.Notes)
                {
                    OnPropertyChanged(nameof(Notes));
                    _notesChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Stops tracking the unsaved (as-typed) note value.
        /// </summary>
        public void FinishNotesEdit()
        {
            if (_notesAsTyped == null)
            {
                return;
            }
            // If the model holds something other than the typed text, clearing the copy changes
            // what Notes returns, so bindings must be told to refresh.
            bool changed = _notesAsTyped != Model.Notes;
            _notesAsTyped = null;
            if (changed)
            {
                OnPropertyChanged(nameof(Notes));
            }
        }

        public string FileInfoText => MediaFileInfoFormatter.BuildText(Model);

        public MediaFileViewModel(MediaFile model, System.Action notesChanged = null)
        {
            Model = model;
            _notesChanged = notesChanged;
        }
    }
}
