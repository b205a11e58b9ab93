using System;

namespace GarbeNia.Models
{
    /// <summary>
    /// Fehler in den Optionen oder beim API-Aufruf
    /// </summary>
    public class InvalidOptionValueException : Exception
    {
        /// <summary>
        /// Ob der Fehler aus den Startoptionen kommt (Hilfe sinnvoll)
        /// </summary>
        public bool ShowHelp { get; }

        /// <param name="message">Fehlertext</param>
        /// <param name="showHelp">Ob der Fehler aus den Startoptionen kommt (Hilfe sinnvoll)</param>
        public InvalidOptionValueException(string message, bool showHelp) : base(message)
        {
            // Lets a catcher decide whether printing the command-line help makes sense; getAsync
            // always passes false.
            ShowHelp = showHelp;
        }
    }
}
