/*
 * Reads tariff settings stored as JSON text in a product's DescriptionForeign field. Each Try
 * method strips newlines and spaces, tries regexes from the most detailed shape to the simplest,
 * and deserializes the first match. GetTariff turns that match into a Tariff and rejects a service
 * article that is empty or contains a letter. The Is... checks only look for the words service,
 * class and additional in the raw text to sort items into default and general tariffs.
 */
using Get.Plugin.Front.Tariffing.DTOs;
using Get.Plugin.Front.Tariffing.Enums;
using Get.Plugin.Front.Tariffing.Exceptions;
using Get.Plugin.Front.Tariffing.Extensions;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Get.Plugin.Front.Tariffing.Observers
{
    public class DescriptionObserver
    {
        /// <summary>
        /// This overload succeeds only when the parsed class equals the display name of the
        /// requested TariffClass. A bad service article throws TariffException instead of returning
        /// false.
        /// </summary>
        public static bool TryGetGeneralTariff(IProduct product, TariffClass tariffClass, out Tariff generalTariff)
        {
            string descriptionForeign = product.DescriptionForeign.Replace("\n", string.Empty).Replace(" ", string.Empty);
            // Each dot around a key matches one character, such as its quote, so a text like
            // {"service":"1001","additional":[...],"class":"x"} matches; the array content is not
            // captured.
            var matches = Regex.Match(descriptionForeign, @"\{(.service.):(.*.),(.additional.):\[.*?\],(.class.):(.*.)}", RegexOptions.IgnoreCase);
            matches = string.IsNullOrEmpty(matches.Value) ? Regex.Match(descriptionForeign, @"\{(.service.):(.*.), (.class.):(.*.)}") : matches;

            // With no match, GetTariff is skipped and the method returns false.
            generalTariff = !string.IsNullOrEmpty(matches.Value) ? GetTariff(matches, product) : null;

            return generalTariff is not null && generalTariff.Class == tariffClass.DisplayName();
        }

        /// <summary>
        /// Same search without the class filter; a form with a renewal key between service and
        /// additional is tried first.
        /// </summary>
        public static bool TryGetGeneralTariff(IProduct product, out Tariff generalTariff)
        {
            string descriptionForeign = product.DescriptionForeign.Replace("\n", string.Empty).Replace(" ", string.Empty);
            var matches = Regex.Match(descriptionForeign, @"\{(.service.):(.*.),(.renewal.):(.*.),(.additional.):\[.*?\],(.class.):(.*.)}", RegexOptions.IgnoreCase);
            matches = string.IsNullOrEmpty(matches.Value) ? Regex.Match(descriptionForeign, @"\{(.service.):(.*.),(.additional.):\[.*?\],(.class.):(.*.)}", RegexOptions.IgnoreCase) : matches;
            matches = string.IsNullOrEmpty(matches.Value) ? Regex.Match(descriptionForeign, @"\{(.service.):(.*.), (.class.):(.*.)}") : matches;

            generalTariff = !string.IsNullOrEmpty(matches.Value) ? GetTariff(matches, product) : null;

            return generalTariff is not null;
        }

        public static bool TryGetTariff(IProduct product, out Tariff tariff)
        {
            string descriptionForeign = product.DescriptionForeign.Replace("\n", string.Empty).Replace(" ", string.Empty);
            // GetTariff runs here even when nothing matched; it then throws, catches and logs its
            // own exception and returns null, so the method returns false.
            var matches = Regex.Match(descriptionForeign, @"\{(.service.):(.*.),(.renewal.):(.*.)\}", RegexOptions.IgnoreCase);
            matches = string.IsNullOrEmpty(matches.Value) ? Regex.Match(descriptionForeign, @"\{(.service.):(.*.)\}") : matches;

            tariff = GetTariff(matches, product);

            return tariff is not null;
        }

        public static bool TryGetStopProducts(IOrderProductItem product, out StopProduct stopProduct)
        {
            string descriptionForeign = product.Product.DescriptionForeign.Replace("\n", string.Empty).Replace(" ", string.Empty);
            // Only the {countMinutes:...} fragment is deserialized into StopProduct.
            var match = Regex.Match(descriptionForeign, @"\{(.countMinutes.):(.*.)\}", RegexOptions.IgnoreCase);

            stopProduct = JsonConvert.DeserializeObject<StopProduct>(match.Value);

            return stopProduct is not null;
        }

        /// <summary>
        /// A bad service article is logged and rethrown as a new TariffException with the same
        /// message, so callers must expect it. Any other failure is logged and turned into null.
        /// </summary>
        private static Tariff GetTariff(Match match, IProduct product)
        {
            try
            {
                Tariff foundTariff = null;

                if (match.Success)
                {
                    foundTariff = JsonConvert.DeserializeObject<Tariff>(match.Value);
                }
                else
                {
                    throw new Exception($"Not valid DescriptionForeign in dish '{product.Name}' (id:{product.Id}).");
                }

                // The article must be non-empty and letter-free: "1001" passes, while "A1001"
                // throws.
                if (string.IsNullOrEmpty(foundTariff.ServiceArticle) || foundTariff.ServiceArticle.Any(char.IsLetter))
                {
                    throw new TariffException($"Tariff service item not found or incorrect in the description of the dish '{product.Name}' (id:{product.Id}). Check your tariff in the iikoOffice dish card.");
                }

                return foundTariff;
            }
            catch (TariffException ex)
            {
                PluginContext.Log.Error($"Got error in GetTariff. TariffException.");
                throw new TariffException(ex.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Got error in GetTariff. Exception:\n{ex}");
                return null;
            }
        }

        /// <summary>
        /// A default tariff mentions service but neither class nor additional; these are plain
        /// substring checks on the raw text.
        /// </summary>
        public static bool IsDefaultTariff(IOrderProductItem orderProduct)
        {
            return !string.IsNullOrEmpty(orderProduct.Product.DescriptionForeign) && !orderProduct.Product.DescriptionForeign.Contains("class") && !orderProduct.Product.DescriptionForeign.Contains("additional") && orderProduct.Product.DescriptionForeign.Contains("service");
        }

        /// <summary>
        /// The same test, applied to service items.
        /// </summary>
        public static bool IsDefaultTariff(IOrderServiceItem orderService)
        {
            return !string.IsNullOrEmpty(orderService.Service.DescriptionForeign) && !orderService.Service.DescriptionForeign.Contains("class") && !orderService.Service.DescriptionForeign.Contains("additional") && orderService.Service.DescriptionForeign.Contains("service");
        }

        /// <summary>
        /// A general tariff mentions all three words.
        /// </summary>
        public static bool IsGeneralTariff(IOrderProductItem orderProduct)
        {
            return !string.IsNullOrEmpty(orderProduct.Product.DescriptionForeign) && orderProduct.Product.DescriptionForeign.Contains("class") && orderProduct.Product.DescriptionForeign.Contains("additional") && orderProduct.Product.DescriptionForeign.Contains("service");
        }
    }
}
