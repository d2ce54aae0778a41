/*
 * Keeps every ExternalData record as one JSON list in the front's custom data store under
 * TariffingPlugin.ExtDataKey. Each read through AllExternalData deserializes a new list, so
 * lookups return detached copies. Changes to those copies persist only when written back through
 * AddOrUpdate. Each write reads the list, edits a copy and stores the whole list again through
 * Save. Records are matched by OrderId for replacement and removal, and lookups by ServiceId
 * return the first match.
 */
using Get.Plugin.Front.Tariffing.DTOs;
using Get.Plugin.Front.Tariffing.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Get.Plugin.Front.Tariffing.Observers
{
    public class ExternalDataObserver
    {
        /// <summary>
        /// Each get goes back to the store and deserializes again, so callers never share list
        /// instances.
        /// </summary>
        public static List<ExternalData> AllExternalData
        {
            get
            {
                // A missing key becomes an empty string so that one check covers both cases.
                var serializedExternalData = PluginContext.Operations.TryGetCustomData(TariffingPlugin.ExtDataKey) ?? string.Empty;
                if (string.IsNullOrEmpty(serializedExternalData))
                {
                    // When there is no stored value, the key is reset to a serialized empty list
                    // ("[]") and read back, so the getter then yields an empty list rather than
                    // null.
                    Clear();
                    PluginContext.Operations.AddOrUpdateCustomData(TariffingPlugin.ExtDataKey, JsonConvert.SerializeObject(new List<ExternalData>()));
                    serializedExternalData = PluginContext.Operations.TryGetCustomData(TariffingPlugin.ExtDataKey);
                }

                if (!string.IsNullOrEmpty(serializedExternalData))
                {
                    return JsonConvert.DeserializeObject<List<ExternalData>>(serializedExternalData);
                }

                return null;
            }
            set
            {
                // Assigning null stores an empty list.
                Save(value ?? new List<ExternalData>());
            }
        }

        /// <summary>
        /// Returns the first record with a matching ServiceId, or null if none matches.
        /// </summary>
        public static ExternalData GetExternalDataByServiceItemId(Guid serviceId)
        {
            return AllExternalData.FirstOrDefault(item => item.ServiceId == serviceId);
        }

        /// <summary>
        /// Replaces by OrderId. With orders A and B stored, adding a new A removes the old A and
        /// appends the new one, leaving [B, A'], so the replaced record moves to the end.
        /// </summary>
        public static void AddOrUpdate(ExternalData externalData)
        {
            var existedExtData = AllExternalData?.FirstOrDefault(item => item.OrderId == externalData.OrderId);

            // The order is used only for the log message.
            var order = PluginContext.Operations.GetOrderById(externalData.OrderId);

            if (existedExtData != null)
            {
                Remove(existedExtData);
            }

            // Reads the store again so that the Remove above is included before appending.
            var allExternalData = new List<ExternalData>(AllExternalData);

            allExternalData.Add(externalData);

            Save(allExternalData);

            if (Settings.Default.AdvancedLogging)
            {
                PluginContext.Log.Info($"Order {order.Number} (id: {order.Id}). ExternalData has been successfully added. Current ExternalData:\n{JsonConvert.SerializeObject(externalData, Formatting.Indented)}");
            }
        }

        /// <summary>
        /// Returns null when the order has no record. Otherwise it resets the minute count, sets
        /// the stop flag and writes the record back, returning the updated copy.
        /// </summary>
        public static ExternalData UpdateServiceStatusInExternalData(Guid orderId, bool isStopped)
        {
            var extData = AllExternalData.FirstOrDefault(item => item.OrderId == orderId);

            if (extData == null)
            {
                return null;
            }

            var order = PluginContext.Operations.GetOrderById(orderId);

            extData.CountMinutes = 0;
            extData.IsStopped = isStopped;

            AddOrUpdate(extData);

            if (Settings.Default.AdvancedLogging)
            {
                PluginContext.Log.Info($"Order {order.Number} (id: {order.Id}). ExternalData in DataBase has been successfully updated. Current ExternalData:\n{JsonConvert.SerializeObject(extData, Formatting.Indented)}");
            }

            return extData;
        }

        /// <summary>
        /// When false is returned, externalData is null.
        /// </summary>
        public static bool TryGetExternalData(Guid orderId, out ExternalData externalData)
        {
            externalData = AllExternalData.FirstOrDefault(item => item.OrderId == orderId);
            return externalData != null;
        }

        public static bool ContainsExternalDataByOrderId(Guid orderId)
        {
            return AllExternalData.FirstOrDefault(item => item.OrderId == orderId) != null;
        }

        public static bool ContainsExternalDataByServiceId(Guid serviceId)
        {
            return AllExternalData.FirstOrDefault(item => item.ServiceId == serviceId) != null;
        }

        public static void RemoveByOrderId(Guid id)
        {
            // When no record exists nothing is written.
            if (TryGetExternalData(id, out var extData))
            {
                Remove(extData);
            }
        }

        /// <summary>
        /// Matches by OrderId rather than by reference, because the argument is usually a
        /// deserialized copy distinct from objects in the fresh list. The list is saved even when
        /// nothing matched.
        /// </summary>
        public static void Remove(ExternalData externalData)
        {
            var allExternalData = new List<ExternalData>(AllExternalData);
            var existedExtData = allExternalData.FirstOrDefault(item => item.OrderId == externalData.OrderId);

            if (existedExtData != null)
            {
                allExternalData.Remove(existedExtData);
            }

            Save(allExternalData);
        }

        /// <summary>
        /// After removal, the next AllExternalData read recreates an empty list.
        /// </summary>
        public static void Clear()
        {
            PluginContext.Operations.TryRemoveCustomData(TariffingPlugin.ExtDataKey);
        }

        /// <summary>
        /// Overwrites the whole stored value with the given list.
        /// </summary>
        private static void Save(List<ExternalData> externalDatas)
        {
            PluginContext.Operations.AddOrUpdateCustomData(TariffingPlugin.ExtDataKey, JsonConvert.SerializeObject(externalDatas));
        }
    }
}
