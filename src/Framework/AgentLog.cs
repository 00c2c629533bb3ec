using System;

namespace com.branovik.agent.framework
{
    /// <summary>
    /// Writes each line with its level to standard error; debug lines only when the constructor
    /// turned debug on.
    /// </summary>
    public class AgentLog : IAgentLog
    {
        private readonly bool debugEnabled;

        public AgentLog(bool debugEnabled)
        {
            this.debugEnabled = debugEnabled;
        }

        public bool IsDebugEnabled { get { return debugEnabled; } }

        public bool IsErrorEnabled { get { return true; } }

        public void Debug(string message)
        {
            DebugFormat(message);
        }

        public void DebugFormat(string format, params object[] args)
        {
            if (debugEnabled)
            {
                Write("DEBUG", format, args);
            }
        }

        public void ErrorFormat(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        // Callers also pass ready-made text such as exception messages, which may hold braces, so
        // a message without arguments is written as it is.
        private static void Write(string level, string format, object[] args)
        {
            string message = (args == null || args.Length == 0) ? format : string.Format(format, args);
            Console.Error.WriteLine("{0} {1}", level, message);
        }
    }
}
