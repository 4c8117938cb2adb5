namespace LogonDisplayControl
{
    /// <summary>
    /// Logs through Logger under the name of the class T.
    /// </summary>
    static class LogWriter<T>
    {
        public static void log_info(string message, string methodName)
        {
            Logger.log_info(message, typeof(T).Name, methodName);
        }

        public static void log_error(string message, int hresult, string methodName)
        {
            Logger.log_error(message, hresult, typeof(T).Name, methodName);
        }
    }
}
