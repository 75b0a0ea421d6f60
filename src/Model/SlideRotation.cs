namespace MiteZo.Model;

// Clockwise turns, in the order of System.Windows.Media.Imaging.Rotation.
public enum SlideRotation
{
    Rotate0,
    Rotate90,
    Rotate180,
    Rotate270
}
