using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace CalriLix.WindowsSandbox.Tests
{
    public sealed class HelperTests : IDisposable
    {
        private static readonly string StartScript = Path.GetFullPath(
            Path.Combine(AppContext.BaseDirectory, "../../../../../../stubs/windows/run"));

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
            var start = new ProcessStartInfo(StartScript)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.Environment["CALRILIX_SANDBOX_DIAGNOSTICS"] = "1";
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

        private void AssertRequestFails(string key, object value, string message)
        {
            Dictionary<string, object> request = ValidRequest();
            request[key] = value;
            var result = RunRequest(request);
            Assert.Equal(125, result.ExitCode);
            Assert.Contains("[CalriLix Sandbox] Exception: " + message, result.Error);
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
            AssertRequestFails("cwd", "relative/path",
                "request validation failed: Sandbox paths must be absolute");
            AssertRequestFails("executable", Path.Combine(directory, "missing"),
                "request validation failed: Sandbox path does not exist");
            AssertRequestFails("profileName", "ai.calrilix.agent.run.0123456789ABCDEF0123456789ABCDEF",
                "request validation failed: Invalid sandbox profile name");
            AssertRequestFails("repairableReadRoots", new[] { root },
                "request validation failed: Repairable Runtime roots must also be shared read roots");
        }

        [Fact]
        public void LaunchRunsTheCommandAndReturnsItsExitCode()
        {
            string cwd = Directory.CreateDirectory(Path.Combine(directory, "work dir")).FullName;
            Dictionary<string, object> request = ValidRequest();
            request["arguments"] = new[]
            {
                "-c",
                "for a in \"$@\"; do printf '<%s>\\n' \"$a\"; done; printf 'V=%s\\n' \"$V\"; pwd; exit 7",
                "sh",
                "two words",
                "say \"hi\"",
                "trailing\\\\",
                ""
            };
            request["cwd"] = cwd;
            request["networkAccess"] = true;
            request["environment"] = new[] { new { name = "V", value = "a value" } };
            var result = RunRequest(request);
            Assert.Equal(7, result.ExitCode);
            Assert.Equal("<two words>\n<say \"hi\">\n<trailing\\\\>\n<>\nV=a value\n" + cwd + "\n", result.Output);
            Assert.Contains("] request validated", result.Error);
            Assert.Contains("] launch start", result.Error);
        }

        [Fact]
        public void InvalidEnvironmentsFailTheLaunch()
        {
            AssertRequestFails("environment", new[] { new { name = "Path", value = "a" }, new { name = "PATH", value = "b" } },
                "sandboxed process launch failed: Duplicate environment name: PATH");
            AssertRequestFails("environment", new[] { new { name = "A=B", value = "c" } },
                "sandboxed process launch failed: Invalid environment name");
        }

        [Fact]
        public void ClosingTheJobKillsWhatTheCommandStarted()
        {
            Dictionary<string, object> request = ValidRequest();
            request["arguments"] = new[] { "-c", "sleep 60 >/dev/null 2>&1 & echo $!" };
            var result = RunRequest(request);
            Assert.Equal(0, result.ExitCode);
            string status = "/proc/" + result.Output.Trim() + "/stat";
            Assert.True(SpinWait.SpinUntil(
                () => !File.Exists(status) || File.ReadAllText(status).Split(' ')[2] == "Z",
                2000));
        }
    }
}
