/*
 * Once a minute, stops and restarts service items in manually handled orders, driven by their
 * stored CustomData entries. Each tick stops services flagged WaitingStop and starts those flagged
 * WaitingStart, then rewrites the entry: a stopped service becomes WaitingStart, and a started one
 * has every flag cleared. Entries whose order is missing, closed, deleted or written off are
 * removed. Terminals coordinate through LastChangedTerminalId, and the start/stop calls retry
 * while the order is being edited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Get.Plugin.Front.Tariffing.DTOs;
using Get.Plugin.Front.Tariffing.Handlers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;

namespace Get.Plugin.Front.Tariffing.Timers
{
	public class StopServiceTimer : IDisposable
	{
		/// <summary>
		/// Read only when the timer is created and in a log message, so changing it later does not
		/// change the tick rate.
		/// </summary>
		public static TimeSpan Interval = TimeSpan.FromMinutes(1);
		static Timer _timer;

		public StopServiceTimer()
		{
			_timer = new Timer(CheckLists, null, TimeSpan.FromMinutes(0), Interval);
		}


		/// <summary>
		/// Catches everything so no exception escapes the thread-pool callback; a lost connection
		/// to the main register also shows an on-screen error.
		/// </summary>
		public void CheckLists(object state)
		{
			try
			{
				CheckListsServices();
			}
			catch (ExternalOperationFailedException ex)
			{
				PluginContext.Log.Error("Lost connection with the main cash register. Error:\n" + ex.Message);
				PluginContext.Operations.AddErrorMessage("ВНИМАНИЕ! Нет связи с главной кассой. Проверьте подключение к сети Интернет\\Wi-Fi.", "Get.Front.Tariffing", TimeSpan.FromSeconds(30));
			}
			catch (InvalidOperationException ex)
			{
                PluginContext.Log.Error($"Error in StopServiceTimer:\n{ex}");
            }
			catch (Exception ex)
			{
				PluginContext.Log.Error($"Error in StopServiceTimer:\n{ex}");
			}
		}


		void CheckListsServices()
		{
			// Both lists are built before either loop runs, so a service stopped in this tick and
			// moved to WaitingStart is not started until a later tick. Entries not marked
			// IsManuallyOrder are never handled here.
			List<CustomData> listStop = CustomDataHandler.AllExternalData().Where(item => item.WaitingStop && item.IsManuallyOrder).ToList();
			List<CustomData> listStart = CustomDataHandler.AllExternalData().Where(item => item.WaitingStart && item.IsManuallyOrder).ToList();
            foreach (var serviceForStop in listStop)
			{
				var order = PluginContext.Operations.TryGetOrderById(serviceForStop.OrderId);
                CheckWaitingStopService(order, serviceForStop);
            }

            foreach (var serviceForStart in listStart)
            {
                var order = PluginContext.Operations.TryGetOrderById(serviceForStart.OrderId);
                CheckWaitingStartService(order, serviceForStart);
            }
        }


        /// <summary>
        /// Check the CustomData to see if this service is waiting to stop, and then stop it itself.
        /// </summary>
        /// <param name="order">An order in which need to check.</param>
        void CheckWaitingStopService(IOrder order, CustomData serviceForStop)
		{
			// Every exception is logged here, so one failing entry does not stop the loop; that
			// entry is left unchanged and retried next tick.
			try
			{
                if (order == null)
                {
                    PluginContext.Log.Error($"Order '{serviceForStop.OrderId}' not found or deleted.");
                    CustomDataHandler.Remove(serviceForStop.OrderId);
                    return;
                }

                // A finished order can no longer be edited, so its entry is dropped.
                if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted || order.Status == OrderStatus.WRITTEN_OFF)
                {
                    CustomDataHandler.Remove(serviceForStop.OrderId);
                    return;
                }

				/// If the stop time of the service has expired \\ passed, but the terminal was not the last one to change the service,
                /// we will just skip this service, since the terminal that changed the service must stop it.
                if (serviceForStop.StartTime.Value.AddMinutes(1) > DateTime.Now && serviceForStop.LastChangedTerminalId != PluginContext.Operations.GetHostTerminal().Id && serviceForStop.LastChangedTerminalId != Guid.Empty)
                {
                    // Example: with StartTime 12:00, another terminal's entry is skipped until
                    // 12:01, after which any terminal stops it. An empty LastChangedTerminalId
                    // lets any terminal act at once. StartTime.Value throws if StartTime is null,
                    // and the catch below logs it.
                    return;
                }

				var service = order.Items.OfType<IOrderServiceItem>().FirstOrDefault(item => item.Id == serviceForStop.ServiceId);
                // If the item is gone or stopping fails, the entry is left as it was and retried
                // next minute.
                if (service == null || !TryStopService(PluginContext.Operations.GetOrderById(serviceForStop.OrderId), service))
				{
					return;
                }

                // Rewrites the entry as stopped and WaitingStart, keeping StartTime and
                // CountMinutes for the restart check. This terminal is recorded as the last to
                // change it, so the other terminals defer to it.
                CustomDataHandler.AddOrUpdate(new CustomData()
                {
                    ServiceId = serviceForStop.ServiceId,
                    CountMinutes = serviceForStop.CountMinutes,
                    OrderId = serviceForStop.OrderId,
                    StartTime = serviceForStop.StartTime,
                    StopProducts = serviceForStop.StopProducts,
                    LastChangedTerminalId = PluginContext.Operations.GetHostTerminal().Id,
                    IsStopped = true,
                    WaitingStart = true,
                    WaitingStop = false,
                    IsManuallyOrder = serviceForStop.IsManuallyOrder
                });

                PluginContext.Operations.AddNotificationMessage(
                        $"Услуга '{service.Service.Name}' успешно остановлена на {serviceForStop.CountMinutes} минут в заказе {order.Number}.",
                        TariffingPlugin.Sender,
                        TimeSpan.FromSeconds(30));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error in StopServiceTimer:\n{ex}");
            }
		}


        /// <summary>
        /// Check the CustomData to see if this service is waiting to start, and then start it itself.
        /// </summary>
        /// <param name="order">An order in which need to check.</param>
        void CheckWaitingStartService(IOrder order, CustomData serviceForStart)
		{
			// Errors are logged per entry, so the loop goes on with the next one.
			try
			{
                if (order == null)
                {
                    PluginContext.Log.Error($"Order '{serviceForStart.OrderId}' not found or deleted.");
                    CustomDataHandler.Remove(serviceForStart.OrderId);
                    return;
                }

                if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted || order.Status == OrderStatus.WRITTEN_OFF)
				{
					PluginContext.Log.Error($"Order {order.Number} (id: {order.Id}). Order will not be edited, since it is in status {order.Status}.");
					CustomDataHandler.Remove(serviceForStart.OrderId);
					return;
				}

                // A fresh order is read to see whether the item was deleted. A missing item passes
                // this check and is caught by the null test further down, which leaves the entry
                // in place.
                var service = PluginContext.Operations.GetOrderById(serviceForStart.OrderId).Items.OfType<IOrderServiceItem>().FirstOrDefault(item => item.Id == serviceForStart.ServiceId);
                if (service != null && service.Deleted)
				{
					PluginContext.Operations.AddWarningMessage($"Услуга '{service.Service.Name}' была удалена из заказа {order.Number} и не будет запущена.", "Get.Front.Tariffing");
					PluginContext.Log.Warn($"Order {order.Number} (id: {order.Id}). Service item '{service.Service.Name}' was deleted and not will started.'");
					CustomDataHandler.Remove(serviceForStart.OrderId);
					return;
				}

				// Example: with StartTime 12:10, no terminal acts before 12:11; a null StartTime
				// skips this wait.
				if (serviceForStart.StartTime != null && serviceForStart.StartTime.Value.AddMinutes(1) > DateTime.Now)
				{
                    return;
				}
				
				/// If the terminal was not the last one to change the service,
				/// we will just skip this service, since the terminal that changed the service must start it.
				if (serviceForStart.LastChangedTerminalId != PluginContext.Operations.GetHostTerminal().Id && serviceForStart.LastChangedTerminalId != Guid.Empty)
				{
					// Unlike the stop path, there is no time after which another terminal takes
					// over.
					return;
				}

				// A false result from TryStartService means the order stayed busy through every
				// attempt; the entry stays and is retried next minute.
				if (serviceForStart?.StartTime > DateTime.Now || service == null || !TryStartService(order, service))
				{
					return;
				}

				order = PluginContext.Operations.GetOrderById(serviceForStart.OrderId);
				// Clearing StartTime, CountMinutes and both waiting flags takes the entry out of
				// both lists, so neither path acts on it again unless it is changed elsewhere.
				CustomDataHandler.AddOrUpdate(new CustomData()
				{
					ServiceId = serviceForStart.ServiceId,
					OrderId = serviceForStart.OrderId,
					StartTime = null,
					StopProducts = serviceForStart.StopProducts,
					LastChangedTerminalId = PluginContext.Operations.GetHostTerminal().Id,
					CountMinutes = 0,
					IsStopped = false,
					WaitingStart = false,
					WaitingStop = false,
                    IsManuallyOrder = serviceForStart.IsManuallyOrder
				});
				// CountMinutes comes from the old entry, since the stored one was just reset to
				// zero.
				PluginContext.Operations.AddNotificationMessage(
				$"Услуга '{service.Service.Name}' успешно запущена по истечении {serviceForStart.CountMinutes} минут в заказе {order.Number}.",
				"Get.Front.Tariffing",
				TimeSpan.FromSeconds(10));
			}
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error in StopServiceTimer:\n{ex}");
            }
		}


		public static bool TryStopService(IOrder order, IOrderServiceItem serviceItem, int attempt = 0)
		{
			// Retries on EntityAlreadyInUseException. Because attempt counts from 0, there are
			// five calls in total with a 2-second sleep between them, which blocks this thread for
			// about 8 seconds before returning false. InvalidOperationException counts as success,
			// since the service is taken as already stopped; any other exception reaches the
			// caller.
			try
			{
				PluginContext.Operations.StopService(order, serviceItem, TariffingPlugin.Credentials);
				PluginContext.Log.Info($"Order {order.Number} (id: {order.Id}). The service '{serviceItem.Service.Name}' (id: {serviceItem.Id}) was stopped successfully.");
				return true;
			}
			catch (EntityAlreadyInUseException)
			{
				attempt++;
				if (attempt < 5)
				{
					Thread.Sleep(2000);
					return TryStopService(order, serviceItem, attempt);
				}

				PluginContext.Log.Warn($"Order {order.Number} (id: {order.Id}). The service '{serviceItem.Service.Name}' (id: {serviceItem.Id}) failed to stop. At the moment the order is in the editing stage. Try again in {Interval} minute.");
			}
			catch (InvalidOperationException)
			{
				PluginContext.Log.Warn($"Order {order.Number} (id: {order.Id}). The service '{serviceItem.Service.Name}' (id: {serviceItem.Id}) has already been stopped manually.");
				return true;
			}
			return false;
		}


		/// <summary>
		/// If the service could not be started and it made more than 5 attempts, then false will be returned.
		/// </summary>
		public static bool TryStartService(IOrder order, IOrderServiceItem serviceItem, int attempt = 0)
		{
			// Uses the same retry scheme as TryStopService: five calls, four 2-second waits, and
			// InvalidOperationException treated as an already started service.
			try
			{
				PluginContext.Operations.StartService(order, serviceItem, TariffingPlugin.Credentials);
				PluginContext.Log.Info($"Order {order.Number} (id: {order.Id}). The service '{serviceItem.Service.Name}' (id: {serviceItem.Id}) was started successfully.");
				return true;
			}
			catch (EntityAlreadyInUseException)
			{
				attempt++;
				if (attempt < 5)
				{
					Thread.Sleep(2000);
					return TryStartService(order, serviceItem, attempt);
				}
				PluginContext.Log.Warn($"Order {order.Number} (id: {order.Id}). The service '{serviceItem.Service.Name}' (id: {serviceItem.Id}) failed to start. At the moment the order is in the editing stage. Try again in 1 minute.");
			}
			catch (InvalidOperationException)
			{
				PluginContext.Log.Warn($"Order {order.Number} (id: {order.Id}). The service '{serviceItem.Service.Name}' (id: {serviceItem.Id}) has already been started manually.");
				return true;
			}
			return false;
		}

		public void Dispose()
		{
			// Stops the static timer, whichever instance created it last.
			_timer?.Dispose();
		}
	}
}
