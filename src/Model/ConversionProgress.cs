/*
 * Reports progress as a page counter within the current file plus a file counter across the whole
 * batch.
 */
namespace MiteZo.Model;

public class ConversionProgress
{
    public int CurrentPage { get; set; }
    public int TotalPages { get; set; }
    public int CurrentFileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFileName { get; set; } = string.Empty;
}
