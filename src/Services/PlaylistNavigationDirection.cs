namespace MiteZo.Services;

// Next and Forward are one direction: callers use either name.
public enum PlaylistNavigationDirection
{
    Next,
    Forward = Next,
    Reverse
}
