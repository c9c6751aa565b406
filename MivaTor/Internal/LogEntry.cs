using System;

namespace MivaTor.Internal
{
    /// <summary>
    /// Serializable log entry, exposed through properties
    /// </summary>
    public class LogEntry
    {
        #region Local Variables
        /// <summary>
        /// String fields start empty so that an entry whose properties were never set holds empty
        /// values rather than null.
        /// </summary>
        private string _sourceAssembly = string.Empty;
        private string _logSourceMethod = string.Empty;
        private int _logLevel;
        private string _sourceHostName = string.Empty;
        /// <summary>
        /// Unlike the other string fields, the date has no initializer, so it stays null until Date
        /// is set.
        /// </summary>
        private string _date;
        private string _message = string.Empty;
        private string _stackTrace = string.Empty;
        #endregion

        #region Properties
        /// <summary>
        /// Any int is accepted as the level, because the setter does no range check.
        /// </summary>
        public int Lvl { get => _logLevel; set => _logLevel = value; }
        public string Date { get => _date; set => _date = value; }
        public string Asm { get => _sourceAssembly; set => _sourceAssembly = value; }
        public string Mtd { get => _logSourceMethod; set => _logSourceMethod = value; }
        public string Host { get => _sourceHostName; set => _sourceHostName = value; }
        public string Msg { get => _message; set => _message = value; }

        /// <summary>
        /// Try/catch in code. Results in this exception. If you only Log without try catch these values are empty
        /// </summary>
        public string Trc { get => _stackTrace; set => _stackTrace = value; }

        #endregion
    }
}
