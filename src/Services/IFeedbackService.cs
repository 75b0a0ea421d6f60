/*
 * Sends a feedback report, optionally with system info and zipped logs.
 */
using MiteZo.Model;

namespace MiteZo.Services;

public interface IFeedbackService
{
    Task<ResultWrapper<bool>> SendFeedback(string category, string email, string comments, bool includeInfo, bool attachLogs);
}
