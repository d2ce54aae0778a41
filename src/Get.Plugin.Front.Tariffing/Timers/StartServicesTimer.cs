/*
 * Calls OrderObserver.TryStartNotRunningServices on a thread-pool timer every 30 seconds; a
 * failure to create the timer is logged, not rethrown.
 */
using System;
using System.Threading;
using Get.Plugin.Front.Tariffing.Observers;
using Resto.Front.Api;

namespace Get.Plugin.Front.Tariffing.Timers
{
    public class StartServicesTimer : IDisposable
    {
        static readonly TimeSpan _interval = TimeSpan.FromSeconds(30);
        static Timer _timer;

        public StartServicesTimer()
        {
            try
            {
                StartTimer();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error when trying to start services by timer:\n{ex}");
            }
        }

        public void StartTimer()
        {
            // A zero due time fires the first call at once. The timer field is static, so a second
            // instance replaces the first one's reference.
            _timer = new Timer(TryStartServices, null, TimeSpan.FromSeconds(0), _interval);
        }

        public void TryStartServices(object state)
        {
            OrderObserver.TryStartNotRunningServices();
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
