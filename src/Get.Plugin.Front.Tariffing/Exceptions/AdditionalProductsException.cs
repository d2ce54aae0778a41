/*
 * Plain exception type with an optional message, for signalling failures involving additional
 * products.
 */
namespace Get.Plugin.Front.Tariffing.Exceptions
{
    using System;

    public class AdditionalProductsException : Exception
    {
        public AdditionalProductsException() { }

        public AdditionalProductsException(string message) : base(message) { }
    }
}
