using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Plugin.Front.Tariffing.DTOs
{
    /// <summary>
    /// JSON shape of one tariff. Null renewal and additional are left out when serialized; service
    /// and class are always written, as null if unset. Class is a plain string, so any value
    /// deserializes.
    /// </summary>
    public class Tariff
    {
        /// <summary>
        /// Блюдо, которое оплатили
        /// </summary>
        [JsonProperty("service")]
        public string ServiceArticle { get; set; }

        /// <summary>
        /// Блюдо, необходимое для продления на указанное время (3 часа - 30 мин.)
        /// может отсутствовать
        /// </summary>
        [JsonProperty("renewal", NullValueHandling = NullValueHandling.Ignore)]
        public string RenewalArticle { get; set; }

        /// <summary>
        /// Необходимое для активации услуги доп.блюдо (напр. вода)
        /// может быть список
        /// может отсутствовать
        /// </summary>
        [JsonProperty("additional", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> AdditionalArticles { get; set; }
        /// <summary>
        /// класс позиции в заказе - мужской/женский
        /// </summary>
        [JsonProperty("class")]
        public string Class { get; set; }
    }
}
