using System;

namespace Torritix.SupportAssist.Client.Logger
{
    /// <summary>
    /// Hands out the logger of a class; every line goes to standard error
    /// </summary>
    public static class LogManager
    {
        public static ILogger GetLogger(Type type)
        {
            return new StandardErrorLogger(type.Name);
        }

        /// <summary>
        /// Writes one line a call: the time, the level, the logger's type name and the message
        /// </summary>
        private sealed class StandardErrorLogger : ILogger
        {
            private readonly string typeName;

            public StandardErrorLogger(string typeName)
            {
                this.typeName = typeName;
            }

            public void Debug(string message)
            {
                Write("DEBUG", message);
            }

            public void Info(string message)
            {
                Write("INFO", message);
            }

            public void Error(string message)
            {
                Write("ERROR", message);
            }

            private void Write(string level, string message)
            {
                Console.Error.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} - {3}", DateTime.Now, level, typeName, message));
            }
        }
    }
}
