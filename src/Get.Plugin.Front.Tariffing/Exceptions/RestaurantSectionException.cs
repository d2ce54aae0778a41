/*
 * Raised when a card or table id matches no configured section; OrderHandler reports it.
 */
namespace Get.Plugin.Front.Tariffing.Exceptions
{
    using System;

    public class RestaurantSectionException : Exception
    {
        public RestaurantSectionException() { }

        public RestaurantSectionException(string message) : base(message) { }
    }
}
