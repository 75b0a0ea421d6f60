using System.Windows;

namespace MiteZo.Services;

/// <summary>Writes the presentation window's bounds into the settings once it stops moving.</summary>
public interface IWindowBoundsSaveService
{
    void QueueSave(Rect bounds);
    void FlushNow();
}
