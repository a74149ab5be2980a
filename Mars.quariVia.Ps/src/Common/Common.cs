/*
 * Shared helpers. Disposable runs an action on Dispose, EventArgs<T> carries one value, and
 * MarsException is the base of the program's errors. Log writes every level to standard error, and
 * the interfaces describe camera identity, control and frame events.
 */
namespace Mars.Common
{
	public class Disposable : IDisposable
	{
		private readonly Action action;

		public Disposable(Action action) => this.action = action;

		/// <summary>
		/// The action runs on every Dispose call, not only the first.
		/// </summary>
		public void Dispose() => action();
	}
}

namespace Mars.Common.Tools
{
	public class EventArgs<T> : EventArgs
	{
		public T Data { get; set; }
	}
}

namespace Mars.Common.Exeptions
{
	public class MarsException : Exception
	{
		public MarsException(string message) : base(message)
		{
		}
	}
}

namespace Mars.Common.Logging
{
	public static class Log
	{
		public static void Info(string message) => Console.Error.WriteLine(message);
		public static void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
		/// <summary>
		/// Errors take the same path as information and are not marked differently.
		/// </summary>
		public static void ErrorFormat(string format, params object[] args) => InfoFormat(format, args);
	}
}

namespace Mars.Common.Interfaces
{
	public interface ICameraInfo
	{
		string InternalName { get; }
		string DisplayName { get; }
	}

	public interface ICameraControl
	{
		void Start();
		void Stop();
		bool IsRunning { get; set; }
		bool ControlRecPause { get; set; }
	}

	public interface ICamera<TInfo, TImage> : ICameraControl
	{
		void Init(TInfo info);
		event EventHandler<NewFrameEventArgs<TInfo, TImage>> NewFrame;
		event EventHandler<PlayingStartedEventArgs<TInfo, TImage>> PlayingStarted;
		event EventHandler<PlayingFinishedEventArgs<TInfo, TImage>> PlayingFinished;
	}

	public class NewFrameEventArgs<TInfo, TImage> : EventArgs
	{
		public ICamera<TInfo, TImage> Camera { get; set; }
		public Bitmap Frame { get; set; }
		public TImage ImageInfo { get; set; }
	}

	public class PlayingStartedEventArgs<TInfo, TImage> : EventArgs
	{
	}

	public class PlayingFinishedEventArgs<TInfo, TImage> : EventArgs
	{
	}
}
