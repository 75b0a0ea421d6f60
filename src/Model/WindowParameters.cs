/*
 * Holds a window's position and size; new instances start at 0,0 with 854 by 480.
 */
namespace MiteZo.Model;

public class WindowParameters
{
    public double Top { get; set; } = 0;
    public double Left { get; set; } = 0;
    public double Width { get; set; } = 854;
    public double Height { get; set; } = 480;
}
