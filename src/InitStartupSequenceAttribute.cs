/*
 * Marks classes whose static StartupSequenceAttribute methods join the startup sequence; the
 * runner uses only the presence of this attribute. It may be placed on classes only, once each,
 * and with the default Inherited = true, reflection over loaded types also reports subclasses of a
 * marked class.
 */
using System;

namespace Mirinex.StartupSequenceRunner
{
    /// <summary>
    /// Definuje třídu, která obsahuje sekvenci startovacích metod označených <see cref="StartupSequenceAttribute"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class InitStartupSequenceAttribute : Attribute
    {
        /// <summary>
        /// Výchozí konstruktor.
        /// </summary>
        public InitStartupSequenceAttribute()
        {
        }

        /// <summary>
        /// Popisný název sekvence.
        /// </summary>
        public string NameOfSequence { get; init; } = string.Empty;

        /// <summary>
        /// Nepodporováno: V budoucnu lze použít pro specifikaci konkrétní účelové sekvence.
        /// </summary>
        public InitStartupSequenceAttribute(string specificSequence)
        {
           throw new NotImplementedException("This attribute is not implemented yet.");
        }
    }
}
