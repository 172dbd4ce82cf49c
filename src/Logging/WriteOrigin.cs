using System;

namespace obdanor.addin.Logging
{
    /// <summary>
    /// One id per add-in session, stamped on every origin line so the writes of one run can be
    /// traced together.
    /// </summary>
    public static class WriteActivitySession
    {
        public static string SessionId { get; private set; }

        public static void Initialize()
        {
            if (SessionId == null)
                SessionId = Guid.NewGuid().ToString("N");
        }
    }

    /// <summary>
    /// Names what is writing to a database (a worksheet function, a form, start-up) until it is
    /// disposed; the previous origin is restored then.
    /// </summary>
    public sealed class WriteOriginScope : IDisposable
    {
        [ThreadStatic] private static string _current;
        private readonly string _previous;

        public static string Current => _current;

        private WriteOriginScope(string origin)
        {
            _previous = _current;
            _current = origin;
            NativeLogger.Info($"[origin] {origin} session={WriteActivitySession.SessionId}");
        }

        public static WriteOriginScope ForUdf(string functionName) => new WriteOriginScope("udf:" + functionName);

        public static WriteOriginScope ForUdfRange(string functionName, string workbook, string sheet, string address) =>
            new WriteOriginScope($"udf:{functionName} [{workbook}]{sheet}!{address}");

        public static WriteOriginScope ForForm(string formName) => new WriteOriginScope("form:" + formName);

        public static WriteOriginScope ForBootstrap(string step) => new WriteOriginScope("bootstrap:" + step);

        public void Dispose() => _current = _previous;
    }
}
