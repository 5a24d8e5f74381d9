// The start of the phone stand-in. Without --device it starts the shop stand-in and runs the
// phone as a child process, passing standard input on, so that "restart" kills the app's process
// and starts it again on the same storage. With --device it is the phone itself (Device.cs).
using System.Diagnostics;
using Shop;

namespace Phone
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Contains("--device")) return Device.Run();

            await using var shop = await ShopServer.StartAsync();
            var storage = Environment.GetEnvironmentVariable("PHONE_STORAGE")
                ?? Path.Combine(Path.GetTempPath(), "calsafen-phone-" + Environment.ProcessId);
            Directory.CreateDirectory(storage);
            Console.WriteLine($"shop https://{ShopServer.Host}/ on 127.0.0.1:{shop.Port}; phone storage {storage}");

            Process device = null;
            void Boot()
            {
                var start = new ProcessStartInfo(Environment.ProcessPath, $"\"{typeof(Program).Assembly.Location}\" --device")
                {
                    RedirectStandardInput = true,
                    UseShellExecute = false,
                };
                if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "Phone")
                    start.Arguments = "--device";
                start.Environment["PHONE_STORAGE"] = storage;
                start.Environment["PHONE_HOST_RESOLVER_RULES"] = shop.HostResolverRules;
                device = Process.Start(start);
            }

            Boot();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var command = line.Trim();
                if (command == "restart")
                {
                    device.Kill(true);
                    device.WaitForExit();
                    Console.WriteLine("app process killed; starting again");
                    Boot();
                    continue;
                }
                device.StandardInput.WriteLine(command);
                device.StandardInput.Flush();
                if (command == "quit") break;
            }

            if (!device.WaitForExit(15000)) device.Kill(true);
            return 0;
        }
    }
}
