/*
 * Mouse move and leave calls drive CurrentCursor and IsPointerActive, announced through
 * property-change notices.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace MiteZo.Services;

public interface ICursorAutoHideService : INotifyPropertyChanged, IDisposable
{
    Cursor CurrentCursor { get; }
    bool IsPointerActive { get; }
    void OnMouseMove();
    void OnMouseLeave();
}
