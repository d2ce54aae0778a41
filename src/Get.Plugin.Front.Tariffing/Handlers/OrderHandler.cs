/*
 * Turns a scanned bracelet code into a new table order. The card resolves to a table and tariff
 * class through CardHandler.RestSections. The table must have no open order. One edit session then
 * adds a trigger product, its additional products and a timed service, and is submitted with the
 * plugin's credentials. Initial CustomData is then recorded for the order. TryCreateOrder turns
 * each known failure into an operator message plus a log entry and returns null, so callers only
 * test for null.
 */
namespace Get.Plugin.Front.Tariffing.Handlers
{
    using Exceptions;
    using Resto.Front.Api;
    using Resto.Front.Api.Data.Organization.Sections;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.Extensions;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Resto.Front.Api.Data.Assortment;
    using DB;
    using DTOs;
    using Enums;
    using Observers;
    using Properties;

    public class OrderHandler
    {
        public static IOrder TryCreateOrder(string bracelet)
        {
            try
            {
                PluginContext.Log.Info("Try creating order.");

                var tableInfo = CardHandler.RestSections.GetTableInfoByCard(bracelet);

                // An occupied table stops creation with a warning that names the number of the
                // table already bound to this bracelet.
                if (!IsTableFree(tableInfo.Key.Id))
                {
                    PluginContext.Operations.AddWarningMessage(string.Format("На данный браслет уже заведен столик #{0}", PluginContext.Operations.GetTableById(tableInfo.Key.Id).Number),
                        "Get.Front.Tariffing", null);
                    PluginContext.Log.Info("This card is in use");
                    return null;
                }

                return CreateOrder(tableInfo.Key, tableInfo.Value);
            }
            catch (RestaurantSectionException ex)
            {
                // Section lookup failures from GetTableInfoByCard land here; the message points
                // the operator to the section settings for this terminal.
                PluginContext.Operations.AddErrorMessage("Не удалось найти отделения. Проверьте настройки в iikoRMS. Убедитесь, что стоит метка официантской станции для данного терминала в настройках отделения.", "Get.Front.Tariffing", null);
                PluginContext.Log.Error($"TryCreateOrder error:\n{ex}");
                return null;
            }
            catch (GeneralTariffException ex)
            {
                PluginContext.Operations.AddErrorMessage("Не удалось найти базовый тариф для просканированного браслета. Проверьте настройки в номенклатурной карточке iikoRMS и попробуйте еще раз.", "Get.Front.Tariffing", null);
                PluginContext.Log.Error($"TryCreateOrder error:\n{ex}");
                return null;
            }
            catch (ClassTariffException ex)
            {
                PluginContext.Operations.AddErrorMessage("Не найден\\не указан тарифный класс в конфигурационном файле. Укажите корректный класс и попробуйте еще раз.", "Get.Front.Tariffing", null);
                PluginContext.Log.Error($"TryCreateOrder error:\n{ex}");
                return null;
            }
            catch (TariffException ex)
            {
                PluginContext.Operations.AddErrorMessage("Не удалось найти услугу с тарифами для добавления в заказ. Исправьте настройки в номенклатурной карточке блюда\\товара и попробуйте еще раз.", "Get.Front.Tariffing", null);
                PluginContext.Log.Error($"TryCreateOrder error:\n{ex}");
                return null;
            }
            catch (PermissionDeniedException ex)
            {
                PluginContext.Operations.AddErrorMessage("У сотрудника с пин-кодом, указанным в конфигурационном файле, не хватает прав для создания заказа. Проверьте наличие прав в iikoRMS и попробуйте еще раз.", "Get.Front.Tariffing", null);
                PluginContext.Log.Error($"TryCreateOrder error:\n{ex}");
                return null;
            }
            catch (ConstraintViolationException ex) when (ex.Message.Contains("only in \"TableService\""))
            {
                // Exception filters split ConstraintViolationException by message text; a
                // violation containing neither phrase falls through to the generic handler.
                PluginContext.Operations.AddErrorMessage("Некорректный режим обслуживания. Нельзя добавить услугу в фаст-фуд режиме.", "Get.Front.Tariffing", null);
                PluginContext.Log.Error($"TryCreateOrder error:\n{ex}");
                return null;
            }
            catch (ConstraintViolationException ex) when (ex.Message.Contains("is excluded from menu"))
            {
                PluginContext.Operations.AddErrorMessage("Блюдо\\товар не включено в продажу в iikoRMS. Включите блюдо в продажу и попробуйте еще раз.", "Get.Front.Tariffing", null);
                PluginContext.Log.Error($"TryCreateOrder error:\n{ex}");
                return null;
            }
            catch (Exception ex)
            {
                // Unlisted exceptions are only logged, so the operator sees no message.
                PluginContext.Log.Error($"TryCreateOrder error:\n{ex}");
                return null;
            }
        }

