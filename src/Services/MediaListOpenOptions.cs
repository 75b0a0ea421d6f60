/*
 * Options for opening a media list: append or insert position, item cap, and limit flag.
 */
namespace MiteZo.Services;

public sealed class MediaListOpenOptions
{
    public bool Append { get; init; }

    public int? InsertIndex { get; init; }

    public int MaxItems { get; init; } = int.MaxValue;

    public bool LimitReached { get; set; }
}
