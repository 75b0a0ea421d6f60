using MiteZo.Model;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MiteZo.Services
{
    /// <summary>
    /// Owns playlist navigation: the queued browsing cursor, the playing position,
    /// and the strict shuffle pass.
    /// </summary>
    /// <remarks>
    /// These are two independent positions, deliberately kept apart. The QUEUED cursor is a
    /// browsing position - where the operator is looking, what the editor card shows. The
    /// PLAYING position is what is on program. A click moves the queued cursor and touches
    /// nothing that is playing; selecting or queuing never interrupts program. Only the
    /// transport, via <see cref="MarkPlaying"/>, moves the playing position.
    ///
    /// Every strip-to-program transition passes through the QUEUED cursor. The inline
    /// triangle and the NEXT and PREVIOUS buttons all step the queued cursor, and the
    /// inline triangle is the single control that transfers it to program. While the
    /// cursor and program differ it reads as PENDING: the strip shows a green triangle
    /// and the next TAKE fires it immediately, otherwise the cursor is what auto-advance
    /// follows. The operator can still click or step the cursor freely without playback.
    ///
    /// The shuffle pass mutates its own sequence (pins a next slide to the front and
    /// rewrites the upcoming window on backward navigation), so it must continue reading
    /// that same list rather than carving off a copy.
    /// </remarks>
    public class PlaylistNavigatorService : ObservableObject, IPlaylistNavigatorService
    {
        private readonly ISettingsService _settingsService;
        private readonly IPlaylistStateService _playlistStateService;

        // The QUEUED cursor: the browsing position. A MediaFile and a Slide, not an index:
        // the playlist can change underneath it - files added or removed - and an index would
        // then point at the wrong slide without anything noticing.
        private MediaFile? _queuedMediaFile;
        private Slide? _queuedSlide;

        // The PLAYING position: what is on program. Null whenever nothing has been taken.
        private MediaFile? _playingMediaFile;
        private Slide? _playingSlide;

        /// <summary>
        /// True from the moment the queued cursor is aimed until it is taken to program.
        /// </summary>
        /// <remarks>
        /// Arrowing the queued cursor does not wait for the next TAKE - it just aims where
        /// that TAKE will go. One stored flag carries the distinction: "is a transition
        /// pending". TAKE always sets it false; a cursor move sets it true when the cursor
        /// and the program differ. When they agree - the first slide of a session - the two
        /// roles collapse and a TAKE is needed to start.
        /// </remarks>
        private bool _cursorPending;

        /// <summary>
        /// The other overload accepts any Random, for example a seeded one, which makes the pass
        /// reproducible.
        /// </summary>
        public PlaylistNavigatorService(ISettingsService settingsService, IPlaylistStateService playlistStateService)
            : this(settingsService, playlistStateService, Random.Shared)
        {
        }

        /// <summary>The shuffle pass. Always this list itself, never a copy of it.</summary>
        /// <remarks>
        /// This is a sequence that MUTATES: the shuffle pins a freshly generated next slide
        /// to the front of it, and backward navigation rewrites the upcoming window of it.
        /// The service therefore reads this same list and never carves off a truncated
        /// working copy. A working copy would discard exactly those mutations - going back
        /// would silently restore the original front of the rolled sequence and change
        /// which slide comes next.
        /// </remarks>
        private List<Slide>? _shuffleOrder;
        private readonly Random _random;

        /// <summary>
        /// The playlist's slide order as of the last reconciliation, in the same order
        /// the playlist's <c>AllSlidesList</c> enumerates it. This is how the cursor
        /// survives a structural edit. When the current slide is removed, the operator
        /// expects the cursor to move forward by one - but the slide "one forward" belonged
        /// to is exactly the one that just left, so its neighbours must be consulted here,
        /// where the order they sat in is still known.
        /// </summary>
        private List<Slide> _slideOrderSnapshot = [];

        // Position of the queued slide within the shuffle pass; -1 before the first slide.
        private int _shufflePos = -1;

        public PlaylistNavigatorService(ISettingsService settingsService, IPlaylistStateService playlistStateService, Random random)
        {
            _settingsService = settingsService;
            _playlistStateService = playlistStateService;
            _random = random;
        }

        /// <summary>
        /// The current playlist. Read through the state service on every use rather than
        /// copied at construction: the playlist is swapped wholesale on open, and the
        /// navigator must follow that without someone remembering to tell it to.
        /// </summary>
        private MediaList Playlist => _playlistStateService.CurrentPlaylist;

        public Slide? QueuedSlide
        {
            get => _queuedSlide;
        }

        public MediaFile? QueuedMediaFile
        {
            get => _queuedMediaFile;
        }

        public Slide? PlayingSlide
        {
            get => _playingSlide;
        }

        public MediaFile? PlayingMediaFile
        {
            get => _playingMediaFile;
        }

        /// <summary>
        /// True from the moment the queued cursor is aimed until it is taken to program.
        /// </summary>
        public bool CursorPending
        {
            get => _cursorPending;
            private set => SetProperty(ref _cursorPending, value);
        }

        public void SelectSlide(Slide slide)
        {
            if (slide == null) return;

            var parent = FindParent(slide);
            if (parent == null) return;

            // Clicking the playing slide keeps it playing; anywhere else arms a TAKE.
            bool pending = slide != _playingSlide && (slide != _queuedSlide || _cursorPending);
            SetCursor(parent, slide, pending);
        }

        public void SelectFile(MediaFile mediaFile)
        {
            if (mediaFile == null) return;

            // Re-select keeps the slide the operator's eyes settled on; a different file
            // starts at its beginning.
            if (mediaFile == _queuedMediaFile && _queuedSlide != null) return;

            var first = mediaFile.AssociatedSlides.FirstOrDefault();

            // Aiming an empty file must not land pending: with nothing to take to program,
            // that pending state would be stranded.
            // The cursor still moves; only the pending marker is withheld.
            bool pending = first != null && first != _playingSlide;
            SetCursor(mediaFile, first, pending);
        }

        public bool Step(PlaylistNavigationDirection direction)
        {
            // An empty playlist returns before the pending marker is touched, so an armed state
            // survives.
            if (Playlist.AllSlidesList.Count == 0) return false;

            // A cursor aimed by selection moves to the program itself: the triangle was
            // pointing here, so NEXT and PREVIOUS take it rather than stepping past it.
            if (_cursorPending)
            {
                // A pending cursor ignores the direction. The step only clears the marker, and
                // SyncShuffle re-seats the pass on the queued slide so later steps continue from
                // it.
                CursorPending = false;
                SyncShuffle();
                return _queuedSlide != null;
            }

            if (SyncShuffle())
            {
                return direction == PlaylistNavigationDirection.Next
                    ? ShuffleNext(_settingsService.USettings.Loop)
                    : ShufflePrevious();
            }

            return direction == PlaylistNavigationDirection.Next
                ? MoveForward(_settingsService.USettings.Loop)
                : MoveBackward();
        }

        public bool AutoAdvance()
        {
            if (Playlist.AllSlidesList.Count == 0) return false;

            // Auto-advance follows an explicitly armed cursor even when AutoQueue is
            // otherwise off.
            if (_cursorPending)
            {
                CursorPending = false;
                SyncShuffle();
                return _queuedSlide != null;
            }

            // Shuffle is checked before AutoQueue, so with shuffle on, auto-advance moves on even
            // when AutoQueue is off.
            if (SyncShuffle())
            {
                return ShuffleNext(_settingsService.USettings.Loop);
            }

            if (!_settingsService.USettings.AutoQueue) return false;

            return MoveForward(_settingsService.USettings.Loop);
        }

        public void MarkPlaying(MediaFile? mediaFile, Slide? slide)
        {
            if (mediaFile == null)
            {
                ClearPlaying();
                return;
            }

            // The transition is taken to program. The queued cursor stays exactly where it
            // is; taking is not the same thing as moving.
            if (slide == _queuedSlide) CursorPending = false;

            SetPlaying(mediaFile, slide);

            // Keep the shuffle pass aligned with the program: the taken slide becomes the
            // current position of the pass.
            if (slide != null && _settingsService.USettings.Shuffle)
            {
                if (_shuffleOrder == null)
                {
                    // Cold start: no pass yet. StartShufflePass pins the taken slide at the
                    // head of the fresh pass.
                    StartShufflePass(slide);
                }
                else
                {
                    AdoptIntoShuffle(slide);
                }
            }
        }

        public void ClearPlaying()
        {
            SetPlaying(null, null);
        }

        public void OnPlaylistChanged()
        {
            var slides = Playlist.AllSlidesList;

            if (slides.Count == 0)
            {
                // With no slides left, the cursor stays only while its file is still in the
                // playlist.
                if (_queuedMediaFile == null || !Playlist.MediaFileList.Contains(_queuedMediaFile))
                {
                    SetCursor(null, null, false);
                }

                if (_playingMediaFile != null && !Playlist.MediaFileList.Contains(_playingMediaFile))
                {
                    ClearPlaying();
                }

                _slideOrderSnapshot = [];
                _shuffleOrder = null;
                _shufflePos = -1;
                return;
            }

            // Reconcile the cursor against the list it will actually navigate. "Is the file
            // still there" alone is not enough: you can remove the only slide of a file and
            // leave the file behind, and a cursor that points at it then has nothing to
            // navigate.
            if (_queuedSlide == null || !slides.Contains(_queuedSlide))
            {
                // Prefer the neighbour that moved into the removed slide's place over
                // resetting to the top.
                var fallback = FindReplacementForRemovedCursor(slides) ?? slides[0];

                // Never let the fallback inherit "pending" against the program it is
                // already playing - that would orphan the triangle on a slide that no
                // TAKE could fire.
                bool wasPending = _queuedSlide != null;
                SetCursor(FindParent(fallback), fallback, wasPending && fallback != _playingSlide);
            }
            else
            {
                // The parent is looked up again because the playlist may have changed. If the
                // parent is not found, the previous file is kept.
                SetCursor(FindParent(_queuedSlide) ?? _queuedMediaFile, _queuedSlide, _cursorPending);
            }

            if (_playingSlide != null && !slides.Contains(_playingSlide))
            {
                ClearPlaying();
            }

            // Keep the shuffle consistent with the edit rather than discarding it: replacing
            // the whole order would throw away which slides had already played this pass, and
            // a freshly added slide would take far longer than it should to come up.
            RebuildShuffleOrderAfterPlaylistChange(slides);

            // Taken only after the cursor is reconciled, because FindReplacementForRemovedCursor
            // above must still see the order from before this edit.
            _slideOrderSnapshot = [.. slides];
        }

        /// <summary>
        /// Reconciles the pass with the shuffle setting and the queued position before
        /// every step: builds it on first use, re-seats the position if a jump happened,
        /// and drops the pass cleanly when the setting turns off.
        /// </summary>
        private bool SyncShuffle()
        {
            if (!_settingsService.USettings.Shuffle)
            {
                _shuffleOrder = null;
                _shufflePos = -1;
                return false;
            }

            if (_shuffleOrder == null)
            {
                StartShufflePass(_queuedSlide);
                return true;
            }

            AdoptIntoShuffle(_queuedSlide);
            return true;
        }

        /// <summary>
        /// Builds a new pass: a Fisher-Yates shuffle of every slide, optionally starting
        /// at a known slide so the operator's current or next position is not skipped.
        /// </summary>
        private void StartShufflePass(Slide? firstSlide)
        {
            var order = Playlist.AllSlidesList.ToList();
            for (int i = order.Count - 1; i > 0; i--)
            {
                // Next(i + 1) yields 0..i inclusive, so each slide can also stay in place. That is
                // what keeps the shuffle uniform.
                int swapIdx = _random.Next(i + 1);
                (order[i], order[swapIdx]) = (order[swapIdx], order[i]);
            }

            // Remove returns false for a slide not in the playlist. The position is then -1, and
            // the first forward step lands on order[0].
            if (firstSlide != null && order.Remove(firstSlide))
            {
                order.Insert(0, firstSlide);
                _shufflePos = 0;
            }
            else
            {
                _shufflePos = -1;
            }
            _shuffleOrder = order;
        }

        /// <summary>
        /// Re-seats the pass position when the queued slide was reached by some means
        /// other than a forward step - a manual selection, a double-click, or a
        /// backward step where the pass could not continue. The live tail is already
        /// randomised, so adopting the slide there preserves that order while keeping
        /// the next Next click going somewhere fresh instead of replaying old ground.
        /// </summary>
        private void AdoptIntoShuffle(Slide? slide)
        {
            var order = _shuffleOrder!;
            if (slide == null) return;

            // Already the current slide of the pass: return before the remove-and-insert below,
            // which would otherwise shift the pass for no reason.
            if (_shufflePos >= 0 && _shufflePos < order.Count && order[_shufflePos] == slide) return;

            int index = order.IndexOf(slide);
            if (index >= 0)
            {
                order.RemoveAt(index);
                // Removing an entry before the position shifts everything after it down by one, so
                // the position follows. Example: [A,B,C,D] at 2 (C), adopting A gives [B,C,D] at
                // 1, then [B,C,A,D] at 2.
                if (index < _shufflePos) _shufflePos--;
            }

            // The slide goes straight after the current position and becomes the new current one,
            // so the rest of the tail keeps its order. From position -1 it lands at index 0 with
            // position 0.
            order.Insert(_shufflePos + 1, slide);
            _shufflePos++;
        }

        private bool ShuffleNext(bool wrap)
        {
            var order = _shuffleOrder!;
            // From position -1 this lands on the first entry of the pass.
            if (_shufflePos + 1 < order.Count)
            {
                _shufflePos++;
                MoveTo(order[_shufflePos]);
                return true;
            }

            if (!wrap) return false;

            // Wrapping rolls a fresh pass. Excluding the outgoing slide at the head of the
            // new pass keeps one slide from being followed by itself across the edge.
            var outgoing = _queuedSlide;
            // StartShufflePass(null) leaves the position at -1. It is set to 0 below once the head
            // is settled.
            StartShufflePass(null);
            order = _shuffleOrder!;

            // The rolled pass is empty only when the playlist has no slides.
            if (order.Count == 0) return false;

            if (order.Count > 1 && order[0] == outgoing)
            {
                // 1 + Next(Count - 1) picks from 1..Count-1, so the outgoing slide is always
                // swapped away from the head.
                int swapIdx = 1 + _random.Next(order.Count - 1);
                (order[0], order[swapIdx]) = (order[swapIdx], order[0]);
            }

            _shufflePos = 0;
            MoveTo(order[0]);
            return true;
        }

        private bool ShufflePrevious()
        {
            var order = _shuffleOrder!;
            // The pass never wraps backward, and position -1 or 0 has nothing before it.
            if (_shufflePos <= 0) return false;

            _shufflePos--;
            MoveTo(order[_shufflePos]);
            return true;
        }

        /// <summary>
        /// Keeps the pass consistent with a playlist edit, without replaying anything:
        /// played slides keep their place, removed ones drop out, and a new slide is
        /// inserted somewhere in the part yet to come.
        /// <c>slides</c> here is the playlist after the edit.
        /// </summary>
        private void RebuildShuffleOrderAfterPlaylistChange(IList<Slide> slides)
        {
            if (_shuffleOrder == null) return;

            var current = new HashSet<Slide>(slides);
            // A slide counts as new only if it was absent from the old pass. Slides already in the
            // pass keep their place.
            var previous = new HashSet<Slide>(_shuffleOrder);

            // With position -1, Take(0) leaves nothing played and the whole surviving pass counts
            // as upcoming.
            var played = _shuffleOrder.Take(_shufflePos + 1).Where(current.Contains).ToList();
            var upcoming = _shuffleOrder.Skip(_shufflePos + 1).Where(current.Contains).ToList();

            foreach (var slide in slides)
            {
                if (!previous.Contains(slide))
                {
                    // Next(Count + 1) yields 0..Count inclusive, so a new slide can land anywhere
                    // in the part yet to come, including the very end, but never among the played
                    // ones.
                    upcoming.Insert(_random.Next(upcoming.Count + 1), slide);
                }
            }

            _shuffleOrder = played.Concat(upcoming).ToList();
            // If the current slide itself was removed, the position falls back to the last
            // surviving played slide, or to -1 when none survive.
            _shufflePos = played.Count - 1;
        }

        /// <summary>
        /// Matches by ID. Null when the slide's parent is not in the playlist, and SelectSlide then
        /// ignores the click.
        /// </summary>
        private MediaFile? FindParent(Slide slide)
            => Playlist.MediaFileList.FirstOrDefault(mf => mf.ID == slide.ParentID);

        /// <summary>
        /// Every navigation step leaves the cursor not pending.
        /// </summary>
        private void MoveTo(Slide slide) => SetCursor(FindParent(slide), slide, false);

        private bool MoveForward(bool wrap)
        {
            var slides = Playlist.AllSlidesList;
            int idx = _queuedSlide == null ? -1 : slides.IndexOf(_queuedSlide);

            Slide? next;
            // idx is -1 when there is no cursor or it is not in the list, and the step then lands
            // on the first slide. idx is Count-1 at the last slide, where only a wrap continues.
            if (idx >= slides.Count - 1)
            {
                if (!wrap) return false;
                next = slides[0];
            }
            else
            {
                next = slides[idx + 1];
            }

            MoveTo(next);
            return true;
        }

        private bool MoveBackward()
        {
            var slides = Playlist.AllSlidesList;
            int idx = _queuedSlide == null ? -1 : slides.IndexOf(_queuedSlide);

            // No wrap backward: both the first slide and an unknown cursor return false.
            if (idx <= 0) return false;

            MoveTo(slides[idx - 1]);
            return true;
        }

        /// <summary>
        /// Where the cursor should land once its own slide has been deleted.
        /// </summary>
        /// <remarks>
        /// The next slide is the one that was after it, not whichever slide the list happens
        /// to place at that index now. So the neighbours are looked up in the order they sat
        /// in BEFORE the edit, which is why <see cref="_slideOrderSnapshot"/> exists.
        ///
        /// Forward first, then backward through the rest of the old order, so removing the
        /// last slide of the playlist still leaves the cursor somewhere navigable instead of
        /// stranding the transport.
        /// </remarks>
        private Slide? FindReplacementForRemovedCursor(IList<Slide> slides)
        {
            if (_queuedSlide == null) return null;

            int oldIndex = _slideOrderSnapshot.IndexOf(_queuedSlide);
            // A cursor slide missing from the snapshot has no known neighbours. The caller then
            // falls back to the first slide.
            if (oldIndex < 0) return null;

            var survivors = new HashSet<Slide>(slides);

            // Example: old order [A,B,C,D], cursor C, C and D removed. Nothing survives forward,
            // so the backward scan returns B.
            for (int i = oldIndex + 1; i < _slideOrderSnapshot.Count; i++)
            {
                if (survivors.Contains(_slideOrderSnapshot[i])) return _slideOrderSnapshot[i];
            }

            for (int i = oldIndex - 1; i >= 0; i--)
            {
                if (survivors.Contains(_slideOrderSnapshot[i])) return _slideOrderSnapshot[i];
            }

            return null;
        }

        private void SetCursor(MediaFile? mediaFile, Slide? slide, bool pending)
        {
            bool fileChanged = _queuedMediaFile != mediaFile;
            bool slideChanged = _queuedSlide != slide;

            // Both fields are assigned before any notification, so handlers never see a new slide
            // paired with the old file. CursorPending raises its own change through SetProperty.
            _queuedMediaFile = mediaFile;
            _queuedSlide = slide;
            CursorPending = pending;

            // Notifications fire only on an actual change, so re-setting the same cursor causes no
            // redraw.
            if (slideChanged) OnPropertyChanged(nameof(QueuedSlide));
            if (fileChanged) OnPropertyChanged(nameof(QueuedMediaFile));
        }

        private void SetPlaying(MediaFile? mediaFile, Slide? slide)
        {
            bool fileChanged = _playingMediaFile != mediaFile;
            bool slideChanged = _playingSlide != slide;

            _playingMediaFile = mediaFile;
            _playingSlide = slide;

            if (slideChanged) OnPropertyChanged(nameof(PlayingSlide));
            if (fileChanged) OnPropertyChanged(nameof(PlayingMediaFile));
        }

        /// <summary>
        /// Nothing to release.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
