using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Get.Plugin.Front.Tariffing.DTOs
{
    /// <summary>
    /// Tariffing state kept per order in the host's custom data, stored as JSON under the key built
    /// in CustomDataHandler.
    /// </summary>
    public class CustomData
    {
        /// <summary>
        /// Идентификатор позиции в заказе, по которому идет отсчет
        /// </summary>
        [JsonProperty("OrderId")]
        public Guid OrderId { get; set; }
        /// <summary>
        /// Идентификатор сервиса, выполняющего основную услугу
        /// </summary>
        [JsonProperty("ServiceId")]
        public Guid ServiceId { get; set; }
        /// <summary>
        /// Идентификатор терминала,изменившего позицию
        /// </summary>
        [JsonProperty("LastChangedTerminalId")]
        public Guid LastChangedTerminalId { get; set; }

        [JsonProperty("WaitingStart")]
        public bool WaitingStart { get; set; }
        [JsonProperty("WaitingStop")]
        public bool WaitingStop { get; set; }
        /// <summary>
        /// Признак, что заказ был остановлен
        /// </summary>
        [JsonProperty("IsStopped")]
        public bool IsStopped { get; set; }
        /// <summary>
        /// Количество впремени, которое было до момента остановки заказа
        /// </summary>
        [JsonProperty("CountMinutes")]
        public int CountMinutes { get; set; }
        /// <summary>
        /// Время последнего старта заказа
        /// </summary>
        [JsonProperty("StartTime")]
        public DateTime? StartTime { get; set; }
        /// <summary>
        /// Список блюд, с которым был остановлен зказ - для рассчета продления
        /// </summary>
        [JsonProperty("StopProducts")]
        public List<StopProduct> StopProducts { get; set; }
        /// <summary>
        /// Признак, что позиция создалась вручную
        /// </summary>
        [JsonProperty("IsManuallyOrder")]
        public bool IsManuallyOrder { get; set; }

        /// <summary>
        /// Newtonsoft uses this constructor when it reads the stored JSON back.
        /// </summary>
        public CustomData() { }
        /// <summary>
        /// Marks the data as created by hand (IsManuallyOrder true). Orders built by OrderHandler
        /// set it to false instead. The list is stored as given, not copied.
        /// </summary>
        public CustomData(Guid orderId, Guid serviceId, Guid terminalId, List<StopProduct> stopProducts)
        {
            OrderId = orderId;
            ServiceId = serviceId;
            LastChangedTerminalId = terminalId;
            WaitingStart = false;
            WaitingStop = false;
            IsStopped = false;
            CountMinutes = 0;
            StartTime = null;
            StopProducts = stopProducts;
            IsManuallyOrder = true;
        }
    }

    /// <summary>
    /// Filled by TryGetStopProducts from a product description such as {"countMinutes":30}.
    /// </summary>
    public class StopProduct
    {
        /// <summary>
        /// Количество минут в багу, которое надо добавить, если такой есть
        /// </summary>
        [JsonProperty("countMinutes")]
        public int CountMinutes { get; set; }
        /// <summary>
        /// These two have no JsonProperty, so they keep their own names in JSON, while CountMinutes
        /// is written as countMinutes.
        /// </summary>
        public int Amount { get; set; }
        public string StopProductId { get; set; }
    }
}
