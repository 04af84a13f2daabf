/*
 * Marks a static method as a step of the startup sequence and carries its Priority, by which the
 * runner orders calls from highest to lowest.
 */
using System;

namespace Mirinex.StartupSequenceRunner
{
    /// <summary>
    /// Specifies attribute for controlled startup sequence of methods. Those methods should be static. 
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public sealed class StartupSequenceAttribute : Attribute
    {
        /// <summary>
        /// Nejnižší priorita, může být použito, aby metoda byla volaná až na konci sekvence.
        /// </summary>
        public const int LowPriority = 0;
        /// <summary>
        /// Nejvyšší priorita, může být použito, aby metoda byla volána jako první.
        /// </summary>
        public const int HighPriority = 100;

        private readonly string _textToLog = string.Empty;

        /// <summary>
        /// Text that the runner logs when the method starts; empty when none was given.
        /// </summary>
        public string TextToLog => _textToLog;

        /// <summary>
        /// Priorita volání metody v sekvenci. Metody s vyšší prioritou jsou volány dříve. Obvykle v rozmezí 0 až 100.
        /// </summary>
        public int Priority { get; init; } = LowPriority;
        /// <summary>
        /// Konstruktor s nastavením priority a textu k logování.
        /// </summary>
        /// <param name="priority">Metody s vyšší prioritou jsou spouštěny dřív. Obvykle v rozmezí <see cref="LowPriority"/>..<see cref="HighPriority"/>.</param>
        /// <param name="textToLog">Text k logování.</param>
        public StartupSequenceAttribute(int priority, string textToLog)
        {
            // Priority has an init accessor, so a named argument such as [StartupSequence(10,
            // Priority = 5)] is applied after this constructor and wins, giving 5.
            Priority = priority;
            _textToLog = textToLog;
        }
        /// <summary>
        /// Konstruktor s nastavením priority.
        /// </summary>
        /// <param name="priority">Metody s vyšší prioritou jsou spouštěny dřív. Obvykle v rozmezí <see cref="LowPriority"/>..<see cref="HighPriority"/>.</param>
        public StartupSequenceAttribute(int priority)
        {
            // There is no range check: values below LowPriority or above HighPriority are
            // accepted, so -5 runs after 0 and 150 runs before 100.
            Priority = priority;
        }
        /// <summary>
        /// Výchozí konstruktor s výchozí prioritou (0).
        /// </summary>
        public StartupSequenceAttribute()
        {
            // A method marked without a priority runs after all positive priorities, together with
            // others at 0 in discovery order.
            Priority = LowPriority;

        }
    }
}
