namespace MiteZo.Services;

/// <summary>
/// Result of applying the file-count cap to a batch of dropped or browsed files.
/// <see cref="AcceptedFiles"/> always carries what was kept — possibly empty when
/// every incoming file was rejected — and <see cref="LimitReached"/> indicates
/// whether the caller should surface a "this cap is reached" message.
/// </summary>
public sealed record FileCountEnforcementResult(IReadOnlyList<string> AcceptedFiles, bool LimitReached);
