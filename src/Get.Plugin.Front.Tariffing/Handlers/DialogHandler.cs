/*
 * Lets staff create an order by scanning a guest's bracelet in an input dialog. SearchClient wraps
 * ScanBrasletDialog so any exception is logged and not passed to the caller. The dialog's Track2
 * text goes unchanged to OrderHandler.TryCreateOrder. The outcome is shown in a popup and, on
 * success, also as a 30-second notification.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;
using System;
using System.Reactive.Disposables;

namespace Get.Plugin.Front.Tariffing.Handlers
{
    internal class DialogHandler : IDisposable
    {
        private readonly CompositeDisposable _subs;

        public DialogHandler()
        {
        }

        public static void SearchClient((IViewManager viewManager, IReceiptPrinter receiptPrinter) tuple)
        {
            try
            {
                ScanBrasletDialog(tuple);
            }
            catch (Exception ex)
            {
                if (Properties.Settings.Default.AdvancedLogging)
                {
                    PluginContext.Log.Error($"Got error in SearchClient.", ex.InnerException ?? ex);
                }
                else
                {
                    PluginContext.Log.Error($"Got error in SearchClient.\n{ex.InnerException?.Message ?? ex.Message}");
                }
            }
        }

        private static void ScanBrasletDialog((IViewManager viewManager, IReceiptPrinter receiptPrinter) tuple)
        {
            var settings = new ExtendedInputDialogSettings
            {
                EnableCardSlider = true,
                TabTitleBarcode = "Отсканируйте браслет гостя",
            };

            // Cancelling, a result that is not card input, or an empty track all return here
            // quietly, with no order and no message.
            if (tuple.viewManager.ShowExtendedInputDialog("Get.Front.Tariffing", "Сканирование браслета", settings) is not CardInputDialogResult dialogResult || string.IsNullOrEmpty(dialogResult.Track2))
            {
                return;
            }

            // The pipes around the value make leading or trailing whitespace visible in the log.
            PluginContext.Log.Info($"Pure card - |{dialogResult.Track2}|");

            if (Properties.Settings.Default.AdvancedLogging)
            {
                // Ignoring reference loops keeps serialization from throwing on a cyclic dialog
                // result; null members are left out of the log.
                PluginContext.Log.Info(JsonConvert.SerializeObject(dialogResult, new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    Formatting = Formatting.Indented,
                }) ?? "");
            }

            IOrder order = OrderHandler.TryCreateOrder(dialogResult.Track2);

            if (order is null)
            {
                tuple.viewManager.ShowOkPopup("Get.Front.Tariffing", $"Не удалось создать заказ после сканирования браслета.");
                PluginContext.Log.Error($"Failed create order by braslet scan.");
                return;
            }

            PluginContext.Log.Info($"Order {order.Number} (id: {order.Id}). Order successfully created.");
            tuple.viewManager.ShowOkPopup("Get.Front.Tariffing", $"Заказ успешно создан и добавлена услуга тарификации с базовыми товарами. Номер заказа: {order.Number}");
            PluginContext.Operations.AddNotificationMessage($"Заказ успешно создан и добавлена услуга тарификации с базовыми товарами. Номер заказа: {order.Number}", "Get.Front.Tariffing", TimeSpan.FromSeconds(30));
        }

        public void Dispose()
        {
            _subs?.Dispose();
        }
    }
}
