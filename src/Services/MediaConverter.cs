/*
 * Turns presentation, Word and PDF files into files on disk: slide images as PNG, a Word document
 * as one PDF, PDF pages as JPEG, plus per-slide presenter notes and the audio and video parts
 * embedded in slides. Every public method hands its work to SafeExecuteAsync from the base class
 * together with a failure message, so results come back as ResultWrapper values. Slide rendering
 * runs on a dedicated STA thread through RunOnStaThreadAsync, while the other conversions run
 * through Task.Run. File access goes through the injected ISystemIOService or
 * FileOpenErrors.OpenForReading, and open failures become readable messages through
 * FileOpenErrors.CouldNotOpenMessage. Slide and page images that already exist in the target
 * folder are reused instead of rendered again.
 */
using MiteZo.Helpers;
using MiteZo.Model;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using Microsoft.Extensions.Logging;
using Syncfusion.Presentation;
using System.IO;      // Required for Stream and Image Streams
using System.Windows;
using System.Windows.Controls;

using Syncfusion.DocIO.DLS; // Required for WordDocument
using Syncfusion.DocIORenderer; // Required for DocIORenderer

using Syncfusion.PresentationRenderer;

// PDF to Image Conversion (Rendering)
using Syncfusion.PdfToImageConverter; // Syncfusion.PdfToImageConverter.Portable

namespace MiteZo.Services
{
    /// <summary>
    /// MediaConverter provides methods to convert Office files (PPT, DOC, PDF)
    /// into image pages and extract presenter notes for PowerPoint.
    /// This version is adapted for net10.0-windows and uses:
    /// - Syncfusion.PresentationRenderer for PPTX-to-image conversion (on an STA thread)
    /// - Syncfusion.DocIORenderer.Portable for Word-to-PDF
    /// - Syncfusion.PdfToImageConverter for PDF-to-image rasterization
    /// </summary>

    public class MediaConverter : BaseService<MediaConverter>, IMediaConverterService
    {
        /// <summary>
        /// Path helpers, directory creation, existence checks and wrapped stream operations all go
        /// through this service; it is set once in the constructor and never replaced.
        /// </summary>
        private readonly ISystemIOService _systemIOService;

