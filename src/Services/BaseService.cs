using MiteZo.Helpers;
using MiteZo.Model;
using Microsoft.Extensions.Logging;

namespace MiteZo.Services
{
    /// <summary>
    /// TService only sets the logger category.
    /// </summary>
    public abstract class BaseService<TService>
    {
        protected readonly ILogger<TService> _logger;

        protected BaseService(ILogger<TService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Wraps the action in a try-catch block, logs the error, and handles cancellations.
        /// </summary>
        protected async Task<ResultWrapper<T>> SafeExecuteAsync<T>(Func<Task<T>> action, string customErrorMessage)
        {
            // Cancellation comes back as a Cancelled result and is not logged. Any other exception
            // is logged and comes back as a Fail result.
            try
            {
                T result = await action();

                // If the action itself already returned a ResultWrapper, don't double-wrap it.
                if (result is ResultWrapper<T> existingWrapper)
                {
                    return existingWrapper;
                }

                // Otherwise, wrap the raw data in an Ok result.
                return ResultWrapper<T>.Ok(result);
            }
            catch (OperationCanceledException)
            {
                return ResultWrapper<T>.Cancelled("User cancelled the operation.");
            }
            catch (Exception ex)
            {
                return BuildErrorResult<T>(ex, customErrorMessage);
            }
        }

        /// <summary>
        /// An overload for methods that already return a ResultWrapper (like CheckIfNeedsUpdate) 
        /// to prevent Double-Wrapping!
        /// </summary>
        protected async Task<ResultWrapper<T>> SafeExecuteAsync<T>(Func<Task<ResultWrapper<T>>> action, string customErrorMessage)
        {
            try
            {
                // Execute the action directly and return its native ResultWrapper
                return await action();
            }
            catch (OperationCanceledException)
            {
                return ResultWrapper<T>.Cancelled("User cancelled the operation.");
            }
            catch (Exception ex)
            {
                return BuildErrorResult<T>(ex, customErrorMessage);
            }
        }

        private ResultWrapper<T> BuildErrorResult<T>(Exception ex, string customErrorMessage)
        {
            if (ex is OperationCanceledException)
            {
                return ResultWrapper<T>.Cancelled("User cancelled the operation.");
            }

            // The custom text goes only into the log. The returned result carries ex.Message
            // alone. For example, "Download failed" and "Timeout" log "Download failed:\n
            // Timeout".
            string extendedMessage = string.IsNullOrWhiteSpace(customErrorMessage)
                ? ex.Message
                : $"{customErrorMessage}:\n {ex.Message}";

            // The message is passed as a template argument, so braces in it are not read as
            // placeholders.
            _logger.LogError(ex, "{ErrorMessage}", extendedMessage);

            ResultWrapper<T> result = ResultWrapper<T>.Fail(ex.Message);

            // Lets callers tell whether the failure was caused by a file being in use.
            result.IsFileInUse = FileOpenErrors.IsFileInUse(ex);

            return result;
        }
    }
}
