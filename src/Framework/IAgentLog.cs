namespace com.branovik.agent.framework
{
    /// <summary>
    /// The agent's log, as the helpers of this library write to it.
    /// </summary>
    public interface IAgentLog
    {
        void DebugFormat(string format, params object[] args);
        void ErrorFormat(string format, params object[] args);
    }
}
