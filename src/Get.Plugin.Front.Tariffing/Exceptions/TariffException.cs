/*
 * Exception type with an optional message; OrderHandler reports it as a missing tariff service.
 */
namespace Get.Plugin.Front.Tariffing.Exceptions
{
    using System;

    public class TariffException : Exception
    {
        public TariffException() { }

        public TariffException(string message) : base(message) { }
    }
}
