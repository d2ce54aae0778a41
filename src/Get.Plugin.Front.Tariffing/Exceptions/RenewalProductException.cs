/*
 * Internal exception type with an optional message, for renewal-product failures within this
 * assembly.
 */
namespace Get.Plugin.Front.Tariffing.Exceptions
{
    using System;

    internal class RenewalProductException : Exception
    {
        public RenewalProductException() { }

        public RenewalProductException(string message) : base(message) { }
    }
}
