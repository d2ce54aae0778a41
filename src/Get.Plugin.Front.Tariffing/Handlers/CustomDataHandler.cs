/*
 * Keeps per-order plugin state as JSON-serialized CustomData in the platform's custom-data
 * storage, under the key "TariffingPlugin_" followed by the order id. AddOrUpdate writes the entry
 * and records the order id in OrdersDB. RemoveAllOldOrders later walks OrdersDB and drops entries
 * whose order is gone or deleted. Save and Remove touch only the stored entry, never OrdersDB.
 * Clear and AllExternalData reach only orders that GetOrders currently returns.
 */
namespace Get.Plugin.Front.Tariffing.Handlers
{
    using Newtonsoft.Json;
    using Resto.Front.Api;
    using Resto.Front.Api.Data.Orders;
    using System;
    using System.Collections.Generic;
    using DB;
    using DTOs;
    using Properties;

    public class CustomDataHandler
    {
        public static void AddOrUpdate(CustomData externalData)
        {
            // A null argument is ignored silently, with no write and no log.
            if (externalData == null)
                return;
            string id = $"TariffingPlugin_{externalData.OrderId}";
            string data = PluginContext.Operations.TryGetCustomData(id);
            if (data == null)
                data = string.Empty;
            var order = PluginContext.Operations.GetOrderById(externalData.OrderId);
            // Any previous non-empty entry is removed before writing, so the stored value is the
            // new serialization and never a merge with the old one.
            if (!string.IsNullOrEmpty(data))
                PluginContext.Operations.TryRemoveCustomData(id);
            // Registers the id once, so RemoveAllOldOrders can later find this order and purge its
            // entry.
            if (!OrdersDB.Contains(externalData.OrderId))
                OrdersDB.Add(order.Id);

            PluginContext.Operations.AddOrUpdateCustomData(id, JsonConvert.SerializeObject(externalData));

            if (Settings.Default.AdvancedLogging)
            {
                PluginContext.Log.Info(string.Format("Order {0} (id: {1}). ExternalData has been successfully added. Current ExternalData:\n{2}",
                    order.Number, order.Id, JsonConvert.SerializeObject(externalData, Formatting.Indented)));
            }
        }

        public static bool TryGet(Guid orderId, out CustomData externalData)
        {
            string id = $"TariffingPlugin_{orderId}";
            string data = PluginContext.Operations.TryGetCustomData(id);
            // A missing or empty entry gives false with null output; stored JSON text "null" also
            // deserializes to null and likewise returns false.
            externalData = string.IsNullOrEmpty(data) ? null : JsonConvert.DeserializeObject<CustomData>(data);
            return externalData != null;
        }

        /// <summary>
        /// Overwrites without the null check, the OrdersDB registration or the logging that
        /// AddOrUpdate does; a null argument throws NullReferenceException when OrderId is read.
        /// </summary>
        public static void Save(CustomData externalData)
        {
            string id = $"TariffingPlugin_{externalData.OrderId}";
            PluginContext.Operations.AddOrUpdateCustomData(id, JsonConvert.SerializeObject(externalData));
        }

        /// <summary>
        /// Leaves the id in OrdersDB; it stays there until RemoveAllOldOrders sees the order
        /// missing or deleted.
        /// </summary>
        public static void Remove(Guid orderId)
        {
            PluginContext.Operations.TryRemoveCustomData($"TariffingPlugin_{orderId}");
            if (Settings.Default.AdvancedLogging)
            {
                PluginContext.Log.Info(string.Format("Order with id {0} remove from DB.", orderId));
            }
        }

        public static bool ContainsExternalDataByOrderId(Guid orderId)
        {
            string id = $"TariffingPlugin_{orderId}";
            return !string.IsNullOrEmpty(PluginContext.Operations.TryGetCustomData(id));
        }

        /// <summary>
        /// Visits only orders listed by GetOrders and leaves OrdersDB untouched.
        /// </summary>
        public static void Clear()
        {
            var orders = PluginContext.Operations.GetOrders();
            foreach (var order in orders)
            {
                PluginContext.Operations.TryRemoveCustomData($"TariffingPlugin_{order.Id}");
            }
        }

        /// <summary>
        /// Returns entries in GetOrders order and skips orders without stored data.
        /// </summary>
        public static List<CustomData> AllExternalData()
        {
            var orders = PluginContext.Operations.GetOrders();
            var result=new List<CustomData>();
            foreach (var order in orders)
            {
                string data = PluginContext.Operations.TryGetCustomData($"TariffingPlugin_{order.Id}");
                if (!string.IsNullOrEmpty(data))
                {
                    result.Add(JsonConvert.DeserializeObject<CustomData>(data));
                }
            }

            return result;
        }

        public static void RemoveAllOldOrders()
        {
            var databaseOrders = OrdersDB.GetAll();
            foreach (var databaseOrderId in databaseOrders)
            {
                // Ids in OrdersDB are strings; one that does not parse as a Guid is skipped and
                // stays in OrdersDB.
                if (Guid.TryParse(databaseOrderId, out Guid orderId))
                {
                    var order = PluginContext.Operations.TryGetOrderById(orderId);
                    // An order counts as old when the platform no longer returns it or its status
                    // is Deleted; every other order keeps its entry.
                    if (order is null || order.Status == OrderStatus.Deleted)
                    {
                        // The key is built from the stored string itself, so it matches the
                        // written key only when that string has Guid's default text form.
                        PluginContext.Operations.TryRemoveCustomData($"TariffingPlugin_{databaseOrderId}");
                        OrdersDB.Remove(orderId);
                        if (Settings.Default.AdvancedLogging)
                        {
                            PluginContext.Log.Info("Order with id " + databaseOrderId + " remove fromve DB");
                        }
                    }
                }
            }
        }
    }
}
