/*
 * Wraps a command delegate with start, completion and failure log entries. The entries are named
 * by a LogOperation attribute on the method that called Intercept and tagged with the view model's
 * selected file.
 */
using System.Diagnostics;
using System.Reflection;
using Peltebex.ProofMate.Attributes;
using Peltebex.ProofMate.Services.Peltebex.ProofMate.Services;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Services;

public static class CommandInterceptor
{
    public static void Intercept<T>(Action originalCommand, T viewModel) where T : MainWindowViewModel
    {
        var stackTrace = new StackTrace();
        // Frame 0 is Intercept itself, so frame 1 is the method that called it, and that method
        // must carry the attribute.
        var callingFrame = stackTrace.GetFrame(1);
        var method = callingFrame?.GetMethod();
        LogOperationAttribute? attribute = null;
        if (method != null)
        {
            attribute = method.GetCustomAttribute<LogOperationAttribute>();
            if (attribute != null)
            {
                LogService.LogOperation(attribute.OperationName, "开始执行", viewModel.SelectedFile);
            }
            try
            {
                originalCommand();
                if (attribute != null)
                {
                    LogService.LogOperation(attribute.OperationName, "执行完成", viewModel.SelectedFile);
                }
            }
            catch (Exception ex)
            {
                if (attribute != null)
                {
                    LogService.LogOperation(attribute.OperationName, "执行失败: " + ex.Message, viewModel.SelectedFile);
                }
                // The failure is logged with the exception message and then rethrown, so callers
                // still see it.
                throw;
            }
        }
        else
            originalCommand();
    }
}
