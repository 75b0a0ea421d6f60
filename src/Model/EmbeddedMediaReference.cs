/*
 * Ties a file path and its content type to a slide by the slide's index.
 */
namespace MiteZo.Model;

public class EmbeddedMediaReference
{
    public int SlideIndex { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
}
