using System.Diagnostics;
using System.Text;

namespace Calsafen.B2B.Tests
{
    /// <summary>
    /// The phone as a user drives it: the start command's program, touches on its standard input,
    /// what it prints read back.
    /// </summary>
    public sealed class PhoneSession : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();
        readonly SemaphoreSlim screens = new SemaphoreSlim(0);
        int read;
        int untilMark;

        public PhoneSession()
        {
            Storage = Path.Combine(Path.GetTempPath(), "phone-test-" + Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Phone.dll")}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                StandardOutputEncoding = Encoding.UTF8,
            };
            start.Environment["PHONE_STORAGE"] = Storage;
            process = Process.Start(start);
            process.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                lock (lines) lines.Add(e.Data);
                if (e.Data == "$") screens.Release();
            };
            process.BeginOutputReadLine();
            Boot = Next();
        }

        public string Storage { get; }

        /// <summary>What the phone showed once the app had started.</summary>
        public string Boot { get; }

        /// <summary>Everything printed so far.</summary>
        public string All
        {
            get { lock (lines) return string.Join("\n", lines); }
        }

        /// <summary>Types one command and returns what the phone printed until its screen.</summary>
        public string Do(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
            return Next();
        }

        /// <summary>
        /// Looks at the screen again until the text shows; returns what was printed since the
        /// last such wait.
        /// </summary>
        public string Until(string text, int seconds = 20)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end;)
            {
                string output;
                lock (lines) output = string.Join("\n", lines.Skip(untilMark));
                if (output.Contains(text))
                {
                    lock (lines) untilMark = lines.Count;
                    return output;
                }
                Do("screen");
            }
            throw new Xunit.Sdk.XunitException($"the phone never showed \"{text}\":\n{All}");
        }

        /// <summary>Looks at the screen again until the screen itself shows the text.</summary>
        public string UntilScreen(string text, int seconds = 20)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end;)
            {
                var screen = Do("screen");
                if (screen.Contains(text)) return screen;
            }
            throw new Xunit.Sdk.XunitException($"the screen never showed \"{text}\":\n{All}");
        }

        public string LogIn(string user, string password)
        {
            Do("type EnUser " + user);
            Do("type EnPass " + password);
            return Do("tap BtnDoLogin");
        }

        string Next()
        {
            if (!screens.Wait(TimeSpan.FromSeconds(90))) throw new Xunit.Sdk.XunitException("the phone stopped answering:\n" + All);
            lock (lines)
            {
                var output = string.Join("\n", lines.Skip(read));
                read = lines.Count;
                return output;
            }
        }

        public void Dispose()
        {
            try
            {
                process.StandardInput.WriteLine("quit");
                if (!process.WaitForExit(10000)) process.Kill(true);
            }
            catch (Exception)
            {
            }
            try { Directory.Delete(Storage, true); } catch (Exception) { }
        }
    }
}
