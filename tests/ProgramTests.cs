/*
 * Tests an updater's check routine against a local HTTP server whose reply each test can set, with
 * the pending file placed in a private directory that TMPDIR points to. The constructor sets all
 * of this up before each test, and Dispose restores TMPDIR and deletes the directory. Some tests
 * call the check in-process, while others run the built program beside a stub process and assert
 * its exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace check.Tests
{
    public class ProgramTests : IDisposable
    {
        static readonly string SystemTemp = Path.GetTempPath(), Applied = Path.Combine(AppContext.BaseDirectory, "app.exe");
        readonly string root = Path.Combine(SystemTemp, Path.GetRandomFileName()), temp;
        readonly HttpListener server = new HttpListener();
        /// <summary>
        /// Default reply, with fields separated by '#'; the theory below varies it.
        /// </summary>
        string answer = "yes#2.0#app.exe.new";

        public ProgramTests()
        {
            temp = Directory.CreateDirectory(Path.Combine(root, "t")).FullName;
            // Binding to port 0 makes the OS choose a free port, and the listener is then stopped
            // so HttpListener can take that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
            free.Stop();
            server.Prefixes.Add(url);
            server.Start();
            // The loop ends only when Close makes GetContext throw, and the empty catch swallows
            // that.
            new Thread(() => { try { while (true) using (var r = server.GetContext().Response) r.OutputStream.Write(Encoding.UTF8.GetBytes(answer)); } catch { } }) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("UPDATE_URL", url + "version.php");
            Environment.SetEnvironmentVariable("TMPDIR", temp);
            File.WriteAllText(Path.Combine(temp, "app.exe.new"), "new");
            // Removes any applied file left by an earlier test, so the assertions see only this
            // run's result.
            File.Delete(Applied);
        }

        public void Dispose()
        {
            server.Close();
            Environment.SetEnvironmentVariable("TMPDIR", SystemTemp);
            Directory.Delete(root, true);
        }

        static Process Start(string file, string args) => Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })!;

        static Process RunMainBeside(string stubName, int seconds)
        {
            var stub = Start(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/process"), $"{stubName} {seconds}");
            while (Process.GetProcessesByName(stubName).Length == 0) Thread.Sleep(50);
            var updater = Start("dotnet", Path.Combine(AppContext.BaseDirectory, "check.dll"));
            updater.WaitForExit();
            Assert.Equal(255, updater.ExitCode);
            Assert.True(File.Exists(Applied));
            return stub;
        }

        [Fact]
        public void AppliesThePendingUpdate()
        {
            Program.checkifupdate();
            Assert.Equal("new", File.ReadAllText(Applied));
            Assert.False(File.Exists(Path.Combine(temp, "app.exe.new")));
        }

        [Theory]
        [InlineData("#2.0#app.exe.new")]
        [InlineData("yes#2.0#../app.exe.new")]
        [InlineData("yes#app.exe.new")]
        public void OtherAnswersChangeNothing(string reply)
        {
            // The name is the last '#' field, and the target drops the four-character ".new"
            // suffix; for "../app.exe.new" the pending file lands in root instead of temp.
            string name = reply.Split('#')[^1], pending = Path.Combine(temp, name), target = Path.Combine(AppContext.BaseDirectory, name[..^4]);
            File.Delete(target);
            File.WriteAllText(pending, "new");
            answer = reply;
            Program.checkifupdate();
            Assert.True(File.Exists(pending));
            Assert.False(File.Exists(target));
        }

        [Fact]
        public void WaitsForTheMainApplicationThenUpdates() => Assert.True(RunMainBeside("SelleLorTv", 3).HasExited);

        [Fact]
        public void EndsLeftoverHelpersThenUpdates()
        {
            var helper = RunMainBeside("sdlna", 30);
            helper.WaitForExit();
            // 137 is the exit status of a process ended by signal 9 on Unix-like systems.
            Assert.Equal(137, helper.ExitCode);
        }
    }
}
