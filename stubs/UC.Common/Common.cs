// Stand-in for the host application's SDK (UC.Common), which is not served anywhere: the members that the
// device calls; images are handed on to SkiaSharp, logs go to standard error.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using UC.Common.Graphics.Primitives;
using UC.Common.Misc;

namespace UC.Common
{
    public enum Availability
    {
        Available,
        Away,
        BeRightBack,
        Busy,
        Meeting,
        OutOfOffice,
        InAVideoCall
    }

    public record struct AvailabilityPair(Availability Availability, string AbsenceText);

    public class Bundle
    {
        private readonly ConcurrentDictionary<string, object> m_Values;

        public Bundle(IDictionary<string, object> values)
        {
            this.m_Values = new ConcurrentDictionary<string, object>(values);
        }
        public event EventHandler Changed;
        public object this[string key]
        {
            get { return this.m_Values.GetValueOrDefault(key); }
        }
        public void UpdateFrom(Bundle other)
        {
            foreach (KeyValuePair<string, object> pair in other.m_Values)
            {
                this.m_Values[pair.Key] = pair.Value;
            }
            this.Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace UC.Common.Core
{
    // Updates replace the held object one at a time; readers wait only while an update runs, so that they nest.
    public class AsyncLocked<T> where T : class
    {
        private readonly SemaphoreSlim m_Updating = new SemaphoreSlim(1, 1);
        private Task m_Update = Task.CompletedTask;
        private T m_Object;

        public Task UpdateObject(Func<T, Task<T>> update, bool continueOnCapturedContext = true)
        {
            return this.UpdateObjectForResult(async x => Tuple.Create(true, await update(x)), continueOnCapturedContext);
        }
        public async Task<TResult> UpdateObjectForResult<TResult>(Func<T, Task<Tuple<TResult, T>>> update, bool continueOnCapturedContext = true)
        {
            await this.m_Updating.WaitAsync().ConfigureAwait(continueOnCapturedContext);
            TaskCompletionSource done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            this.m_Update = done.Task;
            try
            {
                Tuple<TResult, T> result = await update(this.m_Object).ConfigureAwait(continueOnCapturedContext);
                this.m_Object = result.Item2;
                return result.Item1;
            }
            finally
            {
                done.SetResult();
                this.m_Updating.Release();
            }
        }
        public Task ReaderLock(Func<T, Task> reader, bool continueOnCapturedContext)
        {
            return this.ReaderLockForResult(async x => { await reader(x); return true; }, continueOnCapturedContext);
        }
        public async Task<TResult> ReaderLockForResult<TResult>(Func<T, Task<TResult>> reader, bool continueOnCapturedContext)
        {
            await this.m_Update.ConfigureAwait(continueOnCapturedContext);
            return await reader(this.m_Object).ConfigureAwait(continueOnCapturedContext);
        }
    }
}

namespace UC.Common.Graphics
{
    public record RawImage(byte[] Buffer, string MimeType);

    public class ImageSet
    {
        public IDictionary<string, RawImage> Images { get; private init; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ImageSet FromResourcesOfCallingAssembly(string name)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            return new ImageSet { Images = assembly.GetManifestResourceNames().Where(x => x.Contains(name)).ToDictionary(x => x, x => Read(assembly.GetManifestResourceStream(x))) };
        }
        private static RawImage Read(Stream stream)
        {
            return new RawImage(new BinaryReader(stream).ReadBytes((int)stream.Length), Mime.Png);
        }
    }

    public class GraphicsEngine
    {
        public static GraphicsEngine Default { get; } = new GraphicsEngine();
        public SKBitmap CreateImage(RawImage image)
        {
            return SKBitmap.Decode(image.Buffer) ?? throw new ArgumentException("Not a readable image.");
        }
    }

    public static class ImageExtensions
    {
        // Exactly width x height: the picture scaled to fit and centred, the rest filled with the background.
        public static SKBitmap ResizeToFit(this SKBitmap image, int width, int height, UcColor background)
        {
            float scale = Math.Min((float)width / image.Width, (float)height / image.Height);
            SKBitmap result = new SKBitmap(width, height);
            using (SKCanvas canvas = new SKCanvas(result))
            using (SKImage picture = SKImage.FromBitmap(image))
            {
                canvas.Clear(new SKColor(background.Argb));
                SKRect target = SKRect.Create((width - image.Width * scale) / 2, (height - image.Height * scale) / 2, image.Width * scale, image.Height * scale);
                canvas.DrawImage(picture, target, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
            }
            return result;
        }
        public static RawImage ToRawImage(this SKBitmap image)
        {
            return new RawImage(image.Encode(SKEncodedImageFormat.Png, 100).ToArray(), Mime.Png);
        }
    }
}

namespace UC.Common.Graphics.Primitives
{
    public record struct UcColor(uint Argb)
    {
        public static readonly UcColor White = new UcColor(0xFFFFFFFF);
    }
}

namespace UC.Common.Logging
{
    public enum DataDirection
    {
        In,
        Out
    }

    public static class Logger
    {
        public static void Exception(Exception error)
        {
            Console.Error.WriteLine("[error] " + error);
        }
        public static void Debug(string message)
        {
            Console.Error.WriteLine("[debug] " + message);
        }
    }

    public static class DataLogger
    {
        public static void Log(string source, DataDirection direction, string data)
        {
            Console.Error.WriteLine("[{0} {1}] {2}", source, direction, data);
        }
    }
}

namespace UC.Common.Misc
{
    public static class Mime
    {
        public const string Png = "image/png";
    }
}

namespace UC.Common.Platform
{
    public class Platform
    {
        public static Platform Current { get; } = new Platform();
        public PlatformID Kind { get; } = Environment.OSVersion.Platform;
    }
}

namespace UC.Common.Utils
{
    public static class DateTimeUtils
    {
        public static long GetCurrentUnixTimestampSeconds()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}

namespace UC.Common.Extensions
{
    public static class StringExtensions
    {
        public static bool SplitEmailString(this string email, out string user, out string domain)
        {
            string[] parts = email.Split('@');
            user = parts[0];
            domain = parts.ElementAtOrDefault(1);
            return parts.Length == 2 && user.Length > 0 && domain.Length > 0;
        }
    }
}
