// Stand-in for iikoFront, the POS that loads the plugin: it keeps the restaurant and its orders in memory,
// sets PluginContext, creates TariffingPlugin as iikoFront does, and does what the cashier asks of it.
// iikoFront's licence module check is not rebuilt: nothing here checks, grants or fakes it.
namespace Get.Plugin.Front.Tariffing.FrontHost
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reactive.Subjects;
    using System.Threading;
    using Newtonsoft.Json;
    using Resto.Front.Api;
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Organization;
    using Resto.Front.Api.Data.Screens;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Data.View;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.OperationContexts;
    using Resto.Front.Api.UI;

    public partial class IikoFront : INotificationService, ILog, IIntegrationService, IViewManager, IDisposable
    {
        private readonly object _sync = new object();
        private readonly object _queueSync = new object();
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Restaurant _restaurant;
        private readonly string _dataDirectory;
        private readonly Func<string> _readLine;
        private readonly List<Order> _orders = new List<Order>();
        private readonly Dictionary<string, string> _customData = new Dictionary<string, string>();
        private readonly HashSet<Guid> _openElsewhere = new HashSet<Guid>();
        private readonly List<KeyValuePair<string, Action<(IViewManager viewManager, IReceiptPrinter receiptPrinter)>>> _menu = new List<KeyValuePair<string, Action<(IViewManager viewManager, IReceiptPrinter receiptPrinter)>>>();
        private readonly Operations _operations;
        private readonly Operations _handedOperations;
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        private readonly Subject<IScreen> _screenChanged = new Subject<IScreen>();
        private readonly Subject<(IOrder order, IOperationService operationService)> _beforeDeleteOrder = new Subject<(IOrder order, IOperationService operationService)>();
        private readonly Subject<(IOrder order, IOperationService operationService, IViewManager viewManager)> _serviceChequePrinted = new Subject<(IOrder order, IOperationService operationService, IViewManager viewManager)>();
        private readonly Subject<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> _beforeOrderBill = new Subject<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)>();
        private readonly Subject<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> _navigatingToPaymentScreen = new Subject<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)>();
        private int _pendingNotifications;
        private int _nextOrderNumber = 1;
        private bool _cafeSessionOpen = true;
        private bool _shutdownRequested;
        private Order _screenOrder;
        private TariffingPlugin _plugin;

        public IikoFront(Restaurant restaurant, string dataDirectory, Func<string> readLine)
        {
            _restaurant = restaurant;
            _dataDirectory = dataDirectory;
            _readLine = readLine;
            _operations = new Operations(this, false);
            _handedOperations = new Operations(this, true);
            Directory.CreateDirectory(dataDirectory);
            // The plugin opens the reader's port by its bare name: the host runs in its data folder, so the port's file lies there.
            Environment.CurrentDirectory = dataDirectory;
            new Thread(DeliverNotifications) { IsBackground = true, Name = "Front notifications" }.Start();
        }

        /// <summary>
        /// Every line the host has written: messages, popups, log lines and its own answers.
        /// </summary>
        public List<string> Lines { get; } = new List<string>();

        public static Restaurant LoadRestaurant()
        {
            return JsonConvert.DeserializeObject<Restaurant>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "restaurant.json")));
        }

        public void Write(string kind, string text)
        {
            lock (Lines)
            {
                Lines.Add($"[{kind}] {text}");
                Console.WriteLine($"[{kind}] {text}");
            }
        }

        public void StartPlugin()
        {
            PluginContext.Operations = _operations;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
            PluginContext.Integration = this;
            PluginContext.ShutdownHandler = () =>
            {
                _shutdownRequested = true;
                StopPlugin();
            };
            _shutdownRequested = false;

            var plugin = new TariffingPlugin();
            if (_shutdownRequested)
            {
                plugin.Dispose();
                Write("host", "The plugin asked to be shut down and was stopped.");
                return;
            }

            _plugin = plugin;
        }

        public void StopPlugin()
        {
            _plugin?.Dispose();
            _plugin = null;
        }

        public void RestartPlugin()
        {
            StopPlugin();
            WaitForNotifications();
            StartPlugin();
        }

        public void Dispose()
        {
            StopPlugin();
            _queue.CompleteAdding();
        }

        /// <summary>
        /// Waits until every notification raised so far, and each one that its handlers raised, has been handled.
        /// </summary>
        public void WaitForNotifications()
        {
            lock (_queueSync)
            {
                while (_pendingNotifications > 0)
                {
                    Monitor.Wait(_queueSync);
                }
            }
        }

        private void Raise<T>(Subject<T> subject, T value)
        {
            lock (_queueSync)
            {
                _pendingNotifications++;
            }

            _queue.Add(() => subject.OnNext(value));
        }

        private void DeliverNotifications()
        {
            foreach (var notification in _queue.GetConsumingEnumerable())
            {
                try
                {
                    notification();
                }
                catch (Exception ex)
                {
                    Write("host", "A notification handler failed: " + ex);
                }
                finally
                {
                    lock (_queueSync)
                    {
                        _pendingNotifications--;
                        Monitor.PulseAll(_queueSync);
                    }
                }
            }
        }

        /// <summary>
        /// Raises a notification on the operation's own thread; a handler's OperationCanceledException cancels the operation.
        /// </summary>
        private bool RaiseBefore<T>(Subject<T> subject, T value, string operation)
        {
            try
            {
                subject.OnNext(value);
                return true;
            }
            catch (OperationCanceledException)
            {
                Write("host", $"The plugin cancelled: {operation}.");
                return false;
            }
        }

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;

        public IObservable<IScreen> ScreenChanged => _screenChanged;

        public IObservable<(IOrder order, IOperationService operationService)> BeforeDeleteOrder => _beforeDeleteOrder;

        public IObservable<(IOrder order, IOperationService operationService, IViewManager viewManager)> ServiceChequePrinted => _serviceChequePrinted;

        public IObservable<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill => _beforeOrderBill;

        public IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => _navigatingToPaymentScreen;

        public void Info(string message) => Write("log info", message);

        public void Warn(string message) => Write("log warn", message);

        public void Error(string message) => Write("log error", message);

        public void Error(string message, Exception exception) => Write("log error", message + "\n" + exception);

        public string GetDataStorageDirectoryPath() => _dataDirectory;

        public void ShowOkPopup(string title, string message) => Write("popup", $"{title}: {message}");

        /// <summary>
        /// Shows the dialog and reads the next input line as the card's Track2; an empty line cancels.
        /// </summary>
        public IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings)
        {
            Write("dialog", $"{title}: {hint} ({settings.TabTitleBarcode})");
            var track2 = _readLine();
            return string.IsNullOrEmpty(track2) ? null : new CardInputDialogResult(track2);
        }

        private Order Find(Guid orderId)
        {
            return _orders.FirstOrDefault(o => o.Id == orderId);
        }

        private Order FindByNumber(int number)
        {
            lock (_sync)
            {
                return _orders.FirstOrDefault(o => o.Number == number) ?? throw new InvalidOperationException($"No order {number}.");
            }
        }

        /// <summary>
        /// The order to change; the order on the order screen may be changed only through the operation service handed over,
        /// and an order open on another terminal not at all.
        /// </summary>
        private Order ForChange(Guid orderId, bool handed)
        {
            var order = Find(orderId) ?? throw new EntityNotFoundException($"Order {orderId} not found.");
            if (_openElsewhere.Contains(orderId) || !handed && _screenOrder?.Id == orderId)
            {
                throw new EntityAlreadyInUseException($"Order {order.Number} is in use.");
            }

            return order;
        }

        private void Changed(Order order, EntityEventType eventType = EntityEventType.Updated)
        {
            order.Revision++;
            order.LastChangedTerminalId = _restaurant.Terminal.Id;
            Raise(_orderChanged, new EntityChangedEventArgs<IOrder>(order.Snapshot(), eventType));
        }

        private Order CreateOrder(Table table)
        {
            var order = new Order { Number = _nextOrderNumber++, Status = OrderStatus.New, Tables = { table } };
            _orders.Add(order);
            return order;
        }

        private void Print(Order order, IEnumerable<OrderItem> items)
        {
            var now = DateTime.Now;
            foreach (var item in items)
            {
                // Nothing is sent to a printer here; the items only get a print time, and products
                // a cooking start, whereas iikoFront prints the service cheque.
                item.PrintTime = now;
                if (item is ProductItem productItem)
                {
                    productItem.CookingStartTime = now;
                }
            }

            Changed(order);
            Raise(_serviceChequePrinted, ((IOrder)order.Snapshot(), (IOperationService)_handedOperations, (IViewManager)this));
        }

        private void StartService(Order order, Guid serviceItemId)
        {
            var service = order.Items.OfType<ServiceItem>().FirstOrDefault(s => s.Id == serviceItemId) ?? throw new EntityNotFoundException($"Service {serviceItemId} not found.");
            if (service.IsStarted)
            {
                throw new InvalidOperationException($"Service '{service.Service.Name}' is already started.");
            }

            service.Periods.Add(new ServicePeriod { Start = DateTime.Now });
            Changed(order);
        }

        private void StopService(Order order, Guid serviceItemId)
        {
            var service = order.Items.OfType<ServiceItem>().FirstOrDefault(s => s.Id == serviceItemId) ?? throw new EntityNotFoundException($"Service {serviceItemId} not found.");
            if (!service.IsStarted)
            {
                throw new InvalidOperationException($"Service '{service.Service.Name}' is already stopped.");
            }

            service.Periods.Last().End = DateTime.Now;
            Changed(order);
        }
    }
}
