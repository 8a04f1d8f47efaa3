// Stand-in for the LandeFen host: TorraNor.Utilities.UI progress callbacks.
namespace TorraNor.Utilities.UI
{
    public interface ImpnCallback
    {
        void ShowProgress(int minimum, int maximum, string message);
        /// <summary>Moves the progress on; false when the user cancelled.</summary>
        bool Increment();
        void EndProgress();
        /// <summary>False when the user cancelled.</summary>
        bool Continue { get; }
    }

    /// <summary>Forwards progress to a callback that may be null.</summary>
    public class mpnCallbackForwarder : ImpnCallback
    {
        private readonly ImpnCallback _callback;

        public mpnCallbackForwarder(ImpnCallback callback)
        {
            _callback = callback;
        }

        public void ShowProgress(int minimum, int maximum, string message)
        {
            _callback?.ShowProgress(minimum, maximum, message);
        }

        public void ShowProgress(double minimum, double maximum, string message)
        {
            ShowProgress((int)minimum, (int)maximum, message);
        }

        public bool Increment()
        {
            return _callback == null || _callback.Increment();
        }

        public void EndProgress()
        {
            _callback?.EndProgress();
        }

        public bool Continue => _callback == null || _callback.Continue;
    }

    public static class mpnCallbackExtensions
    {
        /// <summary>Moves the progress on, saying what is being done; false when the user cancelled. A null callback goes on.</summary>
        public static bool Increment(this ImpnCallback callback, string message)
        {
            return callback == null || callback.Increment();
        }

        /// <summary>Reports the percent done; false when the user cancelled. A null callback goes on.</summary>
        public static bool Progress(this ImpnCallback callback, double percent)
        {
            return callback == null || callback.Continue;
        }
    }
}
