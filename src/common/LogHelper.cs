using System;

namespace evritra.mivenor.service.common.log
{
    /// <summary>
    /// Writes one console line a message: the time, the level, the caller's type and the text.
    /// </summary>
    public class LogHelper
    {
        public static LogHelper LogInstance { get; } = new LogHelper();

        public void Info<T>(string message) => Write<T>("INFO", message);

        public void Debug<T>(string message) => Write<T>("DEBUG", message);

        public void Error<T>(string message) => Write<T>("ERROR", message);

        void Write<T>(string level, string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {typeof(T).Name}: {message}");
        }
    }
}
