// Stand-in for the iikoFront SDK (Resto.Front.Api): the product extension that src/ calls.
namespace Resto.Front.Api.Extensions
{
    using System.Collections.Generic;
    using Resto.Front.Api.Data.Assortment;

    public static class ProductExtensions
    {
        /// <summary>
        /// The product's disabled sizes, or null for a product without a size scale: this stand-in's products have none.
        /// </summary>
        public static IReadOnlyList<IProductSize> TryGetDisabledSizes(this IProduct product)
        {
            return null;
        }
    }
}
