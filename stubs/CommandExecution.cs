// Stand-in for the host scanner's command execution: runs a command line through the system shell.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.CommandExecution;

public interface ICommandExecutor
{
    Task<CommandResult> ExecuteCommand(CommandRequest request);
    Task<bool> IsCommandSuccessfullyExecuted(CommandRequest request);
}

public sealed class CommandRequest
{
    public string WorkingDirectory { get; }
    public string Command { get; }

    public CommandRequest(string command) : this(Directory.GetCurrentDirectory(), command)
    {
    }

    public CommandRequest(string workingDirectory, string command)
    {
        WorkingDirectory = workingDirectory;
        Command = command;
    }
}

public sealed class CommandResult
{
    public int ExitCode { get; init; }
    public string Output { get; init; } = string.Empty;
    public string Error { get; init; } = string.Empty;
}

public sealed class CommandExecutor : ICommandExecutor
{
    public async Task<CommandResult> ExecuteCommand(CommandRequest request)
    {
        bool isWindows = OperatingSystem.IsWindows();
        ProcessStartInfo startInfo = new(isWindows ? "cmd" : "/bin/sh")
        {
            WorkingDirectory = request.WorkingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add(isWindows ? "/c" : "-c");
        startInfo.ArgumentList.Add(request.Command);

        using Process process = Process.Start(startInfo)!;
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();

        return new CommandResult
        {
            ExitCode = process.ExitCode,
            Output = (await output).TrimEnd('\r', '\n'),
            Error = (await error).TrimEnd('\r', '\n')
        };
    }

    public async Task<bool> IsCommandSuccessfullyExecuted(CommandRequest request)
    {
        try
        {
            return (await ExecuteCommand(request)).ExitCode == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
