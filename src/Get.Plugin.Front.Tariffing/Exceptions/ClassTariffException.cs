/*
 * Raised when a section's tariff class text matches no known TariffClass value.
 */
namespace Get.Plugin.Front.Tariffing.Exceptions
{
    using System;

    public class ClassTariffException : Exception
    {
        public ClassTariffException() { }

        public ClassTariffException(string message) : base(message) { }
    }
}