        private static IOrder CreateOrder(ITable table, TariffClass tariffClass)
        {
            Tariff generalTariff = null;
            // Nothing built in this session takes effect before SubmitChanges; each early return
            // below leaves it unsubmitted, so no order is created.
            var editSession = PluginContext.Operations.CreateEditSession();

            var orderStub = editSession.CreateOrder(table);
            // The single guest is named after the table number, e.g. table 7 gives guest "7".
            var orderGuestItemStub = editSession.AddOrderGuest(table.Number.ToString(), orderStub);

            var products = PluginContext.Operations.GetActiveProducts();

            // The predicate fills generalTariff as a side effect: FirstOrDefault stops at the
            // first product with a non-empty DescriptionForeign for which TryGetGeneralTariff
            // succeeds. generalTariff then holds that product's tariff, which the service lookup
            // below reads, so the order of these lookups must stay.
            var triggerProduct = PluginContext.Operations.GetActiveProducts()
                .FirstOrDefault(p => !string.IsNullOrEmpty(p.DescriptionForeign) && DescriptionObserver.TryGetGeneralTariff(p, tariffClass, out generalTariff))
                                        ?? throw new GeneralTariffException("General tariff for bath complex not found or not created.");

            var productsForAdd = new List<IProduct> { triggerProduct };

            // The service must be a Service-type product with a RateSchedule whose Number equals
            // the tariff's ServiceArticle; the first such product is used.
            var serviceProduct = products.FirstOrDefault(p => p.Type == ProductType.Service && p.RateSchedule != null && p.Number == generalTariff.ServiceArticle);

            if (triggerProduct.Type == ProductType.Service)
            {
                PluginContext.Operations.AddErrorMessage("В качестве блюда\\товара-триггера (базового тарифа) не может быть указана услуга. Исправьте настройки в iikoRMS и попробуйте еще раз.", "Get.Front.Tariffing", null);
                PluginContext.Log.Error("A service cannot be a trigger for adding another service.");
                return null;
            }

            if (serviceProduct is null)
            {
                PluginContext.Operations.AddErrorMessage("Не найдена услуга по артикулу, указанному в карточке базового тарифа. Исправьте артикул в номенклатурной карточке iikoRMS и попробуйте еще раз.", "Get.Front.Tariffing", null);
                PluginContext.Log.Error("The service was not found in the list of articles. Add the service article to the item card.");
                return null;
            }

            // Each additional article is matched by Number among active products. A missing
            // article or a timed service aborts the whole order, so the order never holds more
            // than one timed service. An article listed twice adds its product twice.
            foreach (var article in generalTariff.AdditionalArticles)
            {
                var additionalProduct = products.FirstOrDefault(p => p.Number == article);
                if (additionalProduct is null)
                {
                    PluginContext.Operations.AddErrorMessage("Не удалось найти найти доп. товары для указанного базового тарифа. Исправьте настройки в номенклатурной карточке iikoRMS и попробуйте еще раз.", "Get.Front.Tariffing", null);
                    PluginContext.Log.Error($"Product with article {article} not found in iikoRMS.");
                    return null;
                }

                if (additionalProduct.Type == ProductType.Service && additionalProduct.RateSchedule != null)
                {
                    PluginContext.Operations.AddErrorMessage("У одного заказа может быть только одна услуга. Исправьте настройки тарифа в номенклатурной карточке iikoRMS и попробуйте еще раз.", "Get.Front.Tariffing", null);
                    PluginContext.Log.Error($"Article: {article}. One order cannot contain more than one service. Check the settings in the basic tariff card.");
                    return null;
                }

                productsForAdd.Add(additionalProduct);
            }

            // Each product goes in with amount 1 and the first size from TryGetDisabledSizes, or
            // null when that returns null or nothing. The one service item is added after them.
            productsForAdd.ForEach(product => editSession.AddOrderProductItem(1, product, orderStub, orderGuestItemStub, product.TryGetDisabledSizes()?.FirstOrDefault()));
            editSession.AddOrderServiceItem(serviceProduct, orderStub, orderGuestItemStub);

            // Rights are those of TariffingPlugin.Credentials; lacking rights surfaces as
            // PermissionDeniedException in TryCreateOrder.
            var createdOrder = PluginContext.Operations.SubmitChanges(editSession, TariffingPlugin.Credentials).Get(orderStub);

            // ServiceId is the id of the created order item whose service is serviceProduct; First
            // throws if the submitted order lacks it. The timer starts empty: no StartTime, not
            // stopped or waiting, and CountMinutes 0. Going through AddOrUpdate also records the
            // order in OrdersDB.
            CustomDataHandler.AddOrUpdate(new CustomData
            {
                ServiceId = createdOrder.Items.OfType<IOrderServiceItem>().First(s => s.Service.Id == serviceProduct.Id).Id,
                StartTime = null,
                StopProducts = new List<StopProduct>(),
                IsStopped = false,
                WaitingStart = false,
                WaitingStop = false,
                CountMinutes = default,
                LastChangedTerminalId = PluginContext.Operations.GetHostTerminal().Id,
                OrderId = createdOrder.Id,
                IsManuallyOrder = false
            });

            return createdOrder;
        }

        /// <summary>
        /// A table is free when no order in New or Bill status lists it; orders in any other status
        /// do not block it, e.g. a Deleted order on the same table.
        /// </summary>
        public static bool IsTableFree(Guid tableId)
        {
            return !PluginContext.Operations.GetOrders()
                .Where(order =>
                    order.Status == OrderStatus.New || order.Status==OrderStatus.Bill)
                .Any(or => or.Tables.Any(table => table.Id == tableId));
        }

    }
}
