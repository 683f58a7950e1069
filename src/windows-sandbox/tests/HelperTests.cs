using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

namespace CalriLix.WindowsSandbox.Tests
{
    public sealed class HelperTests : IDisposable
    {
        private static readonly string BuildDirectory = Path.GetFullPath(
            Path.Combine(AppContext.BaseDirectory, ".."));
        private static readonly string HelperPath = Path.GetFullPath(Path.Combine(
            BuildDirectory,
            "../../../src/calrilix-windows-sandbox-helper/bin",
            Path.GetFileName(BuildDirectory),
            "net48/calrilix-windows-sandbox-helper.exe"));

        private readonly string directory = Directory.CreateTempSubdirectory("calrilix-sandbox-").FullName;

        public void Dispose()
        {
            Directory.Delete(directory, true);
        }

        private Dictionary<string, object> ValidRequest()
        {
            return new Dictionary<string, object>
            {
                ["executable"] = "/bin/sh",
                ["arguments"] = new string[0],
                ["cwd"] = directory,
                ["readRoots"] = new string[0],
                ["sharedReadRoots"] = new string[0],
                ["repairableReadRoots"] = new string[0],
                ["writeRoots"] = new string[0],
                ["networkAccess"] = false,
                ["environment"] = new object[0],
                ["profileName"] = "ai.calrilix.agent.run.0123456789abcdef0123456789abcdef"
            };
        }

        private static (int ExitCode, string Output, string Error) RunHelper(params string[] arguments)
        {
            var start = new ProcessStartInfo("mono")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.ArgumentList.Add(HelperPath);
            foreach (string argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }
            using (Process process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                process.WaitForExit();
                return (process.ExitCode, output.Result, error.Result);
            }
        }

        private (int ExitCode, string Output, string Error) RunRequest(Dictionary<string, object> request)
        {
            string requestPath = Path.Combine(directory, "request.json");
            File.WriteAllText(requestPath, JsonSerializer.Serialize(request));
            return RunHelper("--request", requestPath);
        }

        [Fact]
        public void ArgumentsOtherThanARequestFilePrintUsage()
        {
            foreach (string[] arguments in new[] { new string[0], new[] { "--config", "request.json" } })
            {
                var result = RunHelper(arguments);
                Assert.Equal(125, result.ExitCode);
                Assert.Contains("Usage: calrilix-windows-sandbox-helper.exe --request <request.json>", result.Error);
            }
        }

        [Fact]
        public void InvalidRequestsFailValidation()
        {
            string root = Directory.CreateDirectory(Path.Combine(directory, "runtime")).FullName;
            var cases = new List<(string Key, object Value, string Message)>
            {
                ("cwd", "relative/path", "Sandbox paths must be absolute"),
                ("executable", Path.Combine(directory, "missing"), "Sandbox path does not exist"),
                ("profileName", "ai.calrilix.agent.run.0123456789ABCDEF0123456789ABCDEF", "Invalid sandbox profile name"),
                ("repairableReadRoots", new[] { root }, "Repairable Runtime roots must also be shared read roots")
            };
            foreach (var invalid in cases)
            {
                Dictionary<string, object> request = ValidRequest();
                request[invalid.Key] = invalid.Value;
                var result = RunRequest(request);
                Assert.Equal(125, result.ExitCode);
                Assert.Contains(
                    "[CalriLix Sandbox] Exception: request validation failed: " + invalid.Message,
                    result.Error);
            }
        }
    }
}
