namespace MiteZo.Helpers;

/// <summary>
/// Tells a click on the position slider from a drag, and gives the value a release should apply.
/// While the button is down but no drag has begun, playback keeps moving the slider, so a click
/// applies the value the slider had at the press; a drag applies the value where it was let go.
/// </summary>
public sealed class SliderGesture
{
    private readonly double _dragThreshold;
    private bool _pressed;
    private bool _dragging;
    private double? _anchorX;
    private double _pressedValue;

    /// <param name="dragThreshold">
    /// How far the pointer must move sideways with the button down, in device-independent units,
    /// before a press becomes a drag. With 0 any sideways movement is a drag.
    /// </param>
    public SliderGesture(double dragThreshold)
    {
        _dragThreshold = dragThreshold;
    }

    public void Press(double value)
    {
        _pressed = true;
        _dragging = false;
        _anchorX = null;
        _pressedValue = value;
    }

    /// <summary>
    /// True once per press: on the move that turns it into a drag.
    /// </summary>
    public bool Move(double x, bool leftPressed)
    {
        if (!_pressed || _dragging || !leftPressed)
        {
            return false;
        }

        // The press does not carry the pointer position, so the first move with the button down
        // marks where it started.
        if (_anchorX is not double anchorX)
        {
            _anchorX = x;
            return false;
        }

        if (Math.Abs(x - anchorX) <= _dragThreshold)
        {
            return false;
        }

        _dragging = true;
        return true;
    }

    /// <summary>
    /// Ends the gesture. A release with no press before it gives the current value back.
    /// </summary>
    public double Release(double value)
    {
        double result = _pressed && !_dragging ? _pressedValue : value;
        _pressed = false;
        _dragging = false;
        _anchorX = null;
        return result;
    }
}
