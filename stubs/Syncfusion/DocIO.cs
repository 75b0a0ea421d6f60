// Stand-in for the Syncfusion.DocIO package (not served), written from what MiteZo calls: the
// format a Word document is read in. Only automatic detection is used; see WordDocument.
namespace Syncfusion.DocIO;

public enum FormatType
{
    Automatic
}
