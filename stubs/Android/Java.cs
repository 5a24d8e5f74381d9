// Stand-in for the Java bridge of Xamarin.Android (Java.Lang, Java.Interop, Android.Runtime):
// plain .NET objects, the called members only.
using System;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class String : Object
    {
        readonly string value;
        public String(string value) => this.value = value;
        public override string ToString() => value;
    }
}

namespace Java.Interop
{
    /// <summary>Names the method as the page sees it on a JavaScript interface.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute(string name) => Name = name;
        public string Name { get; }
    }
}

namespace Android.Runtime
{
    /// <summary>Names a class's Java type; here it keeps the namespace that ActivityProvider imports.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name) => Name = name;
        public string Name { get; }
    }
}

namespace Android
{
    /// <summary>The Android framework's own resource ids.</summary>
    public static class Resource
    {
        public static class Id
        {
            public const int Content = 0x01020002;
        }

        public static class Color
        {
            public const int Transparent = 0x0106000d;
        }
    }
}
