// Stands in for the Java.Lang, Java.IO and Java.Interop bindings of .NET for Android.
namespace Java.Lang
{
    public interface ICharSequence { }

    public class Object : IDisposable
    {
        public virtual void Dispose() { }

        public static implicit operator Object(string value) => new String(value);
    }

    public class String : Object, ICharSequence
    {
        readonly string value;

        public String(string value) => this.value = value;

        public override string ToString() => value;
    }

    public static class Math
    {
        public static double Abs(double a) => System.Math.Abs(a);
    }

    public static class JavaSystem
    {
        public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) => AbsolutePath = Path.GetFullPath(path);

        public string AbsolutePath { get; }
    }
}

namespace Java.Interop
{
    public class ExportAttribute : Attribute { }
}
