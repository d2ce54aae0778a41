/*
 * Answers stop product questions by searching the ExternalData records that ExternalDataObserver
 * deserializes on each call. Records whose StopProducts is null are skipped. StopProductId is held
 * as a string and parsed with Guid.Parse for every comparison, so each stored id must be a valid
 * GUID or the search throws. Returned objects are detached copies, and changes to them are not
 * persisted.
 */
using Get.Plugin.Front.Tariffing.DTOs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Get.Plugin.Front.Tariffing.Observers
{
    public class StopProductObserver
    {
        /// <summary>
        /// Finds the first record containing the product, then returns the first matching product
        /// within it. If several records hold the same id, the earliest record wins. Returns null
        /// when none is found.
        /// </summary>
        public static StopProduct GetStopProductByProductId(Guid stopProductId)
        {
            var foundedExternalData = ExternalDataObserver
                    .AllExternalData
                    .FirstOrDefault(item => item.StopProducts != null && item.StopProducts.FirstOrDefault(prod => Guid.Parse(prod.StopProductId) == stopProductId) != null);

            return foundedExternalData?.StopProducts?.FirstOrDefault(prod => Guid.Parse(prod.StopProductId) == stopProductId); 

        }

        /// <summary>
        /// Returns null both when the order has no record and when its list is null.
        /// </summary>
        public static List<StopProduct> GetStopProductsByOrderId(Guid orderId)
        {
            var foundedExternalData = ExternalDataObserver
                    .AllExternalData
                    .FirstOrDefault(item => item.OrderId == orderId);

            return foundedExternalData?.StopProducts;
        }

        /// <summary>
        /// True if any record holds a product with this id.
        /// </summary>
        public static bool ContainsStopProductById(Guid stopProductId)
        {
            var foundedExternalData = ExternalDataObserver
                    .AllExternalData
                    .FirstOrDefault(item => item.StopProducts != null && item.StopProducts.FirstOrDefault(prod => Guid.Parse(prod.StopProductId) == stopProductId) != null);

            return foundedExternalData != null; 
        }

        /// <summary>
        /// An order whose record has an empty stop product list counts as false.
        /// </summary>
        public static bool ContainsStopProductByOrderId(Guid orderId)
        {
            var foundedExternalData = ExternalDataObserver
                    .AllExternalData
                    .FirstOrDefault(item => item.OrderId == orderId && item.StopProducts != null && item.StopProducts.Count > 0);

            return foundedExternalData != null;
        }

    }
}
