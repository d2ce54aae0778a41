/*
 * Holds one order's tariffing state as a JSON-mapped record: the order and service it belongs to,
 * the terminal that last changed it, waiting and stop flags, a minute count, an optional start
 * time and its stop products.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Get.Plugin.Front.Tariffing.DTOs
{
    public class ExternalData
    {
        [JsonProperty("OrderId")]
        public Guid OrderId { get; set; }
        [JsonProperty("ServiceId")]
        public Guid ServiceId { get; set; }
        [JsonProperty("LastChangedTerminalId")]
        public Guid LastChangedTerminalId { get; set; }
        [JsonProperty("WaitingStart")]
        public bool WaitingStart { get; set; }
        [JsonProperty("WaitingStop")]
        public bool WaitingStop { get; set; }
        [JsonProperty("IsStopped")]
        public bool IsStopped { get; set; }
        [JsonProperty("CountMinutes")]
        public int CountMinutes { get; set; }
        [JsonProperty("StartTime")]
        public DateTime? StartTime { get; set; }
        [JsonProperty("StopProducts")]
        public List<StopProduct> StopProducts { get; set; }

        /// <summary>
        /// The parameterless constructor lets Json.NET create an instance before filling the
        /// properties from stored JSON.
        /// </summary>
        public ExternalData() { }

        /// <summary>
        /// Starts a fresh record with every flag false, CountMinutes zero and StartTime null. The
        /// stop product list is kept by reference, not copied.
        /// </summary>
        public ExternalData(Guid orderId, Guid serviceId, Guid terminalId, List<StopProduct> stopProducts)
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
        }
    }
}
