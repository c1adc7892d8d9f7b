namespace Torritix.SupportAssist.Client.Logger
{
    /// <summary>
    /// Writes the log lines of one class
    /// </summary>
    public interface ILogger
    {
        void Debug(string message);

        void Info(string message);

        void Error(string message);
    }
}
