/*
 * Raised when no active product yields a general tariff for the order's class.
 */
namespace Get.Plugin.Front.Tariffing.Exceptions
{
    using System;

    public class GeneralTariffException : Exception
    {
        public GeneralTariffException() { }

        public GeneralTariffException(string message) : base(message) { }
    }
}
