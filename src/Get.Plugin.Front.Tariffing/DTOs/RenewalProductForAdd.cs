/*
 * Internal holder pairing an order guest with a product and an integer amount, filled through
 * public fields or the three-argument constructor.
 */
namespace Get.Plugin.Front.Tariffing.DTOs
{
    using Resto.Front.Api.Data.Assortment;
    using Resto.Front.Api.Data.Orders;

    internal class RenewalProductForAdd
    {
        public IOrderGuestItem Guest;

        public IProduct Product;

        public int Amount;

        public RenewalProductForAdd(){}

        public RenewalProductForAdd(IOrderGuestItem guest, IProduct product, int amount)
        {
            this.Guest = guest;
            this.Product = product;
            this.Amount = amount;
        }
    }
}
