/*
 * Turns Word, PowerPoint and PDF files into PDFs or images, and pulls speaker notes and embedded
 * media out of PowerPoint files. Every call takes a cancellation token and returns a
 * ResultWrapper.
 */
using MiteZo.Model;

namespace MiteZo.Services;

public interface IMediaConverterService
{
    /// <summary>
    /// fileIndex and totalFiles place this file within a batch for progress reporting, and the
    /// reporter itself may be null.
    /// </summary>
    Task<ResultWrapper<List<string>>> ConvertPowerPointToImages(string pptFilePath, string destinationFolder, int fileIndex, int totalFiles, CancellationToken ct, IProgress<ConversionProgress>? progress);
    Task<ResultWrapper<string>> ConvertDOCToPDF(string wordFilePath, string destinationFolder, int fileIndex, int totalFiles, CancellationToken ct, IProgress<ConversionProgress>? progress);
    Task<ResultWrapper<List<string>>> ConvertPDFToImages(string pdfFilePath, string outputFolder, int fileIndex, int totalFiles, CancellationToken ct, IProgress<ConversionProgress>? progress);
    Task<ResultWrapper<List<string>>> GetPptxNotes(string pptxPath, CancellationToken ct);
    Task<ResultWrapper<List<EmbeddedMediaReference>>> ExtractEmbeddedMediaFromPowerPoint(string pptxPath, string outputFolder, CancellationToken ct);
}
