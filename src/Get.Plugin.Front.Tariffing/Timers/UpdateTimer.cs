/*
 * Calls OrderObserver.UpdateServices on a thread-pool timer every 60 seconds; if creating the
 * timer fails, the error is logged and the user is asked to restart the front application.
 */
using System;
using System.Threading;
using Get.Plugin.Front.Tariffing.Observers;
using Resto.Front.Api;

namespace Get.Plugin.Front.Tariffing.Timers
{
    public class UpdateTimer : IDisposable
    {
        static readonly TimeSpan _interval = TimeSpan.FromSeconds(60);
        static Timer _timer;

        public UpdateTimer()
        {
            try
            {
                StartTimer();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error in Timer:\n{ex}");
                PluginContext.Operations.AddNotificationMessage($"Ошибка, при попытке обновить данные. Перезагрузите iikoFront.", TariffingPlugin.Sender, TimeSpan.FromSeconds(30));
            }
        }

        public void StartTimer()
        {
            // Fires immediately, then once each interval. The reference is static, and Dispose
            // stops whichever timer was assigned last.
            _timer = new Timer(UpdateServices, null, TimeSpan.FromSeconds(0), _interval);
        }

        public void UpdateServices(object state)
        {
            OrderObserver.UpdateServices();
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