        // ============================================================
        // STA THREAD HELPER
        // ============================================================
        // Several Syncfusion operations (DocIORenderer, PresentationRenderer,
        // PdfToImageConverter) end up in COM/GDI+ code that asserts when called
        // from a Task.Run thread. Running the same work on a real STA thread
        // sidesteps those assertions entirely.
        private static Task<T> RunOnStaThreadAsync<T>(Func<T> work, CancellationToken ct)
        {
            // RunContinuationsAsynchronously keeps the caller's continuation from running inline
            // on the STA thread when TrySetResult is called there.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A new thread is created for each call and nothing is pooled, so each conversion gets
            // its own STA thread that ends when work returns or throws.
            var thread = new Thread(() =>
            {
                try
                {
                    // A token already cancelled before the thread starts skips the work entirely
                    // and ends in the canceled branch below.
                    ct.ThrowIfCancellationRequested();
                    var result = work();
                    // The Try setters are used because the cancellation registration below may
                    // already have completed the task; a late result or exception is then dropped
                    // without error.
                    tcs.TrySetResult(result);
                }
                catch (OperationCanceledException)
                {
                    // Passing ct marks the task as canceled with that token, so awaiting callers
                    // see an OperationCanceledException rather than a fault.
                    tcs.TrySetCanceled(ct);
                }
                catch (Exception ex)
                {
                    // Any other exception faults the task, unless cancellation has already
                    // completed it.
                    tcs.TrySetException(ex);
                }
            })
            {
                // Background threads do not keep the process alive, so an abandoned conversion
                // cannot hold the application open on exit.
                IsBackground = true
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            // Cancellation here only stops waiting for the result - the STA thread continues running until 
            // its current job completes, so ensure the work checks the CTS inside at least.
            if (ct.CanBeCanceled)
            {
                // Cancelling completes the returned task at once while the thread keeps running; a
                // slide being rendered when the cancel arrives is still finished and written, and
                // the work stops at its next ct check.
                var registration = ct.Register(() => tcs.TrySetCanceled(ct));
                // The registration is disposed once the task finishes by any path, so a long-lived
                // token does not keep a reference to this completion source.
                _ = tcs.Task.ContinueWith(_ => registration.Dispose(),
                    CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
            return tcs.Task;
        }

        /// <summary>
        /// The logger goes to the base service; _logger used below is not declared in this class,
        /// so it comes from that base.
        /// </summary>
        public MediaConverter(ISystemIOService systemIOService, ILogger<MediaConverter> logger) : base(logger)
        {
            _systemIOService = systemIOService;
        }

        /// <summary>
        /// Converts each slide of a PowerPoint file into an image (PNG) using
        /// Syncfusion.PresentationRenderer on an STA thread.
        /// </summary>
        public async Task<ResultWrapper<List<string>>> ConvertPowerPointToImages(string pptFilePath, string destinationFolder, int fileIndex, int totalFiles, CancellationToken ct, IProgress<ConversionProgress>? progress)
        {
            return await SafeExecuteAsync(async () =>
            {
                var fileExt = _systemIOService.ExtractFileExtension(pptFilePath);
                // A null extension is compared as an empty string; only extensions found in
                // MediaExtensions.LegacyPowerpoint are rejected here, before any thread is
                // started.
                if (MediaExtensions.LegacyPowerpoint.Contains(fileExt ?? ""))
                {
                    throw new NotSupportedException(_systemIOService.ExtractFilename(pptFilePath) +
                        ": The legacy .ppt format is not supported. Please open the file in PowerPoint and re-save it as .pptx, then try again.");
                }

                // Opening, rendering and writing all happen inside the STA work item, so the
                // presentation object is created and used on that one thread.
                return await RunOnStaThreadAsync(() =>
                {
                    var generatedFiles = new List<string>();

                    // Files can be locked.. so we want to use stream opening. This allows us to determine file locking and set to error state.
                    FileStream? fileStream = null;
                    // Left unassigned here; every catch below rethrows, so the code after the try
                    // only runs when the open succeeded.
                    Syncfusion.Presentation.IPresentation presentation;
                    try
                    {
                        // Opening through a stream lets a sharing violation surface here, where
                        // FileOpenErrors.IsFileInUse can classify it.
                        fileStream = FileOpenErrors.OpenForReading(pptFilePath);
                        presentation = Syncfusion.Presentation.Presentation.Open(fileStream);
                    }
                    catch (OperationCanceledException)
                    {
                        // The stream is disposed by hand in both catch branches because the using
                        // blocks below are not yet in effect.
                        fileStream?.Dispose();
                        throw;
                    }
                    catch (Exception ex)
                    {
                        fileStream?.Dispose();
                        _logger.LogError(ex, "Failed to open PowerPoint file: {File}", _systemIOService.ExtractFilename(pptFilePath));
                        // The file-in-use flag picks between two wordings of the open-failure
                        // message.
                        throw new InvalidOperationException(FileOpenErrors.CouldNotOpenMessage(_systemIOService.ExtractFilename(pptFilePath), FileOpenErrors.IsFileInUse(ex)));
                    }

                    // From here both the stream and the presentation are disposed on every exit,
                    // including a cancellation thrown inside the slide loop.
                    using (fileStream)
                    using (presentation)
                    {
                        // A renderer has to be attached to the presentation before ConvertToImage
                        // is called on any slide.
                        presentation.PresentationRenderer = new Syncfusion.PresentationRenderer.PresentationRenderer();
                        int totalSlides = presentation.Slides.Count;
                        string displayFileName = _systemIOService.ExtractFilename(pptFilePath);
                        string fileNameNoExt = _systemIOService.ExtractFilenameWithoutExtension(pptFilePath);

                        for (int i = 0; i < totalSlides; i++)
                        {
                            // Cancellation is checked once per slide, so after a cancel at most
                            // the slide already being rendered is finished.
                            ct.ThrowIfCancellationRequested();

                            // For Deck.pptx and i = 2 this yields Deck_Slide3.png in
                            // destinationFolder; names use one-based slide numbers.
                            string outputFile = _systemIOService.CombinePaths(destinationFolder, $"{fileNameNoExt}_Slide{i + 1}.png");
                            // The path is added before the existence check, so reused and newly
                            // rendered images both appear in the result, in slide order.
                            generatedFiles.Add(outputFile);

                            // An existing file is treated as an earlier render and reused;
                            // progress is still reported so the counter moves past the slide.
                            if (File.Exists(outputFile))
                            {
                                progress?.Report(new ConversionProgress
                                {
                                    CurrentFileName = displayFileName,
                                    CurrentPage = i + 1,
                                    TotalPages = totalSlides,
                                    CurrentFileIndex = fileIndex,
                                    TotalFiles = totalFiles
                                });
                                continue;
                            }

                            // The slide image is copied as a stream into a new file, overwriting
                            // any file of that name; FileShare.None keeps other readers out until
                            // the copy is done.
                            using (System.IO.Stream imageStream = presentation.Slides[i].ConvertToImage(Syncfusion.Presentation.ExportImageFormat.Png))
                            using (FileStream imgFileStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                imageStream.CopyTo(imgFileStream);
                            }

                            progress?.Report(new ConversionProgress
                            {
                                CurrentFileName = displayFileName,
                                CurrentPage = i + 1,
                                TotalPages = totalSlides,
                                CurrentFileIndex = fileIndex,
                                TotalFiles = totalFiles
                            });
                        }
                    }

                    // The list holds one path per slide, in slide order.
                    return generatedFiles;
                }, ct);
            }, $"Failed to convert PowerPoint to images: {_systemIOService.ExtractFilename(pptFilePath)}");
        }

        /// <summary>
        /// Converts a Word document (.doc/.docx) into a single PDF file using
        /// Syncfusion.DocIORenderer.Portable.
        /// </summary>
        public async Task<ResultWrapper<string>> ConvertDOCToPDF(string wordFilePath, string destinationFolder, int fileIndex, int totalFiles, CancellationToken ct, IProgress<ConversionProgress>? progress)
        {
            return await SafeExecuteAsync(async () =>
            {
                var fileNameNoExt = _systemIOService.ExtractFilenameWithoutExtension(wordFilePath);
                var fileNameOnly = _systemIOService.ExtractFilename(wordFilePath);
                // Report.docx becomes Report.pdf in destinationFolder; an existing file of that
                // name is overwritten because FileMode.Create is used below.
                var outputFile = _systemIOService.CombinePaths(destinationFolder, fileNameNoExt + ".pdf");

                // Word conversion has no per-page progress, so a single one-of-one step is
                // reported before the work starts.
                progress?.Report(new ConversionProgress
                {
                    CurrentFileName = fileNameOnly,
                    CurrentPage = 1,
                    TotalPages = 1,
                    CurrentFileIndex = fileIndex,
                    TotalFiles = totalFiles
                });
                // This check stands in for passing ct to Task.Run; after this point the Word
                // conversion runs to completion without checking ct.
                ct.ThrowIfCancellationRequested();

                // Run heavy rendering on background thread. Docs don't need STA tho
                return await Task.Run(async () =>
                {
                    // The input stream is supplied and owned by FileStreamOperation; its outcome
                    // is read from the returned wrapper after the callback runs.
                    ResultWrapper<bool> fileStreamResult = await _systemIOService.FileStreamOperation(wordFilePath, FileMode.Open, FileAccess.Read, async (inputStream) =>
                    {
                        // FormatType.Automatic lets DocIO detect the format from the stream, so
                        // .doc and .docx take the same path; document, renderer and PDF are all
                        // disposed once the save finishes.
                        using (WordDocument wordDocument = new WordDocument(inputStream, Syncfusion.DocIO.FormatType.Automatic))
                        using (DocIORenderer renderer = new DocIORenderer())
                        using (Syncfusion.Pdf.PdfDocument pdfDocument = renderer.ConvertToPDF(wordDocument))
                        {
                            var outputStreamOutcome = await _systemIOService.FileStreamOperation(outputFile, FileMode.Create, FileAccess.Write, async (outputStream) =>
                            {
                                // Saving and flushing both happen inside the write callback, while
                                // the output stream is still open.
                                pdfDocument.Save(outputStream);
                                await outputStream.FlushAsync();
                            });

                            // A failed write is split into cancellation and error; an error is
                            // logged and rethrown with a message pointing at write access.
                            if (!outputStreamOutcome.Success)
                            {
                                if (outputStreamOutcome.IsCancelled) throw new OperationCanceledException();
                                _logger.LogError("Failed to save converted PDF for {File}: {Error}", _systemIOService.ExtractFilename(wordFilePath), outputStreamOutcome.ErrorMessage);
                                throw new InvalidOperationException("Unable to save converted file from " + _systemIOService.ExtractFilename(wordFilePath) + ". Please check that the application has write access.");
                            }
                        }
                    });

                    // This outcome covers reading the Word file; cancellation is rethrown as such,
                    // and other failures become an open-failure message that notes whether the
                    // file was in use.
                    if (!fileStreamResult.Success)
                    {
                        if (fileStreamResult.IsCancelled) throw new OperationCanceledException();
                        _logger.LogError("Failed to read Word document {File}: {Error}", _systemIOService.ExtractFilename(wordFilePath), fileStreamResult.ErrorMessage);
                        throw new InvalidOperationException(FileOpenErrors.CouldNotOpenMessage(_systemIOService.ExtractFilename(wordFilePath), fileStreamResult.IsFileInUse));
                    }

                    // The single PDF path is the result; no images are produced here.
                    return outputFile;

                }); // No CancellationToken passed: Task.Run rejects a pre-cancelled token, but ct has already been checked above.

            }, $"Failed to convert Word document to PDF: {_systemIOService.ExtractFilename(wordFilePath)}");
        }

        /// <summary>
        /// Converts each page of a PDF into a JPEG image using Syncfusion PdfToImageConverter.
        /// </summary>
        public async Task<ResultWrapper<List<string>>> ConvertPDFToImages(string pdfFilePath, string outputFolder, int fileIndex, int totalFiles, CancellationToken ct, IProgress<ConversionProgress>? progress)
        {
            // This warning will be set during conversion if any page failed.
            string? warningMessage = null;

            // warningMessage is assigned inside the Task.Run lambda and read after
            // SafeExecuteAsync returns, so a per-page warning can ride along with a successful
            // result.
            var result = await SafeExecuteAsync(async () =>
            {
                // Checked before starting because ct is not given to Task.Run; inside, it is
                // checked again for each page.
                ct.ThrowIfCancellationRequested();

                return await Task.Run(async () =>
                {
                    var generatedFiles = new List<string>();
                    var failedPages = new List<int>();
                    var fileNameOnly = _systemIOService.ExtractFilename(pdfFilePath);

                    await _systemIOService.CreateDirectory(outputFolder);

                    var placeholderPath = _systemIOService.CombinePaths(outputFolder, "conversion_error_placeholder.jpg");

                    // The outcome of opening and reading the PDF is inspected after the callback;
                    // failures on single pages are caught inside the loop and do not end the
                    // conversion.
                    ResultWrapper<bool> pdfStreamResult = await _systemIOService.FileStreamOperation(pdfFilePath, FileMode.Open, FileAccess.Read, async (fileStream) =>
                    {
                        using PdfToImageConverter? imgConverter = new PdfToImageConverter();
                        try
                        {
                            // A load failure ends the whole conversion with a readable message,
                            // unlike failures on single pages later on.
                            imgConverter.Load(fileStream);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "PDF Loader crashed - File is severely corrupted: {File}", fileNameOnly);
                            throw new InvalidOperationException($"{fileNameOnly} could not be opened. It may be corrupted or in an unsupported format.");
                        }

                        int pageCount = imgConverter.PageCount;
                        // A document that loads but reports no pages is handled like an unreadable
                        // one rather than returning an empty list.
                        if (pageCount <= 0)
                        {
                            _logger.LogError("PDF opened but reports zero pages: {File}", fileNameOnly);
                            throw new InvalidOperationException($"{fileNameOnly} could not be opened. It may be corrupted or in an unsupported format.");
                        }

                        for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
                        {
                            // Checked before every page, including pages whose image is reused
                            // from an earlier run.
                            ct.ThrowIfCancellationRequested();
                            int humanPageIndex = pageIndex + 1;

                            // Progress is reported before a page is reused or converted, so the
                            // counter reads page 3 of 10 while page 3 is being worked on.
                            progress?.Report(new ConversionProgress
                            {
                                CurrentFileName = fileNameOnly,
                                CurrentPage = humanPageIndex,
                                TotalPages = pageCount,
                                CurrentFileIndex = fileIndex,
                                TotalFiles = totalFiles
                            });

                            // Example: "_pdfPath_/Practices_page_1.jpg"
                            string outputFile = _systemIOService.CombinePaths(outputFolder,
                                $"{_systemIOService.ExtractFilenameWithoutExtension(pdfFilePath)}_page_{humanPageIndex}.jpg");

                            // Reuse a page image that already exists in the cache.
                            try
                            {
                                // A page is reused only when the existence check itself succeeds
                                // and reports true; a failed check falls through to a fresh
                                // conversion.
                                var outputPageExistsOutcome = await _systemIOService.FileExists(outputFile);
                                if (outputPageExistsOutcome.Success && outputPageExistsOutcome.Data)
                                {
                                    generatedFiles.Add(outputFile);
                                    continue;
                                }

                                // If image doesn't exist, lets convert.
                                using System.IO.Stream imageStream = imgConverter.Convert(pageIndex, false, false);

                                ResultWrapper<bool> fileOutputStreamOutcome = await _systemIOService.FileStreamOperation(outputFile, FileMode.Create, FileAccess.Write, async (fileOutput) =>
                                {
                                    // Rewinds the rendered stream, whose position may sit at its
                                    // end, so the copy starts at the first byte.
                                    imageStream.Position = 0;
                                    await imageStream.CopyToAsync(fileOutput);
                                });

                                if (!fileOutputStreamOutcome.Success)
                                {
                                    // Turning a failed write into an exception sends it to the
                                    // per-page catch below, where it is logged and counted like a
                                    // render failure.
                                    throw new IOException(fileOutputStreamOutcome.ErrorMessage);
                                }

                                generatedFiles.Add(outputFile);
                            }
                            catch (OperationCanceledException)
                            {
                                // Cancellation is rethrown so it stops the whole file instead of
                                // being counted as a failed page.
                                throw;
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, "Failed to convert page {Page} of {File}", humanPageIndex, fileNameOnly);
                                // The one-based page number is recorded and the loop goes on to
                                // the next page.
                                failedPages.Add(humanPageIndex);
                            }
                        }
                    });

                    // Outcomes are checked in order: cancellation, file in use, then any other
                    // error carrying the wrapper's message.
                    if (!pdfStreamResult.Success)
                    {
                        // A cancelled conversion is kept apart from a failed one.
                        if (pdfStreamResult.IsCancelled) throw new OperationCanceledException();
                        if (pdfStreamResult.IsFileInUse)
                            throw new InvalidOperationException(FileOpenErrors.CouldNotOpenMessage(fileNameOnly, true));

                        throw new Exception(pdfStreamResult.ErrorMessage!);
                    }

                    if (failedPages.Any())
                    {
                        // With pages 2 and 5 failing, the joined list reads 2, 5 in the warning.
                        warningMessage = $"The PDF was loaded, but pages {string.Join(", ", failedPages)} failed to convert and were replaced with error icons.";
                    }

                    return generatedFiles;

                }); // No CancellationToken passed: Task.Run rejects a pre-cancelled token, but ct has already been checked above.
            }, $"Failed to convert PDF: {pdfFilePath}");

            // Append the warning if the operation technically succeeded but had issues with specific pages
            if (result.Success && warningMessage != null)
            {
                // The warning travels in ErrorMessage while Success stays true, so callers can
                // show it and still use the returned page paths.
                result.ErrorMessage = warningMessage;
            }

            return result;
        }

        /// <summary>
        /// Extracts presenter notes for each slide in a PowerPoint file using Syncfusion.Presentation.
        /// </summary>
        public async Task<ResultWrapper<List<string>>> GetPptxNotes(string pptxPath, CancellationToken ct)
        {
            return await SafeExecuteAsync(async () =>
            {
                var fileExt = _systemIOService.ExtractFileExtension(pptxPath);
                // Files whose extension is not in MediaExtensions.Powerpoint get an empty list as
                // a normal result, not an error; a null extension is compared as an empty string.
                if (!MediaExtensions.Powerpoint.Contains(fileExt ?? ""))
                {
                    return new List<string>();
                }

                // Here ct is passed to Task.Run, so a token that is already cancelled means the
                // work never starts.
                return await Task.Run(async () =>
                {
                    var notesList = new List<string>();
                    ct.ThrowIfCancellationRequested();

                    ResultWrapper<bool> fileStreamResult = await _systemIOService.FileStreamOperation(pptxPath, FileMode.Open, FileAccess.Read, async (fs) =>
                    {
                        using var presentation = Syncfusion.Presentation.Presentation.Open(fs);
                        // One entry is added per slide, empty when a slide has no notes, so list
                        // index i matches slide i.
                        foreach (var slide in presentation.Slides)
                        {
                            ct.ThrowIfCancellationRequested();
                            var notes = string.Empty;
                            // Both the notes slide and its text body can be missing; either case
                            // leaves the entry empty.
                            if (slide.NotesSlide != null && slide.NotesSlide.NotesTextBody != null)
                            {
                                notes = CleanPresenterNotes(slide.NotesSlide.NotesTextBody.Text);
                            }
                            notesList.Add(notes);
                        }
                        // The callback does no asynchronous work; this await only gives the async
                        // lambda something to await.
                        await Task.CompletedTask;
                    });


                    if (!fileStreamResult.Success)
                    {
                        // A cancelled read is rethrown as cancellation; other failures are logged
                        // and reported with a prefix naming presenter notes.
                        if (fileStreamResult.IsCancelled) throw new OperationCanceledException();
                        _logger.LogError("Failed to read PowerPoint notes for {File}: {Error}", _systemIOService.ExtractFilename(pptxPath), fileStreamResult.ErrorMessage);
                        throw new InvalidOperationException("Presenter Notes from " + FileOpenErrors.CouldNotOpenMessage(_systemIOService.ExtractFilename(pptxPath), fileStreamResult.IsFileInUse));
                    }

                    return notesList;

                }, ct);
            }, $"Failed to read PowerPoint Document: {pptxPath}");
        }

        /// <summary>
        /// Copies the audio and video parts referenced by each slide into outputFolder using the
        /// Open XML SDK and returns one reference per file written, tagged with the zero-based
        /// slide index.
        /// </summary>
        public async Task<ResultWrapper<List<EmbeddedMediaReference>>> ExtractEmbeddedMediaFromPowerPoint(string pptxPath, string outputFolder, CancellationToken ct)
        {
            return await SafeExecuteAsync(async () =>
            {
                var fileExt = _systemIOService.ExtractFileExtension(pptxPath);
                // Non-PowerPoint files give an empty list, and the output folder is only created
                // after this check passes.
                if (!MediaExtensions.Powerpoint.Contains(fileExt ?? ""))
                {
                    return new List<EmbeddedMediaReference>();
                }

                ResultWrapper<bool> directoryOutcome = await _systemIOService.CreateDirectory(outputFolder);
                // A folder that cannot be created stops the extraction before the presentation is
                // opened.
                if (!directoryOutcome.Success)
                {
                    throw new IOException($"Could not create output folder for embedded media: {directoryOutcome.ErrorMessage}");
                }

                // ct goes to Task.Run and is also checked per slide and per media part inside.
                return await Task.Run(() =>
                {
                    var extractedMedia = new List<EmbeddedMediaReference>();
                    var fileNameNoExt = _systemIOService.ExtractFilenameWithoutExtension(pptxPath);

                    FileStream? fileStream = null;
                    PresentationDocument? presentationDoc;
                    try
                    {
                        fileStream = FileOpenErrors.OpenForReading(pptxPath);
                        // The false argument opens the package read-only; the stream is opened
                        // first so a locked file can be recognised by FileOpenErrors.IsFileInUse.
                        presentationDoc = PresentationDocument.Open(fileStream, false);
                    }
                    catch (OperationCanceledException)
                    {
                        fileStream?.Dispose();
                        throw;
                    }
                    catch (Exception ex)
                    {
                        fileStream?.Dispose();
                        _logger.LogError(ex, "Failed to open PowerPoint for embedded media extraction: {File}", _systemIOService.ExtractFilename(pptxPath));
                        throw new InvalidOperationException(FileOpenErrors.CouldNotOpenMessage(_systemIOService.ExtractFilename(pptxPath), FileOpenErrors.IsFileInUse(ex)));
                    }

                    using (fileStream)
                    using (presentationDoc)
                    {
                        // A package missing its presentation part, presentation element or slide
                        // list yields an empty list instead of an error.
                        PresentationPart? presentationPart = presentationDoc.PresentationPart;
                        if (presentationPart == null) return extractedMedia;

                        DocumentFormat.OpenXml.Presentation.Presentation? presentation = presentationPart.Presentation;
                        if (presentation == null) return extractedMedia;

                        SlideIdList? slideIdList = presentation.SlideIdList;
                        if (slideIdList == null) return extractedMedia;

                        int slideIndex = 0;
                        // Slides are visited in SlideIdList order, which is the order of slides in
                        // the presentation.
                        foreach (SlideId slideIdElement in slideIdList.Elements<SlideId>())
                        {
                            ct.ThrowIfCancellationRequested();
                            // A related part that is not a SlidePart still advances slideIndex,
                            // keeping indexes aligned with slide positions.
                            if (presentationPart.GetPartById(slideIdElement.RelationshipId!) is not SlidePart slidePart)
                            {
                                slideIndex++;
                                continue;
                            }

                            int embeddedMediaIndex = 0;
                            // The seen-set is per slide and case-insensitive: a media part
                            // referenced twice on one slide is written once, but a part shared by
                            // two slides is written once for each.
                            var exportedMediaUris = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (DataPartReferenceRelationship dataPartReferenceRelationship in slidePart.DataPartReferenceRelationships)
                            {
                                ct.ThrowIfCancellationRequested();
                                // Only media data parts are considered; other data part types are
                                // skipped.
                                if (dataPartReferenceRelationship.DataPart is not MediaDataPart mediaPart)
                                {
                                    continue;
                                }

                                string partKey = mediaPart.Uri.OriginalString;
                                if (!exportedMediaUris.Add(partKey))
                                {
                                    continue;
                                }

                                string contentType = mediaPart.ContentType ?? string.Empty;
                                // Content type decides what counts as media; for example image/png
                                // is skipped while audio/mpeg and video/mp4 are kept.
                                bool isAudioOrVideo = contentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) || contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase);
                                if (!isAudioOrVideo)
                                {
                                    continue;
                                }

                                // The extension comes from the part's name inside the package;
                                // when it has none, a generic .audio or .video extension is chosen
                                // from the content type.
                                string fileExtension = Path.GetExtension(mediaPart.Uri.OriginalString);
                                if (string.IsNullOrWhiteSpace(fileExtension))
                                    fileExtension = contentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) ? ".audio" : ".video";

                                // embeddedMediaIndex counts only parts written for this slide, so
                                // numbering has no gaps: the second audio or video part on slide 3
                                // of Talk.pptx, named with .mp4, becomes Talk_slide_3_media_2.mp4.
                                string outputFilePath = _systemIOService.CombinePaths(outputFolder, $"{fileNameNoExt}_slide_{slideIndex + 1}_media_{embeddedMediaIndex + 1}{fileExtension}");
                                // Any existing output file is overwritten; earlier extractions are
                                // not reused here.
                                using (Stream mediaStream = mediaPart.GetStream(FileMode.Open, FileAccess.Read))
                                using (FileStream outputFileStream = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                                {
                                    mediaStream.CopyTo(outputFileStream);
                                }

                                // SlideIndex is stored zero-based even though the file name uses
                                // one-based numbers.
                                extractedMedia.Add(new EmbeddedMediaReference
                                {
                                    SlideIndex = slideIndex,
                                    FilePath = outputFilePath,
                                    ContentType = contentType
                                });

                                embeddedMediaIndex++;
                            }

                            slideIndex++;
                        }

                        return extractedMedia;
                    }

                }, ct);
            }, $"Failed to extract embedded media from PowerPoint: {_systemIOService.ExtractFilename(pptxPath)}");
        }


        private string CleanPresenterNotes(string? rawNotes)
        {
            // Null, empty or whitespace-only notes all become an empty string.
            if (string.IsNullOrWhiteSpace(rawNotes)) return string.Empty;
            // Vertical tab characters become Environment.NewLine and outer whitespace is trimmed,
            // so Intro, a vertical tab, then Key point with a trailing space becomes Intro, a line
            // break, then Key point.
            return rawNotes.Replace("\v", Environment.NewLine).Trim();
        }
    }
}
