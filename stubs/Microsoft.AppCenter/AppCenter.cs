// Stand-in for Microsoft.AppCenter with its Analytics, Crashes and Distribute services: no App
// Center service is reached; a tracked error is printed as the device event "crash ...".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services)
        {
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            var props = properties == null ? string.Empty : string.Join("; ", properties.Select(p => p.Key + "=" + p.Value));
            Console.WriteLine($"crash {exception.GetType().Name}: {exception.Message} [{props}]");
        }
    }
}

namespace Microsoft.AppCenter.Distribute
{
    public class Distribute
    {
        public static Task SetEnabledAsync(bool enabled) => Task.CompletedTask;
    }
}
