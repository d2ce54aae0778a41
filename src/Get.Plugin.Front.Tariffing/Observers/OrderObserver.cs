/*
 * Watches order changes, screen switches, cheque printing and navigation to payment on the
 * terminal, and keeps a time-billed service item in step with the tariff products placed in an
 * order. When an order gains a tariff product, it names the first guest after the table, adds the
 * matching rate-schedule service and records the service id in the CustomDataHandler cache. When
 * the cashier leaves the order screen, it splits multi-unit stop products, starts the service once
 * all items are printed, or pauses it for the minutes those stop products buy. Before a pre-bill,
 * it turns time used beyond the tariff's minimum duration into renewal products. Instance fields
 * hold the last-refreshed order and the items derived from it, while static lists and the cache
 * carry state between handlers and the public static methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Get.Common.Cache;
using Get.Plugin.Front.Tariffing.DTOs;
using Get.Plugin.Front.Tariffing.Handlers;
using Get.Plugin.Front.Tariffing.Timers;
using Get.Plugin.Front.Tariffing.Properties;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Extensions;

namespace Get.Plugin.Front.Tariffing.Observers
{
    /// <summary>
    /// Observes order change events; the constructor wires every handler to PluginContext
    /// notifications, and disposing the instance detaches them. _currentOrder, _service and
    /// _serviceProducts belong together: call UpdateCurrentOrder before SetProductsAndService,
    /// because the latter reads _currentOrder.
    /// </summary>
    public class OrderObserver : IObserver<EntityChangedEventArgs<IOrder>>, IDisposable
    {
        /// <summary>
        /// Holds the menu button and every notification subscription made in the constructor, so
        /// one Dispose call detaches all of them.
        /// </summary>
        private readonly CompositeDisposable _subs;

        /// <summary>
        /// Latest snapshot of the order being worked on. It is replaced by re-reading through
        /// GetOrderById, so each handler refreshes it before relying on item state; it is set to
        /// null when the order can no longer be found.
        /// </summary>
        private IOrder _currentOrder;

        /// <summary>
        /// Rate-schedule service item of _currentOrder as chosen by SetProductsAndService: a
        /// started one if present, else the first non-deleted one, else null.
        /// </summary>
        private IOrderServiceItem _service;

        /// <summary>
        /// Non-deleted products of _currentOrder carrying a default or general tariff; null when
        /// there is no current order.
        /// </summary>
        private List<IOrderProductItem> _serviceProducts;

        /// <summary>
        /// Terminal id and local time of the most recent order change seen in OnNext;
        /// OnScreenChanged acts on leaving an order only when the key equals the host terminal id.
        /// </summary>
        private KeyValuePair<Guid, DateTime> _lastChangedTerminalId;

        /// <summary>
        /// Set when CheckOrderAndStartService first meets an order not in status New, so that early
        /// warning-and-return happens once; a later call falls through to the remaining checks, and
        /// a successful start clears the flag.
        /// </summary>
        private bool _orderCheckedAfterStatusChange;

        /// <summary>
        /// True once the service's print time lies more than _minSecAfterPrint (60) seconds in the
        /// past; an unprinted service gives false. Example: printed at 12:00:00 and checked at
        /// 12:01:05 gives true. It reads _service, so SetProductsAndService must have found one.
        /// </summary>
        private bool _servicePrintedLongAgo
        {
            get
            {
                if (_service.PrintTime.HasValue)
                {
                    return _service.PrintTime.Value.AddSeconds(_minSecAfterPrint) < DateTime.Now;
                }

                return false;
            }
        }

        /// <summary>
        /// Registers the plugin menu button and handlers for order changes, screen changes, order
        /// deletion, service cheque printing, pre-bill printing and navigation to payment.
        /// </summary>
        public OrderObserver()
        {
            // Runs before any subscription exists, so the startup sweep of open orders cannot
            // interleave with event handlers; with its retries it can hold the constructor for
            // about ten seconds.
            CheckAllOrders();
            _subs = new CompositeDisposable();
            _subs.Add(PluginContext.Operations.AddButtonToPluginsMenu("Get.Front.Tariffing: Обновить номенклатуру", x => UpdateNomenclature(x)));
            _subs.Add(PluginContext.Notifications.OrderChanged.Subscribe(OnNext));
            _subs.Add(PluginContext.Notifications.ScreenChanged.Subscribe(OnScreenChanged));
            // Deleted order ids go into the static _deletedOrders list so OnNext ignores the
            // change events that follow for that order.
            _subs.Add(PluginContext.Notifications.BeforeDeleteOrder.Subscribe(x => AddToDeletedOrdersList(x.Item1.Id)));
            // After a service cheque prints, the order's cache entry is switched to manual mode
            // and its waiting-start flag is set as needed.
            _subs.Add(PluginContext.Notifications.ServiceChequePrinted.Subscribe(x => UpdateOrderDataWithGeneralTariff(x)));
            // Runs before the pre-bill prints; an OperationCanceledException thrown from the
            // handler stops the printing.
            _subs.Add(PluginContext.Notifications.BeforeOrderBill.Subscribe(x => ChangeResultSumForService(x)));
            // Runs before the payment screen opens and cancels navigation when renewal products
            // may be needed but no pre-bill exists yet.
            _subs.Add(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(x => CheckOrderBill(x)));
        }

        /// <summary>
        /// Guards navigation to payment. It refreshes _currentOrder and requires BillTime only when
        /// the order has a rate service with a minimum duration and a tariff product whose tariff
        /// has a renewal article. Without a pre-bill, ChangeResultSumForService has not run, so no
        /// renewal products were added; the popup plus a thrown OperationCanceledException keeps
        /// the user off the payment screen. Any other error also becomes a cancellation carrying
        /// its message.
        /// </summary>
        private void CheckOrderBill((IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context) tuple)
        {
            try
            {
                UpdateCurrentOrder(tuple.order);
                SetProductsAndService();

                // Nothing can be renewed without a service that has a minimum duration, so such
                // orders pass straight through.
                if (_service == null || !_service.RateSchedule.MinimumDuration.HasValue)
                {
                    return;
                }

                // The lambda writes tariff through the out argument, so after FirstOrDefault it
                // holds the tariff of the matched product; the default-tariff lookup is tried
                // before the general one.
                Tariff tariff = null;
                var productItem = tuple.order.Items.OfType<IOrderProductItem>().FirstOrDefault(i =>
                {
                    return (DescriptionObserver.TryGetTariff(i.Product, out tariff) || DescriptionObserver.TryGetGeneralTariff(i.Product, out tariff)) && !string.IsNullOrEmpty(tariff?.RenewalArticle);
                });

                if (productItem == null || tariff == null)
                {
                    return;
                }

                if (!tuple.order.BillTime.HasValue)
                {
                    tuple.viewManager.ShowOkPopup("Get.Front.Tariffing", "Перед переходом на экране оплаты, необходимо распечатать пречек, чтобы плагин смог добавить товар продления в заказ, если это необходимо.");
                    throw new OperationCanceledException();
                }
            }
            catch (OperationCanceledException)
            {
                // The cancellation is logged and a new one is thrown so navigation still stops.
                PluginContext.Log.Error($"{tuple.order.Number}. Trying to go to the payment screen before printing the bill.");
                throw new OperationCanceledException();
            }
            catch (Exception ex)
            {
                // Unexpected errors also block navigation, so payment does not proceed while the
                // renewal state is unknown.
                PluginContext.Log.Error($"Got error in {nameof(CheckOrderBill)}:\n{ex}");
                throw new OperationCanceledException(ex.Message);
            }
        }

        /// <summary>
        /// Runs before a pre-bill prints and adds renewal products for time used beyond each
        /// service's minimum duration. Already-billed orders only get a popup; orders last changed
        /// on another terminal and orders without rate services that have a minimum duration are
        /// left alone. A started service cancels printing, because its elapsed time would keep
        /// growing after the bill. Quantities come from GetRenewalProductsForAdd, one line per
        /// guest and product.
        /// </summary>
        private void ChangeResultSumForService((IOrder order, IUser user, IOperationService operationService, IViewManager viewManager) tuple)
        {
            try
            {
                // A printed pre-bill blocks adding items, so the popup explains why no renewal is
                // added; printing itself is not cancelled here.
                if (tuple.order.BillTime.HasValue)
                {
                    tuple.viewManager.ShowOkPopup("Get.Front.Tariffing", "Нельзя добавить продление в заказ с распечатанным пречеком. Отмените пречек и попробуйте еще раз.");
                    return;
                }

                var hostTerminalId = PluginContext.Operations.GetHostTerminal().Id;

                // Only the terminal that made the last change adds renewals, so two terminals do
                // not both add products to the same order.
                if (tuple.order.LastChangedTerminalId != hostTerminalId)
                {
                    return;
                }

                // Only non-deleted services with a rate schedule and a minimum duration take part;
                // the null-conditional chain falls back to an empty list when the order or its
                // items are null.
                var serviceItems = tuple.order?.Items?.OfType<IOrderServiceItem>()?.Where(service => !service.Deleted && service.RateSchedule != null && service.RateSchedule.MinimumDuration.HasValue)?.ToList() ?? new List<IOrderServiceItem>();

                if (serviceItems.Count == 0)
                {
                    return;
                }

                // Elapsed time must be final before quantities are computed, so any running
                // service cancels the pre-bill after the popup.
                if (serviceItems.Where(s => s.IsStarted).Any())
                {
                    tuple.viewManager.ShowOkPopup("Get.Front.Tariffing", "Печать пречека прервана. Остановите услугу, если она не остановлена и распечатайте пречек повторно.");
                    throw new OperationCanceledException();
                }

                var renewalProductsForAdd = GetRenewalProductsForAdd(tuple.order, serviceItems) ?? new List<RenewalProductForAdd>();

                if (renewalProductsForAdd.Count == 0)
                {
                    return;
                }

                foreach (var item in renewalProductsForAdd)
                {
                    // The order is re-read for every addition so each call works on the order as
                    // left by the previous addition; the plugin's credentials authorise the
                    // change.
                    tuple.operationService.AddOrderProductItem(item.Amount, item.Product, PluginContext.Operations.GetOrderById(tuple.order.Id), item.Guest, null, TariffingPlugin.Credentials);
                }

                PluginContext.Log.Info($"Order {tuple.order}. Renewal product has been added successfully.");
            }
            catch (OperationCanceledException)
            {
                // Reached for the started-service case above and for cancellations raised by the
                // API; in both, printing is cancelled again.
                PluginContext.Log.Error($"{tuple.order.Number} ({tuple.order.Id}). Service was not stopped at the time the bill was printed. Stop the service and print the bill again.");
                throw new OperationCanceledException();
            }
            catch (Exception ex)
            {
                // Any other failure shows a support popup and cancels the pre-bill, so the bill is
                // not printed without its renewal products.
                PluginContext.Log.Error($"Got error in {nameof(ChangeResultSumForService)}:\n{ex}");
                tuple.viewManager.ShowOkPopup("Get.Front.Tariffing", "Ошибка при попытке добавить товар продления в заказ. Обратитесь в техническую поддержку.");
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Menu button handler: reloads the shared list of active service products that
        /// TryAddService and TryAddBaseService search. UpdateServices logs its own failures, and
        /// the notification is shown after it returns.
        /// </summary>
        private void UpdateNomenclature((IViewManager viewManager, IReceiptPrinter receiptPrinter) tuple)
        {
            UpdateServices();

            PluginContext.Operations.AddNotificationMessage("Номеклатура успешно обновлена.", "Get.Front.Tariffing", TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Startup sweep over open orders. It first asks the cache to drop old orders, then, for
        /// each order that has a default-tariff service item and at least one product whose foreign
        /// description contains countMinutes, runs CheckStopServiceInOrder when the cache marks the
        /// order as manual. Finally it removes cache entries whose order can no longer be found.
        /// EntityAlreadyInUseException restarts the whole sweep after two seconds: attempts 0 to 5
        /// give six tries, and after the sixth failure a message asks the user to enter and leave
        /// the orders by hand.
        /// </summary>
        public void CheckAllOrders(int attempt = 0)
        {
            try
            {
                PluginContext.Log.Info("Checking all orders...");

                CustomDataHandler.RemoveAllOldOrders();

                foreach (var openOrder in PluginContext.Operations.GetOrders(false, true))
                {
                    // Each listed order is re-read by id before its items are inspected.
                    var currentTerminalOrder = PluginContext.Operations.GetOrderById(openOrder.Id);
                    var serviceInOrder = currentTerminalOrder.Items?.OfType<IOrderServiceItem>()?.FirstOrDefault(service => DescriptionObserver.IsDefaultTariff(service));
                    // Products whose foreign description mentions countMinutes are treated as stop
                    // products throughout this class.
                    var productsInOrder = currentTerminalOrder.Items?.OfType<IOrderProductItem>()?.Where(item => !string.IsNullOrEmpty(item.Product.DescriptionForeign) && item.Product.DescriptionForeign.Contains("countMinutes")).ToList();

                    if (serviceInOrder != null && productsInOrder != null && productsInOrder.Count > 0)
                    {
                        // externalData stays null when the cache has no entry for the order, which
                        // skips the manual-order check below.
                        if (CustomDataHandler.TryGet(currentTerminalOrder.Id, out CustomData externalData))
                        {
                            if (serviceInOrder.IsStarted)
                            {
                                // Если данные уже есть и услуга запущена, то ничего не делаем
                                if (!externalData.StartTime.HasValue && !externalData.WaitingStart)
                                    continue;
                            }
                        }

                        // Only orders switched to manual mode by UpdateOrderDataWithGeneralTariff
                        // get their stop-product timing re-evaluated here.
                        if (externalData != null && externalData.IsManuallyOrder)
                        {
                            CheckStopServiceInOrder(openOrder.Id);
                        }
                    }
                }

                // The cache is copied into a new list before filtering because entries are removed
                // inside the loop; an entry goes when TryGetOrderById returns null for its order.
                foreach (var item in new List<CustomData>(CustomDataHandler.AllExternalData()).Where(x => PluginContext.Operations.TryGetOrderById(x.OrderId) == null))
                {
                    CustomDataHandler.Remove(item.OrderId);
                }

                PluginContext.Log.Info("All orders have been verified successfully.");
            }
            catch (EntityAlreadyInUseException)
            {
                // Each retry recurses with the incremented counter, and Thread.Sleep blocks the
                // calling thread for the two-second pause.
                if (attempt < 5)
                {
                    PluginContext.Log.Error("Failed check orders, try again...");
                    attempt++;
                    Thread.Sleep(2000);
                    CheckAllOrders(attempt);
                }
                else
                {
                    PluginContext.Log.Error("Failed check orders.");
                    PluginContext.Operations.AddErrorMessage("Не удалось проверить заказы. Зайдите в заказы вручную и выйдите из них.", "Get.Front.Tariffing", TimeSpan.FromSeconds(30));
                }
            }
        }

        /// <summary>
        /// Re-evaluates one order's stop products against the cached StopProducts list and pauses
        /// or resumes its service. It returns early without stop products or a cache entry, drops
        /// the cache entry once the order is no longer New, and waits until every live item is
        /// printed. New units add Amount times CountMinutes to the pause: a cached line of 1 unit
        /// at 15 minutes that now shows 3 units adds (3 - 1) x 15 = 30 minutes. The updated entry
        /// is saved after TryStopOrStartService, and unprinted stop products are then sent to
        /// print.
        /// </summary>
        private void CheckStopServiceInOrder(Guid orderId)
        {
            // Minutes gained in this pass across all stop products.
            var updatedCountMinutes = 0;

            var stopProductsUpdated = false;

            // Stored as LastChangedTerminalId when this terminal changes the stop products, which
            // later lets this terminal restart the service.
            var currentTerminalId = PluginContext.Operations.GetHostTerminal().Id;

            var currentTerminalOrder = PluginContext.Operations.GetOrderById(orderId);

            // Same stop-product filter as CheckAllOrders; deleted items stay in the list so they
            // can be reported below.
            var productsInOrder = currentTerminalOrder.Items?.OfType<IOrderProductItem>()?.Where(item => !string.IsNullOrEmpty(item.Product.DescriptionForeign) && item.Product.DescriptionForeign.Contains("countMinutes")).ToList();

            if (productsInOrder.Count == 0)
            {
                return;
            }

            if (!CustomDataHandler.TryGet(currentTerminalOrder.Id, out CustomData externalData))
            {
                return;
            }

            // Only New orders are tracked; once the order moves on, its cache entry is removed.
            if (currentTerminalOrder.Status != OrderStatus.New)
            {
                CustomDataHandler.Remove(externalData.OrderId);
                return;
            }

            // Waits until every non-deleted item has a print time; otherwise the whole check is
            // left to a later call.
            if (currentTerminalOrder.Items.Where(i => !i.Deleted && i.PrintTime.HasValue).Count() != currentTerminalOrder.Items.Where(i => !i.Deleted).Count())
            {
                return;
            }

            // Live stop products without a print time, sent to PrintStopProductsItems at the end.
            var notPrintedStopProducts = new List<IOrderProductItem>();

            // Получаем все удаленные стоп-блюда из списка
            var deletedProductsFromOrder = new List<IOrderProductItem>(productsInOrder.Where(item => item.Deleted));

            // Получаем актуальные блюда-переходники из кэша
            var stopProducts = new List<StopProduct>(externalData.StopProducts);

            // The cached ServiceId picks which service item is stopped or started.
            var serviceItem = currentTerminalOrder.Items.OfType<IOrderServiceItem>().FirstOrDefault(item => item.Id == externalData.ServiceId);

            foreach (var stopProductItem in productsInOrder)
            {
                // Amount is a decimal whose text is parsed as an integer; count stays 0 when that
                // text is not a plain integer.
                int.TryParse(stopProductItem.Amount.ToString(), out var count);

                // Получаем блюдо-переходник по ID
                var stopProduct = stopProducts.FirstOrDefault(item => Guid.Parse(item.StopProductId) == stopProductItem.Id);

                // TryGetStopProducts reads the minutes-per-unit definition from the item; deleted
                // items are skipped here.
                if (DescriptionObserver.TryGetStopProducts(stopProductItem, out StopProduct addedStopProduct) && !stopProductItem.Deleted)
                {
                    var tableNumber = currentTerminalOrder.Tables.First().Number;

                    // Items whose guest is not named after the table number stop counting once
                    // their cooking start plus their minutes lies in the past; an item without a
                    // cooking start makes the comparison false and is not skipped.
                    if (tableNumber.ToString() != stopProductItem.Guest.Name)
                    {
                        if (stopProductItem?.CookingStartTime?.AddMinutes(addedStopProduct.CountMinutes) < DateTime.Now)
                        {
                            continue;
                        }
                    }

                    // A known item whose amount grew: only the extra units add minutes, and the
                    // cached entry is replaced with the new amount. An unchanged or lower amount
                    // adds nothing.
                    if (stopProduct != null && stopProduct.Amount < count)
                    {
                        var localCount = count - stopProduct.Amount;
                        stopProducts.Remove(stopProduct);
                        stopProducts.Add(new StopProduct()
                        {
                            CountMinutes = stopProduct.CountMinutes,
                            StopProductId = stopProduct.StopProductId,
                            Amount = count,
                        });
                        updatedCountMinutes += localCount * stopProduct.CountMinutes;
                        stopProductsUpdated = true;
                    }
                    else if (stopProduct == null)
                    {
                        // First sighting of this item: it is cached under its item id and its full
                        // amount counts, so 2 units at 10 minutes add 20.
                        stopProducts.Add(new StopProduct()
                        {
                            CountMinutes = addedStopProduct.CountMinutes,
                            StopProductId = stopProductItem.Id.ToString(),
                            Amount = count
                        });
                        updatedCountMinutes += addedStopProduct.CountMinutes * count;
                        stopProductsUpdated = true;
                    }

                    // Unprinted live stop products are collected for printing after the cache
                    // update.
                    if (!stopProductItem.Deleted && !stopProductItem.PrintTime.HasValue)
                    {
                        notPrintedStopProducts.Add(stopProductItem);
                    }
                }
            }

            if (stopProductsUpdated)
            {
                // While a pause is still running (StartTime not in the past) the new minutes
                // extend it; otherwise the pause restarts from now. Example: StartTime 12:20, now
                // 12:10 and 30 new minutes give 12:50; with StartTime 12:05 they give 12:40.
                externalData.StartTime = externalData.StartTime.HasValue && externalData.StartTime.Value >= DateTime.Now ? externalData.StartTime.Value.AddMinutes(updatedCountMinutes) : DateTime.Now.AddMinutes(updatedCountMinutes);
                externalData.StopProducts = new List<StopProduct>(stopProducts);
                // CountMinutes accumulates the total paused minutes shown in messages; a value of
                // zero or below is replaced by this pass's minutes.
                externalData.CountMinutes = externalData.CountMinutes > 0 ? externalData.CountMinutes + updatedCountMinutes : updatedCountMinutes;
                externalData.LastChangedTerminalId = currentTerminalId;
            }

            // IsStopped means the planned start time is still ahead; once that time passes the
            // flag turns false and a later call starts the service.
            externalData.IsStopped = externalData.StartTime.HasValue && externalData.StartTime.Value > DateTime.Now;

            // Acts when this terminal owns a pause whose time is up, to restart the service, or
            // whenever stop products changed, to stop it; an entry without StartTime is left
            // alone.
            if (currentTerminalOrder.Status == OrderStatus.New && externalData.StartTime != null && (!externalData.IsStopped && externalData.LastChangedTerminalId == currentTerminalId || stopProductsUpdated))
            {
                externalData = TryStopOrStartService(currentTerminalOrder, serviceItem, externalData);

                // Re-read so the warning and the print step below see the order after the service
                // was stopped or started.
                currentTerminalOrder = PluginContext.Operations.GetOrderById(currentTerminalOrder.Id);

                CustomDataHandler.AddOrUpdate(externalData);
            }

            // Deleted stop products are only reported while the pause is active.
            if (deletedProductsFromOrder.Count > 0 && externalData.IsStopped)
            {
                PluginContext.Operations.AddWarningMessage($"Стол {currentTerminalOrder.Tables.First().Number}. В заказе {currentTerminalOrder.Number} присутвуют удаленные стоп-блюда. Таймер не будет остановен. Ожидаемое время старта услуги: {externalData.StartTime.Value.ToString("HH:mm")}", "Get.Front.Tariffing", TimeSpan.FromSeconds(30));
            }

            // Printing happens last, after the cache has been saved.
            if (notPrintedStopProducts.Count > 0)
            {
                PrintStopProductsItems(currentTerminalOrder, notPrintedStopProducts);
            }
        }

        /// <summary>
        /// Sends the given items to print with the plugin's credentials. On failure it increments
        /// attempt, logs, sleeps one second and calls itself again; the check comes after the
        /// increment, so there are eleven tries in all before it returns without printing.
        /// </summary>
        void PrintStopProductsItems(IOrder currentOrder, List<IOrderProductItem> notPrintedStopProducts, int attempt = 0)
        {
            try
            {
                PluginContext.Operations.PrintOrderItems(currentOrder, notPrintedStopProducts, TariffingPlugin.Credentials);
            }
            catch (Exception)
            {
                attempt++;
                PluginContext.Log.Error($"Order {currentOrder.Number} (id: {currentOrder.Id}). {attempt} try. Failed to send items for printing. Try again...");
                if (attempt > 10)
                {
                    return;
                }
                Thread.Sleep(1000);
                PrintStopProductsItems(currentOrder, notPrintedStopProducts, attempt);
            }
        }

        /// <summary>
        /// Applies the IsStopped decision to the service item and returns the same CustomData with
        /// updated waiting flags; the caller saves it. While stopped, an already idle service or a
        /// successful StopServiceTimer.TryStopService sets WaitingStart, and a failed stop sets
        /// WaitingStop. When not stopped and idle, a successful start clears WaitingStart and
        /// StartTime, while a failed one keeps WaitingStart. A running service with IsStopped false
        /// is left as it is.
        /// </summary>
        private CustomData TryStopOrStartService(IOrder currentOrder, IOrderServiceItem serviceItem, CustomData externalData)
        {
            if (externalData.IsStopped)
            {
                PluginContext.Log.Info($"Order {currentOrder.Number} (id: {currentOrder.Id}). Trying stop service '{serviceItem.Service.Name}' (id: {serviceItem.Id})...");

                if (!serviceItem.IsStarted)
                {
                    externalData.WaitingStart = true;

                    PluginContext.Log.Info($"Order {currentOrder.Number} (id: {currentOrder.Id}). Service '{serviceItem.Service.Name}' (id: {serviceItem.Id}) already stopped. Minutes before start: {externalData.CountMinutes}.");

                    PluginContext.Operations.AddNotificationMessage($"Стол {currentOrder.Tables.First().Number}. Услуга '{serviceItem.Service.Name}' остановлена в заказе {currentOrder.Number}. Ожидаемое время старта: {externalData.StartTime.Value.ToString("HH:mm")}", "Get.Front.Tariffing", TimeSpan.FromSeconds(30));
                }
                else if (StopServiceTimer.TryStopService(currentOrder, serviceItem))
                {
                    externalData.WaitingStart = true;

                    PluginContext.Log.Info($"Order {currentOrder.Number} (id: {currentOrder.Id}). Service '{serviceItem.Service.Name}' (id: {serviceItem.Id}) successfully stopped. Minutes before start: {externalData.CountMinutes}.");

                    PluginContext.Operations.AddNotificationMessage($"Стол {currentOrder.Tables.First().Number}. Услуга '{serviceItem.Service.Name}' остановлена на {externalData.CountMinutes} минут в заказе {currentOrder.Number}. Ожидаемое время старта: {externalData.StartTime.Value.ToString("HH:mm")}", "Get.Front.Tariffing", TimeSpan.FromSeconds(30));
                }
                else
                {
                    externalData.WaitingStop = true;

                    PluginContext.Log.Warn($"Order {currentOrder.Number} (id: {currentOrder.Id}). Failed to stop the service '{serviceItem.Service.Name}' (id: {serviceItem.Id}). Try again in 1 minute.");
                }
            }
            else if (!externalData.IsStopped && !serviceItem.IsStarted)
            {
                if (StopServiceTimer.TryStartService(currentOrder, serviceItem))
                {
                    externalData.WaitingStart = false;
                    externalData.StartTime = null;

                    PluginContext.Log.Info($"Order {currentOrder.Number} (id: {currentOrder.Id}). Service '{serviceItem.Service.Name}' started successfully after {externalData.CountMinutes} minutes.");

                    PluginContext.Operations.AddNotificationMessage($"Стол {currentOrder.Tables.First().Number}. Услуга '{serviceItem.Service.Name}' успешно запущена по истечении {externalData.CountMinutes} минут в заказе {currentOrder.Number}.", "Get.Front.Tariffing", TimeSpan.FromSeconds(30));
                }
                else
                {
                    externalData.WaitingStart = true;

                    PluginContext.Log.Warn($"Order {currentOrder.Number} (id: {currentOrder.Id}). Failed to start the service '{serviceItem.Service.Name}' (id: {serviceItem.Id}). Try again in 1 minute.");
                }
            }

            return externalData;
        }

        /// <summary>
        /// Order change handler. It ignores orders queued for deletion, storno copies of them,
        /// changes from other terminals, delivery orders, orders in Bill, Deleted or Closed status,
        /// creation events and orders without live items. For the rest it refreshes _currentOrder,
        /// checks that tariff products match the guest count and, only when the order has no rate
        /// service yet, adds one: through EditOrderWithBaseTariff for general-tariff orders or
        /// EditOrder for a default tariff. API exceptions are logged and swallowed so the
        /// subscription keeps receiving events.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
            try
            {
                if (_deletedOrders.Contains(value.Entity.Id))
                {
                    return;
                }
                
                // A storno of a deleted order consumes that id once: it is removed from
                // _deletedOrders and the event is skipped.
                if (_deletedOrders.Contains(value.Entity.StornedOrderId))
                {
                    _deletedOrders.Remove(value.Entity.StornedOrderId);
                    return;
                }

                // Recorded before the terminal filter, so OnScreenChanged sees changes made on any
                // terminal.
                _lastChangedTerminalId = new KeyValuePair<Guid, DateTime>(value.Entity.LastChangedTerminalId, DateTime.Now);

                if (value.Entity.LastChangedTerminalId != PluginContext.Operations.GetHostTerminal().Id)
                {
                    return;
                }

                // When Items is null the count comparison yields null, which is not equal to 0, so
                // that case passes this filter.
                if (value.Entity is IDeliveryOrder || value.Entity.Status == OrderStatus.Bill || value.Entity.Status == OrderStatus.Deleted || value.Entity.Status == OrderStatus.Closed || value.EventType == EntityEventType.Created || value.Entity.Items?.Where(item => !item.Deleted).Count() == 0)
                {
                    return;
                }

                UpdateCurrentOrder(value.Entity);
                SetProductsAndService();

                // Besides answering, this may re-key a storno order's cache entry to the new order
                // id or drop the entry when the general tariff was deleted.
                var isOrderWithGeneralTariffAndServie = IsOrderWithGeneralTariffAndServie(value.Entity);

                // CheckProductsCount is true only when the number of tariff products equals the
                // number of guests; general tariffs count only for general-tariff orders.
                if (!(isOrderWithGeneralTariffAndServie ? CheckProductsCount(value.Entity, isOrderWithGeneralTariffAndServie) : CheckProductsCount(value.Entity)))
                {
                    return;
                }

                // An existing rate service means the order is already set up, so no editing is
                // done.
                if (GetOrderServiceItem(value.Entity) != null)
                {
                    return;
                }

                if (isOrderWithGeneralTariffAndServie)
                {
                    PluginContext.Operations.TryEditCurrentOrder(x => EditOrderWithBaseTariff(x));
                    // Re-read so _currentOrder includes the service added by the edit.
                    UpdateCurrentOrder(value.Entity);

                    // Called for its side effect: with no live tariff product it logs and shows an
                    // error.
                    CheckTriggerProducts(value.Entity);

                    return;
                }

                // Default-tariff path: the first live default-tariff product supplies the tariff
                // whose ServiceArticle selects the service.
                var currentTariffProduct = GetTriggerServiceProduct(value.Entity);
                
                if (currentTariffProduct != null && DescriptionObserver.TryGetTariff(currentTariffProduct.Product, out Tariff tariff) &&  tariff != null)
                {
                    PluginContext.Operations.TryEditCurrentOrder(x => EditOrder(x, tariff));
                    CheckTriggerProducts(value.Entity);
                }
            }
            catch (EntityModifiedException)
            {
                // Logs both revisions to show that the order changed between reading and editing.
                var currentTerminalOrder = PluginContext.Operations.GetOrderById(_currentOrder.Id);
                PluginContext.Log.Warn($"Order {_currentOrder.Number} (id: {_currentOrder.Id}). The order did not have the current revision version ({_currentOrder.Revision}). Current revision: {currentTerminalOrder.Revision}");
            }
            catch (EntityAlreadyInUseException)
            {
                PluginContext.Log.Warn($"Order {_currentOrder.Number} (id: {_currentOrder.Id}). The order is currently being edited.");
            }
            catch (EntityNotFoundException)
            {
                PluginContext.Log.Warn($"Order {_currentOrder.Number} (id: {_currentOrder.Id}). The order was not found in iikoFront. Сheck that this order is in the current cafe session and has not been deleted.");
                // The missing order is forgotten so later handlers stop using it.
                _currentOrder = null;
            }
            catch (NotSupportedException)
            {
                PluginContext.Log.Warn($"Order {_currentOrder.Number} (id: {_currentOrder.Id}). Error when trying to change order.");
            }
            catch (ConstraintViolationException exc) when (exc.Message.Contains("is excluded from menu"))
            {
                // Only constraint violations whose message says the product is excluded from the
                // menu get this user message; others fall to the general handler.
                PluginContext.Operations.AddErrorMessage("Блюдо\\товар не включено в продажу в iikoRMS. Включите блюдо в продажу и попробуйте еще раз.", "Get.Front.Tariffing");
                PluginContext.Log.Error($"OnNext error:\n{exc}");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Got error in {nameof(OnNext)}:\n{ex}");
            }
        }

        /// <summary>
        /// True when the order has at least one live default- or general-tariff product; otherwise
        /// it logs and shows an error naming the first table.
        /// </summary>
        private bool CheckTriggerProducts(IOrder order)
        {
            var triggerProducts = order.Items?.OfType<IOrderProductItem>()?.Where(item => !item.Deleted && (DescriptionObserver.IsGeneralTariff(item) || DescriptionObserver.IsDefaultTariff(item)))?.ToList();

            if (triggerProducts != null && triggerProducts.Count > 0)
            {
                return true;
            }
            else
            {
                PluginContext.Log.Error($"Order {order.Number} (id: {order.Id}). Trigger product not found.");
                PluginContext.Operations.AddErrorMessage($"Стол {order.Tables.First().Number}. В заказе {order.Number} отсутвует позиция тарификации. Добавьте тариф в заказ.", "Get.Front.Tariffing");
                return false;
            }
        }

        /// <summary>
        /// Decides whether an order is handled as a general-tariff order: it needs a cache entry
        /// and a general-tariff product. A storno copy inherits the original order's cache entry,
        /// re-keyed to the new id. The lookup prefers a live general-tariff product and falls back
        /// to a deleted one; if only a deleted one exists, the cache entry is removed and the
        /// answer is false.
        /// </summary>
        private bool IsOrderWithGeneralTariffAndServie(IOrder order)
        {
            if (!CustomDataHandler.TryGet(order.Id, out CustomData externalData))
            {
                if (order.StornedOrderId == null)
                {
                    return false;
                }

                if (!CustomDataHandler.TryGet(order.StornedOrderId.Value, out externalData))
                {
                    return false;
                }
                else
                {
                    // Re-keys the entry so later lookups by the new order id find it.
                    externalData.OrderId = order.Id;
                    CustomDataHandler.AddOrUpdate(externalData);
                }
            }

            Tariff generalTariff = null;
            var generalTariffItem = order.Items?.OfType<IOrderProductItem>()?.FirstOrDefault(i => !i.Deleted && !string.IsNullOrEmpty(i.Product.DescriptionForeign) && DescriptionObserver.TryGetGeneralTariff(i.Product, out generalTariff)) ?? order.Items?.OfType<IOrderProductItem>()?.FirstOrDefault(i => !string.IsNullOrEmpty(i.Product.DescriptionForeign) && DescriptionObserver.TryGetGeneralTariff(i.Product, out generalTariff));

            if (generalTariffItem == null)
            {
                return false;
            }

            if (generalTariffItem.Deleted)
            {
                CustomDataHandler.Remove(externalData.OrderId);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets up the service of a general-tariff order and binds its id in the cache. Without the
        /// general tariff's own service: no other default tariffs adds the base service, exactly
        /// one adds that tariff's service and stores its id, more than one asks the user to remove
        /// extras. With the general service present, any default tariff is an error; otherwise the
        /// cache's ServiceId is pointed at the general service when it differs.
        /// </summary>
        void EditOrderWithBaseTariff((IOrder order, IOperationService operationService, IViewManager viewManager) tuple)
        {
            CustomDataHandler.TryGet(tuple.order.Id, out CustomData externalData);
            // The general tariff is read from the first general-tariff product in the order,
            // deleted or not.
            DescriptionObserver.TryGetGeneralTariff(tuple.order.Items.OfType<IOrderProductItem>().FirstOrDefault(i => DescriptionObserver.IsGeneralTariff(i)).Product, out Tariff generalTariff);

            if (externalData == null || generalTariff == null)
            {
                return;
            }

            var serviceItem = tuple.order.Items.OfType<IOrderServiceItem>()?.FirstOrDefault(i => !i.Deleted && i.Service.Number == generalTariff.ServiceArticle);

            var otherServiceItems = new List<IOrderServiceItem>(tuple.order.Items.OfType<IOrderServiceItem>()?.Where(i => !i.Deleted && i.Service.RateSchedule != null && i.Service.Number != generalTariff.ServiceArticle)?.ToList());

            var otherTariffs = new List<Tariff>();

            // Live default-tariff products whose tariff can be read; their count picks the branch
            // below.
            foreach (var otherTariffInOrder in tuple.order.Items?.OfType<IOrderProductItem>()?.Where(i => !i.Deleted && !string.IsNullOrEmpty(i.Product.DescriptionForeign) && DescriptionObserver.IsDefaultTariff(i))?.ToList()) 
            {
                if (DescriptionObserver.TryGetTariff(otherTariffInOrder.Product, out Tariff otherTariff))
                {
                    otherTariffs.Add(otherTariff);
                }
            }

            if (serviceItem == null)
            {
                if (otherTariffs.Count == 0)
                {
                    TryAddBaseService(tuple, generalTariff);
                    return;
                }
                else if (otherTariffs.Count == 1)
                {
                    TryAddService(tuple, otherTariffs.First().ServiceArticle);
                    
                    // Re-read so the newly added service item can be found and its id stored.
                    tuple.order = PluginContext.Operations.GetOrderById(tuple.order.Id);

                    // Keeps the previous ServiceId when the service cannot be found after the
                    // addition.
                    externalData.ServiceId = tuple.order.Items.OfType<IOrderServiceItem>().FirstOrDefault(i => i.Service.Number == otherTariffs.First().ServiceArticle)?.Id ?? externalData.ServiceId;
                    CustomDataHandler.AddOrUpdate(externalData);
                    return;
                }
                else if (otherTariffs.Count > 1)
                {
                    PluginContext.Operations.AddErrorMessage("Удалите лишние тарифы из заказа.", "Get.Front.Tariffing");
                    PluginContext.Log.Error("Other tariffs in order > 1.");
                    return;
                }
            }
            else if (serviceItem != null && otherTariffs.Count > 0)
            {
                PluginContext.Operations.AddErrorMessage("Удалите лишние тарифы из заказа, либо удалите базовый тариф.", "Get.Front.Tariffing");
                PluginContext.Log.Error("Delete base tariff or delete other tariffs.");
                return;
            }

            // Reached only with the general service present and no other tariffs, since every
            // branch with a null serviceItem returns earlier.
            if (externalData.ServiceId != serviceItem.Id)
            {
                externalData.ServiceId = serviceItem.Id;

                CustomDataHandler.AddOrUpdate(externalData);
            }
        }

        /// <summary>
        /// Adds the general tariff's service, matched by article among active services that have a
        /// rate schedule; without a match it logs and shows an error instead.
        /// </summary>
        void TryAddBaseService((IOrder order, IOperationService operationService, IViewManager viewManager) tuple, Tariff generalTariff)
        {
            var serviceProduct = _activeServices.FirstOrDefault(activeService => activeService.Number == generalTariff.ServiceArticle && activeService.RateSchedule != null);

            if (serviceProduct == null)
            {
                PluginContext.Log.Error($"Order {tuple.order.Number} (id: {tuple.order.Id}). Service not found in order.");
                PluginContext.Operations.AddErrorMessage("Услуга тарификации не найдена. Проверьте настройки тарифа в iikoOffice.", "Get.Front.Tariffing", TimeSpan.FromSeconds(30));
                return;
            }

            AddOrderServiceItem(tuple, serviceProduct);
        }

        /// <summary>
        /// Screen change handler. On the main terminal with a closed cafe session it only shows an
        /// error. Entering an order edit screen remembers that order; leaving it for any screen
        /// except payment, for a non-delivery order last changed on this terminal, runs the split,
        /// start and stop checks. If the order is still being edited, its id is queued in
        /// _notStartedServices so TryStartNotRunningServices can start the service later.
        /// </summary>
        public void OnScreenChanged(IScreen value)
        {
            try
            {
                if (!PluginContext.Operations.IsAllCafeSessionsOpen() && PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
                {
                    PluginContext.Log.Error("The cafe session is closed. To continue working, open the cafe session on the terminal.");
                    PluginContext.Operations.AddErrorMessage("Кассовая смена закрыта. Плагин тарификации не активен. Откройте кассовую смену.", "Get.Front.Tariffing", TimeSpan.FromSeconds(10));
                }
                else if (value is IOrderEditScreen)
                {
                    // Order edit screens expose their order through IScreenWithOrder.
                    var screenWithOrder = value as IScreenWithOrder;
                    _currentOrder = screenWithOrder.Order;
                }
                else if (_currentOrder != null && !(_currentOrder is IDeliveryOrder) && !(value is IOrderPayScreen) && _lastChangedTerminalId.Key == PluginContext.Operations.GetHostTerminal().Id)
                {
                    // Splitting comes first so each stop-product unit is its own item before the
                    // checks below read the order.
                    SplitOrderItemsAndUpdateCurrentOrder();
                    UpdateCurrentOrder();
                    SetProductsAndService();

                    // General-tariff orders not yet manual, or with a pending start or stop, are
                    // handled only by CheckStopServiceInOrder, and only once every item is
                    // printed; they skip CheckOrderAndStartService.
                    if (IsOrderWithGeneralTariffAndServie(_currentOrder) && CustomDataHandler.TryGet(_currentOrder.Id, out CustomData externalData))
                    {
                        if (!externalData.IsManuallyOrder || externalData.WaitingStart || externalData.WaitingStop)
                        {
                            if (_currentOrder.Items.All(x => x.PrintTime != null))
                            {
                                CheckStopServiceInOrder(_currentOrder.Id);
                            }

                            return;
                        }
                    }

                    // All other orders: first try to start the service, then apply any
                    // stop-product pause.
                    CheckOrderAndStartService();
                    CheckStopServiceInOrder(_currentOrder.Id);
                }
            }
            catch (EntityAlreadyInUseException) 
            {
                // The default Guid is Guid.Empty, so an empty result means the id is not queued
                // yet; this keeps duplicates out of the list.
                var notStartedOrder = _notStartedServices.FirstOrDefault(orderId => orderId == _currentOrder.Id);
                if (notStartedOrder == Guid.Empty)
                {
                    _notStartedServices.Add(_currentOrder.Id);
                }
                PluginContext.Log.Error($"At the moment the order is in the editing stage. The service will be launched later.");
                PluginContext.Operations.AddErrorMessage($"Стол {_currentOrder.Tables.First().Number}. Заказ {_currentOrder.Number} сейчас редактиурется. Услуга будет запущена позже.", "Get.Front.Tariffing", TimeSpan.FromSeconds(30));
            }
            catch (EntityNotFoundException)
            {
                PluginContext.Log.Error($"Order {_currentOrder.Number} (id: {_currentOrder.Id}) was not found in iikoFront. Сheck that this order is in the current cafe session and has not been deleted.");
                _currentOrder = null;
            }
            catch (NotSupportedException)
            {
                PluginContext.Log.Error($"Order {_currentOrder.Number} (id: {_currentOrder.Id}). Current screen doesn't support this operation.");
            }
            catch (OperationCanceledException)
            {
                PluginContext.Log.Error($"Order {_currentOrder.Number} (id: {_currentOrder.Id}). The operation was cancelled.");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{ex}");
            }
        }

        /// <summary>
        /// Retries starting services for queued order ids. It loops over a copy because entries are
        /// removed while looping. Orders no longer New, or not found, leave the queue; otherwise
        /// the first live service item is started if idle, a fresh cache entry without stop
        /// products is stored and the id is dequeued. An order without a service item ends in
        /// NullReferenceException and is dequeued with an error, an order still being edited stays
        /// queued, and NotSupportedException ends the whole pass.
        /// </summary>
        public static void TryStartNotRunningServices()
        {
            var bufferOrdersIdsList = new List<Guid>();
            IOrderServiceItem serviceItem = null;
            IOrder updatedOrder = null;
            
            _notStartedServices.ForEach(ordId => bufferOrdersIdsList.Add(ordId));

            foreach (var ordId in bufferOrdersIdsList)
            {
                try
                {
                    updatedOrder = PluginContext.Operations.TryGetOrderById(ordId);

                    // A missing order gives a null status, which also counts as not New.
                    if (updatedOrder?.Status != OrderStatus.New)
                    {
                        _notStartedServices.Remove(ordId);
                        continue;
                    }

                    serviceItem = updatedOrder.Items.OfType<IOrderServiceItem>().FirstOrDefault(i => !i.Deleted);

                    if (!serviceItem.IsStarted)
                    {
                        PluginContext.Operations.StartService(updatedOrder, serviceItem, TariffingPlugin.Credentials);

                        updatedOrder = PluginContext.Operations.GetOrderById(updatedOrder.Id);

                        PluginContext.Log.Warn($"Order {updatedOrder.Number} (id: {updatedOrder.Id}). Service '{serviceItem.Service.Name}' (id: {serviceItem.Service.Id}, article: {serviceItem.Service.Number}) started successfully.");

                        PluginContext.Operations.AddNotificationMessage($"Стол {updatedOrder.Tables.First().Number}. Услуга '{serviceItem.Service.Name}' успешно запущена. Заказ №{updatedOrder.Number}.", "Get.Front.Tariffing", TimeSpan.FromSeconds(10));
                    }

                    // The cache entry is rewritten even when the service was already running,
                    // recording this terminal as the last changer.
                    CustomDataHandler.AddOrUpdate(new CustomData(updatedOrder.Id, serviceItem.Id, PluginContext.Operations.GetHostTerminal().Id, new List<StopProduct>()));
                    _notStartedServices.RemoveAll(ordId => ordId == updatedOrder.Id);
                }
                catch (EntityAlreadyInUseException)
                {
                    PluginContext.Log.Error($"Order {updatedOrder.Number} (id: {updatedOrder.Id}). At the moment the order is in the editing stage. The service will be launched later.");
                    PluginContext.Operations.AddErrorMessage($"Стол {updatedOrder.Tables.First().Number}. Не удается запустить услугу в заказе {updatedOrder.Number}. Выйдете из заказа, чтобы услуга была запущена, либо запустите ее вручную.", "Get.Front.Tariffing", TimeSpan.FromSeconds(30));
                }
                catch (NullReferenceException ex)
                {
                    _notStartedServices.RemoveAll(orderId => orderId == updatedOrder.Id);
                    PluginContext.Log.Error($"Order {updatedOrder.Number} (id: {updatedOrder.Id}). Service not found. The order will be removed from the list of orders with unstarted services.\n{ex}");
                    PluginContext.Operations.AddErrorMessage($"Стол {updatedOrder.Tables.First().Number}. В заказе {updatedOrder.Number} отсутвует услуга. Добавьте услугу в заказ.", "Get.Front.Tariffing", TimeSpan.FromSeconds(30));
                }
                catch (NotSupportedException)
                {
                    PluginContext.Log.Error($"Order {updatedOrder.Number} (id: {updatedOrder.Id}). Current screen doesn't support this operation.");
                    return;
                }
                catch (OperationCanceledException)
                {
                    PluginContext.Log.Error($"Order {updatedOrder.Number} (id: {updatedOrder.Id}). The operation was cancelled.");
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"{ex}");
                }
            }
        }

        /// <summary>
        /// Default-tariff setup inside an edit callback: names the first guest after the table,
        /// adding one when needed, adds the tariff's service and binds its id in the cache. The
        /// order is re-read from the operation service after each step so the next step sees its
        /// result.
        /// </summary>
        private void EditOrder((IOrder order, IOperationService operationService, IViewManager viewManager) tuple, Tariff tariff)
        {
            tuple.order = tuple.operationService.GetOrderById(tuple.order.Id);
            
            PluginContext.Log.Info($"Order {tuple.order.Number} (id: {tuple.order.Id}). Let's start editing the order...");

            RenameOrderGuest(tuple);
            
            tuple.order = tuple.operationService.GetOrderById(tuple.order.Id);

            TryAddService(tuple, tariff.ServiceArticle);

            PluginContext.Log.Info($"Order {tuple.order.Number} (id: {tuple.order.Id}) has been successfully modified.");

            tuple.order = tuple.operationService.GetOrderById(tuple.order.Id);

            UpdateExternalDataAfterChanges(tuple, tariff);
        }

        /// <summary>
        /// Points the cache's ServiceId at the order's rate service, a started one preferred, when
        /// it differs; orders without a cache entry or service are left alone.
        /// </summary>
        private void UpdateExternalDataAfterChanges((IOrder order, IOperationService operationService, IViewManager viewManager) tuple, Tariff tariff)
        {
            if (!CustomDataHandler.TryGet(tuple.order.Id, out CustomData externalData) || externalData == null)
            {
                return;
            }

            var serviceInOrder = GetOrderServiceItem(tuple.order);

            if (serviceInOrder == null || serviceInOrder.Id == externalData.ServiceId)
            {
                return;
            }

            externalData.ServiceId = serviceInOrder.Id;

            CustomDataHandler.AddOrUpdate(externalData);
        }

        /// <summary>
        /// Makes the first guest's name equal to the first table's number, which
        /// CheckStopServiceInOrder later compares against each stop product's guest.
        /// </summary>
        private void RenameOrderGuest((IOrder order, IOperationService operationService, IViewManager viewManager) tuple)
        {
            var orderGuest = AddAndGetGuest(tuple);

            var tableNumber = GetTableNumber(tuple.order.Tables);

            if (orderGuest.Name == tableNumber)
            {
                return;
            }

            tuple.operationService.RenameOrderGuest(orderGuest.Id, tableNumber, tuple.order, TariffingPlugin.Credentials);

            PluginContext.Log.Info($"Order {tuple.order.Number} (id: {tuple.order.Id}). Order guest has been successfully modified.");
        }

        /// <summary>
        /// Returns the first guest, adding one named after the table when the order has none.
        /// </summary>
        private IOrderGuestItem AddAndGetGuest((IOrder order, IOperationService operationService, IViewManager viewManager) tuple)
        {
            IOrderGuestItem orderGuest;

            if (tuple.order.Guests.Count == 0)
            {
                orderGuest = tuple.operationService.AddOrderGuest(GetTableNumber(tuple.order.Tables), tuple.order, TariffingPlugin.Credentials);

                PluginContext.Log.Info($"Order {tuple.order.Number} (id: {tuple.order.Id}). Guest has been successfully added to order.");
            }
            else
            {
                orderGuest = tuple.order.Guests.First();

                PluginContext.Log.Info($"Order {tuple.order.Number} (id: {tuple.order.Id}). The guest is already in the order.");
            }

            return orderGuest;
        }

        /// <summary>
        /// Adds the active service with the given article unless the order lacks a tariff product,
        /// no active service with that article has a rate schedule, or a service item with that
        /// article is already in the order, deleted or not.
        /// </summary>
        public void TryAddService((IOrder order, IOperationService operationService, IViewManager viewManager) tuple, string serviceArticle)
        {
            if (!CheckTriggerProducts(tuple.order))
            {
                return;
            }

            var serviceProduct = _activeServices.FirstOrDefault(activeService => serviceArticle == activeService.Number && activeService.RateSchedule != null);
            var serviceIsAlreadyExistInOrder = tuple.order.Items.OfType<IOrderServiceItem>().FirstOrDefault(s => s.Service.Number == serviceArticle) != null;

            if (serviceProduct == null)
            {
                PluginContext.Log.Error($"Order {tuple.order.Number} (id: {tuple.order.Id}). Service not found in order.");
                PluginContext.Operations.AddErrorMessage("Услуга тарификации не найдена. Проверьте настройки тарифа в iikoOffice.", "Get.Front.Tariffing", TimeSpan.FromSeconds(30));
                return;
            } 
            else if (serviceIsAlreadyExistInOrder)
            {
                PluginContext.Log.Info($"Order {tuple.order.Number} (id: {tuple.order.Id}). Service '{serviceProduct.Name}' already exist in order.");
                return;
            }
            
            AddOrderServiceItem(tuple, serviceProduct);
        }

        private void AddOrderServiceItem((IOrder order, IOperationService operationService, IViewManager viewManager) tuple, IProduct serviceProduct)
        {
            // The service is attached to the first guest, so the order needs at least one guest.
            tuple.operationService.AddOrderServiceItem(serviceProduct, tuple.order, tuple.order.Guests.First(), TariffingPlugin.Credentials);

            PluginContext.Log.Info($"Order {tuple.order.Number} (id: {tuple.order.Id}). Service '{serviceProduct.Name}' (id: {serviceProduct.Id}, article: {serviceProduct.Number}) was successfully added to order.");
            PluginContext.Operations.AddNotificationMessage($"В заказ {tuple.order.Number} успешно добавлена услуга тарификации", "Get.Front.Tariffing", TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// Turns every live stop product with Amount above 1 into single-unit items by splitting
        /// one unit off at a time: Amount 3 runs the loop for i = 3 and 2, two splits, leaving
        /// three items of 1. Each product gets its own edit session, submitted with the plugin's
        /// credentials, and _currentOrder is re-read after each submit.
        /// </summary>
        private void SplitOrderItemsAndUpdateCurrentOrder()
        {
            var currentTerminalOrder = PluginContext.Operations.GetOrderById(_currentOrder.Id);

            var productsInOrder = currentTerminalOrder.Items?.OfType<IOrderProductItem>()?.ToList()
                                                   .Where(item => !string.IsNullOrEmpty(item.Product.DescriptionForeign) && item.Product.DescriptionForeign.Contains("countMinutes") && item.Amount > 1 && !item.Deleted).ToList();

            foreach (var stopProduct in new List<IOrderProductItem>(productsInOrder))
            {
                // Re-read before each product so the edit session works on the order after the
                // previous split.
                currentTerminalOrder = PluginContext.Operations.TryGetOrderById(currentTerminalOrder.Id);

                var editSession = PluginContext.Operations.CreateEditSession();

                PluginContext.Log.Info($"Order {currentTerminalOrder.Number} (id: {currentTerminalOrder.Id}). Split operations for order.");

                for (decimal i = stopProduct.Amount; i > 1; i--)
                {
                    editSession.SplitOrderCookingItem(1, currentTerminalOrder, stopProduct);
                }

                PluginContext.Operations.SubmitChanges(editSession, TariffingPlugin.Credentials);

                UpdateCurrentOrder();
            }
        }

        /// <summary>
        /// Starts the current order's service when the order is ready: tariff products and a
        /// service present, every live item printed, and no running pause in the cache. A non-New
        /// order is skipped with a warning only on the first call; see
        /// _orderCheckedAfterStatusChange.
        /// </summary>
        public void CheckOrderAndStartService()
        {
            if (_currentOrder.Status != OrderStatus.New && !_orderCheckedAfterStatusChange)
            {
                PluginContext.Log.Warn($"Order {_currentOrder.Number} (id: {_currentOrder.Id}) will not be edited, since it is in status: {_currentOrder.Status}.");
                _orderCheckedAfterStatusChange = true;
                return;
            }

            if (_serviceProducts == null || _serviceProducts.Count == 0)
            {
                if (_service == null && _currentOrder.Status != OrderStatus.New)
                {
                    PluginContext.Log.Warn($"Order {_currentOrder.Number} (id: {_currentOrder.Id}) will not be edited, since it is in status: {_currentOrder.Status}.");
                    return;
                }
            }

            if (_serviceProducts == null || _serviceProducts.Count == 0 || _service == null)
            {
                PluginContext.Log.Error($"Order {_currentOrder.Number} (id: {_currentOrder.Id}) has no items.");
                PluginContext.Operations.AddErrorMessage($"Стол {_currentOrder.Tables.First().Number}.В заказе {_currentOrder.Number} отсутствуют позиции.", "Get.Front.Tariffing", TimeSpan.FromSeconds(30));
                return;
            }

            // Same all-printed rule as CheckStopServiceInOrder: every non-deleted item needs a
            // print time.
            if (_currentOrder.Items.Where(i => !i.Deleted && i.PrintTime.HasValue).Count() != _currentOrder.Items.Where(i => !i.Deleted).Count())
            {
                PluginContext.Log.Warn($"Order {_currentOrder.Number} (id: {_currentOrder.Id}). The service will not be launched because not all items are printed.");
                return;
            }

            // A cache entry with IsStopped set means a stop-product pause is running, so starting
            // is left to CheckStopServiceInOrder.
            if (!CustomDataHandler.TryGet(_currentOrder.Id, out CustomData externalData) || externalData == null || !externalData.IsStopped)
            {
                StartService();

                _orderCheckedAfterStatusChange = false;
            }
        }

        /// <summary>
        /// Starts _service on _currentOrder and records a new cache entry. It refuses when an idle
        /// service was printed more than 60 seconds ago, and starts an idle service only when the
        /// order has no cache entry yet or is queued in _notStartedServices; a running service is
        /// just logged.
        /// </summary>
        private void StartService()
        {
            PluginContext.Log.Info($"Order {_currentOrder.Number} (id: {_currentOrder.Id}). Let's try to start the service in order...");

            if (_service == null)
            {
                PluginContext.Log.Error($"The order {_currentOrder.Number} (id: {_currentOrder.Id}) does not have a service.");
                PluginContext.Operations.AddErrorMessage($"Стол  {_currentOrder.Tables.First().Number}. В заказе {_currentOrder.Number} отсутвует услуга. Добавьте услугу в заказ.", "Get.Front.Tariffing", TimeSpan.FromSeconds(30));
                return;
            }

            if (_servicePrintedLongAgo && !_service.IsStarted)
            {
                PluginContext.Log.Warn($"The service '{_service.Service.Name}' (id: {_service.Service.Id}, article: {_service.Service.Number}) was printed more than a minute ago. There will be no check to start the service. Order {_currentOrder.Number} (id: {_currentOrder.Id}).");
                PluginContext.Operations.AddWarningMessage($"Стол {_currentOrder.Tables.First().Number}. Услуга '{_service.Service.Name}' (заказ № {_currentOrder.Number}) была отпечатана больше {_minSecAfterPrint} секунд назад. Проверка на старт услуги не будет произведена.", "Get.Front.Tariffing", TimeSpan.FromSeconds(20));
                return;
            }

            if (!_service.IsStarted && (!CustomDataHandler.ContainsExternalDataByOrderId(_currentOrder.Id) || _notStartedServices.Contains(_currentOrder.Id)))
            {
                PluginContext.Operations.StartService(_currentOrder, _service, TariffingPlugin.Credentials);

                UpdateCurrentOrder(_currentOrder);

                // New entry with empty stop products and this terminal as last changer; the order
                // id also leaves the retry queue.
                CustomDataHandler.AddOrUpdate(new CustomData(_currentOrder.Id, _service.Id, PluginContext.Operations.GetHostTerminal().Id, new List<StopProduct>()));
                _notStartedServices.RemoveAll(ordId => ordId == _currentOrder.Id);


                PluginContext.Log.Warn($"Order {_currentOrder.Number} (id: {_currentOrder.Id}). Service '{_service.Service.Name}' (id: {_service.Service.Id}, article: {_service.Service.Number}) started successfully.");

                PluginContext.Operations.AddNotificationMessage($"Стол {_currentOrder.Tables.First().Number}. Услуга '{_service.Service.Name}' успешно запущена. Заказ {_currentOrder.Number}.", "Get.Front.Tariffing", TimeSpan.FromSeconds(10));
            }
            else if (_service.IsStarted)
            {
                PluginContext.Log.Warn($"Order {_currentOrder.Number} (id: {_currentOrder.Id}). Service '{_service.Service.Name}' (id: {_service.Service.Id}, article: {_service.Service.Number}) is already running.");
            }
        }

        /// <summary>
        /// Counts live tariff products, default only or default plus general when
        /// addedGeneralTariff is set, and returns true only when the count equals the guest count.
        /// Example: 2 guests with 2 tariff products pass, 3 products warn about extras and fail, 0
        /// warn about a missing tariff. A null item list gives a null count and false. Messages
        /// appear only when this terminal made the last change.
        /// </summary>
        private bool CheckProductsCount(IOrder order, bool addedGeneralTariff = false)
        {
            int? productsInOrderCounts;
            bool isOrderChangedOnHostTerminal;

            if (!addedGeneralTariff)
            {
                productsInOrderCounts = order.Items?.OfType<IOrderProductItem>()?.Where(item => !item.Deleted && DescriptionObserver.IsDefaultTariff(item))?.Count();
            }
            else
            {
                productsInOrderCounts = order.Items?.OfType<IOrderProductItem>()?.Where(item => !item.Deleted && (DescriptionObserver.IsDefaultTariff(item) || DescriptionObserver.IsGeneralTariff(item)))?.Count();
            }

            isOrderChangedOnHostTerminal = PluginContext.Operations.GetHostTerminal().Id == order.LastChangedTerminalId;

            if (isOrderChangedOnHostTerminal && (productsInOrderCounts == null || productsInOrderCounts == 0))
            {
                PluginContext.Operations.AddErrorMessage($"Стол {order.Tables.First().Number}. В заказе {order.Number} отсутствует тариф. Добавьте тариф в заказ.", "Get.Front.Tariffing", TimeSpan.FromSeconds(30));
                PluginContext.Log.Error($"Order {order.Number} (id: {order.Id}). On table {order.Tables.First().Number} added {_serviceProducts.Count} tariffs. Add a tariff to order.");
            }

            if (isOrderChangedOnHostTerminal && productsInOrderCounts > order.Guests.Count)
            {
                PluginContext.Operations.AddErrorMessage($"Стол {order.Tables.First().Number}. В заказе {order.Number} добавлено {_serviceProducts.Count} тарифа. Удалите лишние тарифы из заказа.", "Get.Front.Tariffing", TimeSpan.FromSeconds(30));
                PluginContext.Log.Error($"Order {order.Number} (id: {order.Id}). On table {order.Tables.First().Number} added {_serviceProducts.Count} tariffs. Remove excess tariffs per order.");
            }

            return productsInOrderCounts == order.Guests.Count;
        }

        /// <summary>
        /// Derives _serviceProducts and _service from _currentOrder; call UpdateCurrentOrder first
        /// so both come from the same fresh snapshot.
        /// </summary>
        public void SetProductsAndService()
        {
            _serviceProducts = _currentOrder?.Items?.OfType<IOrderProductItem>()
                .Where(item => !item.Deleted && (DescriptionObserver.IsDefaultTariff(item) || DescriptionObserver.IsGeneralTariff(item)))
                .ToList();

            _service = _currentOrder?.Items?.OfType<IOrderServiceItem>().FirstOrDefault(service => !service.Deleted && service.RateSchedule != null && service.IsStarted) ?? _currentOrder?.Items?.OfType<IOrderServiceItem>().FirstOrDefault(service => !service.Deleted && service.RateSchedule != null);
        }

        /// <summary>
        /// Runs after a service cheque prints and switches an order's cache entry to manual mode
        /// once. It tracks the cached service if still live, otherwise another live rate-schedule
        /// service. Without stop products it sets CountMinutes to 1 and WaitingStart, so the
        /// service is expected to start within a minute; with stop products both stay 0 and false
        /// until CheckStopServiceInOrder computes the pause. Errors are logged with the inner
        /// exception when there is one.
        /// </summary>
        public void UpdateOrderDataWithGeneralTariff((IOrder order, IOperationService operationService, IViewManager viewManager) tuple)
        {
            try
            {
                if (!PluginContext.Operations.IsAllCafeSessionsOpen() && PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
                {
                    PluginContext.Log.Error("The cafe session is closed. To continue working, open the cafe session on the terminal.");
                    tuple.viewManager.ShowOkPopup("Get.Front.Tariffing", "Кассовая смена закрыта. Плагин тарификации не активен. Откройте кассовую смену и распечатайте сервисный чек повторно.");
                    return;
                }

                if (!CustomDataHandler.TryGet(tuple.order.Id, out CustomData externalData) || externalData.IsManuallyOrder)
                {
                    return;
                }

                // Another live rate-schedule service than the cached one, used when the cached
                // service is gone.
                var serviceItem = tuple.order.Items.OfType<IOrderServiceItem>()
                                                  .Where(s => !s.Deleted && s.Service.RateSchedule != null && s.Id != externalData.ServiceId).FirstOrDefault();

                var currentServiceItem = tuple.order.Items.OfType<IOrderServiceItem>()
                                                  .Where(s => !s.Deleted && s.Id == externalData.ServiceId).FirstOrDefault();

                // With neither service present the user is told to add one and the entry is left
                // unchanged.
                if (serviceItem == null && currentServiceItem == null)
                {
                    PluginContext.Log.Error($"Order {tuple.order.Number} (id: {tuple.order.Id}). Service not found to the order. Add tariff to order and try again.");
                    tuple.viewManager.ShowOkPopup("Get.Front.Tariffing", "В заказе отсутвует услуга. Добавьте необходимое блюдо-услугу и попробуйте еще раз.");
                    return;
                }
                else if (serviceItem != null && currentServiceItem == null)
                {
                    externalData.ServiceId = serviceItem.Id;
                }

                var countOfStopProductsInOrder = 0;

                foreach (var item in tuple.order.Items.OfType<IOrderProductItem>())
                {
                    if (!string.IsNullOrEmpty(item.Product.DescriptionForeign) && DescriptionObserver.TryGetStopProducts(item, out _))
                    {
                        countOfStopProductsInOrder++;
                    }
                }

                // Example: no stop products gives CountMinutes 1 and WaitingStart true; two stop
                // products give 0 and false.
                externalData.CountMinutes = countOfStopProductsInOrder == 0 ? 1 : 0;
                externalData.WaitingStart = countOfStopProductsInOrder == 0;
                externalData.LastChangedTerminalId = PluginContext.Operations.GetHostTerminal().Id;
                externalData.IsManuallyOrder = true;

                if (countOfStopProductsInOrder == 0)
                {
                    PluginContext.Operations.AddNotificationMessage($"Услуга '{(serviceItem != null && currentServiceItem == null ? serviceItem.Service.Name : currentServiceItem.Service.Name)}' будет запущена в течение {externalData.CountMinutes} минуты. Заказ {tuple.order.Number}.", "Get.Front.Tariffing", TimeSpan.FromSeconds(30));
                }

                if (Settings.Default.AdvancedLogging)
                {
                    PluginContext.Log.Info($"Stop product count: {countOfStopProductsInOrder}. Waiting start: {externalData.WaitingStart}");
                }

                CustomDataHandler.AddOrUpdate(externalData);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Got error in TryStartServiceWithGeneralTariff. Order {tuple.order.Number} (id: {tuple.order.Id})", ex.InnerException ?? ex);
            }
        }

        /// <summary>
        /// For each live product whose tariff has a renewal article, finds that guest's service
        /// with the tariff's service article, sums its elapsed periods, and converts time beyond
        /// the minimum duration into whole renewal units of Settings.Default.PeriodFromMinute
        /// minutes, rounded up. Only the shortfall against renewal products already on that guest
        /// is returned.
        /// </summary>
        private List<RenewalProductForAdd> GetRenewalProductsForAdd(IOrder order, List<IOrderServiceItem> serviceItems)
        {
            var result = new List<RenewalProductForAdd>();
            var productsInOrder = order.Items?.OfType<IOrderProductItem>()?.Where(i => !i.Deleted)?.ToList() ?? new List<IOrderProductItem>();

            foreach (var item in productsInOrder)
            {
                if (DescriptionObserver.TryGetTariff(item.Product, out Tariff tariff) || DescriptionObserver.TryGetGeneralTariff(item.Product, out tariff))
                {
                    if (!string.IsNullOrEmpty(tariff?.RenewalArticle))
                    {
                        // The service must belong to the same guest as the tariff product, so each
                        // guest is renewed separately.
                        var serviceItem = serviceItems.FirstOrDefault(s => s.Service.Number == tariff.ServiceArticle && s.Guest.Id == item.Guest.Id);

                        if (serviceItem == null)
                        {
                            continue;
                        }

                        var renewalArticle = tariff.RenewalArticle;

                        // Sum of ElapsedTime over all periods of the service.
                        var currentTime = TimeSpan.FromSeconds(0);

                        foreach (var elapsedTime in serviceItem.Periods.Select(t => t.ElapsedTime))
                        {
                            currentTime += elapsedTime;
                        }

                        var minimumDuration = serviceItem.RateSchedule.MinimumDuration;
                        var isPlus = currentTime > minimumDuration.Value && currentTime.TotalMinutes - minimumDuration.Value.TotalMinutes > 0;
                        // Example with PeriodFromMinute 30: 95 minutes over a 60-minute minimum
                        // give 35 / 30, about 1.17, rounded up to 2; exactly 120 minutes give 60 /
                        // 30 = 2; 60 minutes or less give 0.
                        var actualCount = isPlus ? (currentTime.TotalMinutes - minimumDuration.Value.TotalMinutes) / Settings.Default.PeriodFromMinute : 0;
                        var amount = actualCount - (int)actualCount > 0 ? (int)actualCount + 1 : (int)actualCount;

                        if (Settings.Default.AdvancedLogging)
                        {
                            PluginContext.Log.Warn($"ElapsedTime Sum: {currentTime}");
                            PluginContext.Log.Warn("MinimumDuration: " + (minimumDuration?.ToString() ?? "0"));
                            PluginContext.Log.Warn($"IsPlus (period): {isPlus}");
                            PluginContext.Log.Warn($"Actual Count: {actualCount}");
                            PluginContext.Log.Warn($"Amount: {amount}");
                        }

                        if (amount > 0)
                        {
                            var renewalInOrder = order.Items?.OfType<IOrderProductItem>()?.Where(i => i.Guest.Id == item.Guest.Id && !i.Deleted && i.Product.Number == renewalArticle)?.ToList() ?? new List<IOrderProductItem>();
                            // Product for the renewal line: the one already on this guest, else
                            // the active product with the renewal article; failing both, the
                            // exception reaches the caller's handler and cancels the pre-bill.
                            var renewalInOrderProduct = renewalInOrder.FirstOrDefault()?.Product ?? PluginContext.Operations.GetActiveProducts().FirstOrDefault(i => i.Number == renewalArticle) ?? throw new Exception($"Product with article {renewalArticle} not found.");
                            var currentAmount = (int)renewalInOrder.Sum(c => c.Amount);
                            var actualAmount = amount - currentAmount;

                            // Example: amount 2 with 1 renewal unit already on the guest adds 1;
                            // with 2 or more nothing is added.
                            if (currentAmount < amount)
                            {
                                if (Settings.Default.AdvancedLogging)
                                {
                                    PluginContext.Log.Warn($"CurrentAmount: {currentAmount}");
                                }
                                result.Add(new RenewalProductForAdd(item.Guest, renewalInOrderProduct, actualAmount));
                            }
                        }
                    }
                }

            }

            return result;
        }

        /// <summary>
        /// Replaces the shared _activeServices list with the active products of type Service; on
        /// failure the previous list stays and the error is logged.
        /// </summary>
        public static void UpdateServices()
        {
            try
            {
                _activeServices = PluginContext.Operations.GetActiveProducts()
                .Where(product => product.Type == ProductType.Service).ToList();
            }
            catch (System.Runtime.Remoting.RemotingException remEx)
            {
                PluginContext.Log.Error("Failed geting services from iikoFront.\n" + (remEx.InnerException?.Message ?? remEx.Message));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Failed geting services from iikoFront. Unknow error:\n{ex}");
            }
        }

        /// <summary>
        /// Both overloads replace _currentOrder with a fresh read; the parameterless one needs
        /// _currentOrder already set.
        /// </summary>
        public void UpdateCurrentOrder(IOrder order)
        {
            _currentOrder = PluginContext.Operations.GetOrderById(order.Id);
        }

        public void UpdateCurrentOrder()
        {
            _currentOrder = PluginContext.Operations.GetOrderById(_currentOrder.Id);
        }

        /// <summary>
        /// Uses the first table only, so an order without tables throws here.
        /// </summary>
        private string GetTableNumber(IReadOnlyList<ITable> tables)
        {
            return tables.First().Number.ToString();
        }

        /// <summary>
        /// Same selection rule as _service in SetProductsAndService, applied to any order.
        /// </summary>
        private IOrderServiceItem GetOrderServiceItem(IOrder order)
        {
            return order.Items?.OfType<IOrderServiceItem>()?.FirstOrDefault(service => !service.Deleted && service.RateSchedule != null && service.IsStarted) ?? order.Items?.OfType<IOrderServiceItem>()?.FirstOrDefault(service => !service.Deleted && service.RateSchedule != null);
        }

        /// <summary>
        /// By default finds the first live default-tariff product; with returnGeneralTariff it
        /// finds a general-tariff product instead.
        /// </summary>
        private IOrderProductItem GetTriggerServiceProduct(IOrder entity, bool returnGeneralTariff = false)
        {
            return !returnGeneralTariff ? entity.Items?.OfType<IOrderProductItem>()?.FirstOrDefault(item => !item.Deleted && DescriptionObserver.IsDefaultTariff(item)) : entity.Items?.OfType<IOrderProductItem>()?.FirstOrDefault(item => !item.Deleted && DescriptionObserver.IsGeneralTariff(item));
        }

        /// <summary>
        /// Static so the BeforeDeleteOrder handler and OnNext share the list.
        /// </summary>
        public static void AddToDeletedOrdersList(Guid orderId)
        {
            _deletedOrders.Add(orderId);
        }

        /// <summary>
        /// IObserver member; logs the error together with the current order's number and id.
        /// </summary>
        public void OnError(Exception error)
        {
            PluginContext.Log.Error($"Error try edit order {_currentOrder.Number} (id: {_currentOrder.Id}:\n{error}");
        }

        public void OnCompleted()
        {
        }

        /// <summary>
        /// Detaches every subscription made in the constructor.
        /// </summary>
        public void Dispose()
        {
            _subs?.Dispose();
        }

        /// <summary>
        /// Initialised once, when the type is first used, from the active products; refreshed by
        /// UpdateServices.
        /// </summary>
        private static IReadOnlyList<IProduct> _activeServices = PluginContext.Operations.GetActiveProducts()
                .Where(product => product.Type == ProductType.Service).ToList();

        /// <summary>
        /// Order ids whose service could not be started while the order was being edited; shared by
        /// OnScreenChanged, StartService and TryStartNotRunningServices.
        /// </summary>
        private static List<Guid> _notStartedServices = new List<Guid>();

        /// <summary>
        /// Nullable element type so StornedOrderId can be looked up directly; plain Guid ids
        /// convert implicitly.
        /// </summary>
        private static readonly List<Guid?> _deletedOrders = new List<Guid?>();

        /// <summary>
        /// Grace period in seconds after a service is printed during which StartService still
        /// starts it.
        /// </summary>
        private static readonly int _minSecAfterPrint = 60;
    }
}
