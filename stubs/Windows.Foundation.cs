// Stand-in for the Windows Runtime basics that src uses (Windows.Foundation, its Metadata and
// Windows.Storage.Streams), for the net48 build under Mono. On Windows the SDK's projection has them.
using System.Reflection;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>Taken by an event handler that finishes later; Dispose says it is done.</summary>
    public sealed class Deferral : IDisposable
    {
        private readonly Action completed;

        public Deferral(Action completed) => this.completed = completed;

        public void Dispose() => completed();
    }
}

namespace Windows.Foundation.Metadata
{
    public static class ApiInformation
    {
        /// <summary>Answered from the stand-in types of this assembly.</summary>
        public static bool IsPropertyPresent(string typeName, string propertyName) =>
            typeof(ApiInformation).Assembly.GetType(typeName)?.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public) is not null;
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source);

        public static byte[] ToArray(this IBuffer source) => ((ArrayBuffer)source).Data.ToArray();

        private sealed class ArrayBuffer(byte[] data) : IBuffer
        {
            public byte[] Data { get; } = data;
        }
    }
}
