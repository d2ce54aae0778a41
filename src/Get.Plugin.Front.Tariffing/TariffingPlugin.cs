/*
 * Starts the plugin by authenticating with the configured employee pin, then creates the
 * components listed below plus a plugins-menu button, and holds them all in one
 * CompositeDisposable so that Dispose releases them together. Each known start-up failure gets its
 * own log entry and on-screen message. The pin, renewal-product and unknown-error cases also shut
 * the plugin down.
 */
using System;
using System.Reactive.Disposables;
using Get.Plugin.Front.Tariffing.DB;
using Get.Plugin.Front.Tariffing.Exceptions;
using Get.Plugin.Front.Tariffing.Handlers;
using Get.Plugin.Front.Tariffing.Observers;
using Get.Plugin.Front.Tariffing.Properties;
using Get.Plugin.Front.Tariffing.Timers;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;

namespace Get.Plugin.Front.Tariffing
{
    [PluginLicenseModuleId(21016318)]
    public class TariffingPlugin : IFrontPlugin
    {
        public const string ExtDataKey = "TariffingPlugin";
        public const string Sender = "Get.Front.Tariffing";
        /// <summary>
        /// Set by CheckPin and passed to StartService and StopService by the service timers, so it
        /// is null until a pin authentication succeeds.
        /// </summary>
        public static ICredentials Credentials;
        private readonly CompositeDisposable _subs;

        public TariffingPlugin()
        {
            try
            {
                // Runs before any component is created; if authentication throws, nothing below is
                // built, _subs stays null and Dispose does nothing.
                CheckPin();

                // Components are constructed in the listed order. If one throws, the rest are not
                // created and _subs is never assigned. The menu button's registration is
                // disposable and is disposed with the others.
                _subs = new CompositeDisposable
                {
                    new OrdersDB(),
                    new OrderObserver(),
                    new UpdateTimer(),
                    new StopServiceTimer(),
                    new StartServicesTimer(),
                    new CardHandler(),
                    new DialogHandler(),
                    PluginContext.Operations.AddButtonToPluginsMenu(
                        "Get.Front.Tariffing: Удалить старые заказы и базы данных",
                        x => CustomDataHandler.RemoveAllOldOrders())
                };

                PluginContext.Log.Info("Get.Front.Tariffing started successfully!");
                PluginContext.Operations.AddNotificationMessage(
                    "Get.Front.Tariffing - Плагин успешно запущен!",
                    Sender,
                    TimeSpan.FromSeconds(10));
            }
            catch (ExternalOperationFailedException ex)
            {
                // Unlike the later branches, this one does not shut the plugin down.
                PluginContext.Log.Error("Lost connection with the main cash register. Try again in 1 minute. Error:\n" + ex.Message);
                PluginContext.Operations.AddErrorMessage("ВНИМАНИЕ! Нет связи с главной кассой. Проверьте подключение к локальной сети и сети Интернет (Wi-Fi) и перезагрузите iikoFront.", Sender, TimeSpan.FromSeconds(30));
            }
            catch (RestaurantSectionException ex)
            {
                // This error is only logged: no message is shown and the plugin keeps running.
                PluginContext.Log.Error("RestaurantSectionException: " + (ex.InnerException?.Message ?? ex.Message));
            }
            catch (AuthenticationException ex)
            {
                PluginContext.Operations.AddErrorMessage("Указан некорректный пин-код в конфигурационном файле. Укажите действующий пин-код сотрудника и перезапустите iikoFront.", Sender, TimeSpan.FromSeconds(30));
                PluginContext.Log.Error("AuthenticationException: " + (ex.InnerException?.Message ?? ex.Message));
                PluginContext.Shutdown();
            }
            catch(RenewalProductException ex)
            {
                PluginContext.Operations.AddErrorMessage("Не удалось найти продукт продления, указанный в конфигурационном файле. Исправьте настройки и перезагрузите iikoFront.", Sender);
                PluginContext.Log.Error("RenewalProductException: " + (ex.InnerException?.Message ?? ex.Message));
                PluginContext.Shutdown();
            }
            catch (Exception ex)
            {
                PluginContext.Operations.AddErrorMessage("Плагин тарификации не будет запущен. Произошла неизвестаня ошибка. Попробуйте перезапустить iikoFront.", Sender, TimeSpan.FromSeconds(30));
                PluginContext.Log.Error("Unknow error: " + (ex.InnerException?.Message ?? ex.Message));
                PluginContext.Shutdown();
            }
        }

        /// <summary>
        /// Replaces the shared credentials with those for the configured pin; any exception from
        /// AuthenticateByPin reaches the caller unhandled.
        /// </summary>
        public static void CheckPin()
        {
            Credentials = PluginContext.Operations.AuthenticateByPin(Settings.Default.IikoUserPin);
        }

        public void Dispose()
        {
            _subs?.Dispose();
        }
    }
}
