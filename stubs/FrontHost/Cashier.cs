// Stand-in for iikoFront's cashier screens: what a cashier does with orders, the plugins menu and the cafe session.
namespace Get.Plugin.Front.Tariffing.FrontHost
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Resto.Front.Api;
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Organization;
    using Resto.Front.Api.Data.Screens;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.OperationContexts;
    using Resto.Front.Api.UI;

    public partial class IikoFront
    {
        /// <summary>
        /// Opens a new order on the table, with one guest, on the order screen; gives its number.
        /// </summary>
        public int NewOrder(int tableNumber)
        {
            LeaveOrder();
            lock (_sync)
            {
                var table = _restaurant.Sections.SelectMany(s => s.Tables).FirstOrDefault(t => t.Number == tableNumber) ?? throw new InvalidOperationException($"No table {tableNumber}.");
                var order = CreateOrder(table);
                order.Guests.Add(new Guest { Name = "Гость 1" });
                Changed(order, EntityEventType.Created);
                Show(order);
                return order.Number;
            }
        }

        public void OpenOrder(int number)
        {
            var order = FindByNumber(number);
            if (_screenOrder == order)
            {
                return;
            }

            LeaveOrder();
            lock (_sync)
            {
                Show(order);
            }
        }

        public void AddProduct(string article, decimal amount)
        {
            lock (_sync)
            {
                var order = _screenOrder ?? throw new InvalidOperationException("No order is open.");
                var product = _restaurant.Products.FirstOrDefault(p => p.Number == article) ?? throw new InvalidOperationException($"No product {article}.");
                AddItem(order, product, amount, order.Guests.First());
                Changed(order);
            }
        }

        public void DeleteItem(int index)
        {
            lock (_sync)
            {
                var order = _screenOrder ?? throw new InvalidOperationException("No order is open.");
                if (index < 1 || index > order.Items.Count)
                {
                    throw new InvalidOperationException($"No item {index} in order {order.Number}.");
                }

                order.Items[index - 1].Deleted = true;
                Changed(order);
            }
        }

        /// <summary>
        /// Leaves the order screen; as iikoFront does, this first prints the order's unprinted items.
        /// </summary>
        public void LeaveOrder()
        {
            lock (_sync)
            {
                var order = _screenOrder;
                if (order == null)
                {
                    return;
                }

                var unprinted = order.Items.Where(i => !i.Deleted && i.PrintTime == null).ToList();
                if (unprinted.Count > 0)
                {
                    Print(order, unprinted);
                }

                _screenOrder = null;
                Raise(_screenChanged, (IScreen)new MainScreen());
            }
        }

        public void StartServiceByHand(int number)
        {
            var order = FindByNumber(number);
            lock (_sync)
            {
                StartService(order, FirstService(order).Id);
            }
        }

        public void StopServiceByHand(int number)
        {
            var order = FindByNumber(number);
            lock (_sync)
            {
                StopService(order, FirstService(order).Id);
            }
        }

        public bool PrintBill(int number)
        {
            var order = FindByNumber(number);
            // The first employee in restaurant.json is passed as the user, whoever is at the till;
            // iikoFront passes the user who asks for the bill.
            if (!RaiseBefore(_beforeOrderBill, ((IOrder)SnapshotOf(order), (IUser)_restaurant.Employees[0], (IOperationService)_handedOperations, (IViewManager)this), "bill"))
            {
                return false;
            }

            lock (_sync)
            {
                // No bill is printed here; only the status and bill time change, whereas iikoFront
                // prints the bill.
                order.Status = OrderStatus.Bill;
                order.BillTime = DateTime.Now;
                Changed(order);
            }

            Write("host", $"Order {number}: the bill is printed.");
            return true;
        }

        /// <summary>
        /// Goes to payment from the order's screen and pays; the order is closed.
        /// </summary>
        public bool Pay(int number)
        {
            var order = FindByNumber(number);
            OpenOrder(number);
            WaitForNotifications();
            // The payment carries no sums, payment types or receipt, and the order is closed
            // without taking money, unlike iikoFront's payment screen.
            var payment = new Payment();
            if (!RaiseBefore(_navigatingToPaymentScreen, ((IOrder)SnapshotOf(order), (IPointOfSale)payment, (IOperationService)_handedOperations, (IViewManager)this, (INavigatingToPaymentScreenOperationContext)payment), "payment"))
            {
                return false;
            }

            lock (_sync)
            {
                Raise(_screenChanged, (IScreen)new OrderPayScreen(order.Snapshot()));
                _screenOrder = null;
                order.Status = OrderStatus.Closed;
                Changed(order);
                Raise(_screenChanged, (IScreen)new MainScreen());
            }

            Write("host", $"Order {number} is paid and closed.");
            return true;
        }

        public bool DeleteOrder(int number)
        {
            var order = FindByNumber(number);
            if (!RaiseBefore(_beforeDeleteOrder, ((IOrder)SnapshotOf(order), (IOperationService)_handedOperations), "delete"))
            {
                return false;
            }

            lock (_sync)
            {
                order.Status = OrderStatus.Deleted;
                Changed(order);
                if (_screenOrder == order)
                {
                    _screenOrder = null;
                    Raise(_screenChanged, (IScreen)new MainScreen());
                }
            }

            Write("host", $"Order {number} is deleted.");
            return true;
        }

        public List<string> MenuButtons()
        {
            lock (_sync)
            {
                return _menu.Select(b => b.Key).ToList();
            }
        }

        public void PressButton(int index)
        {
            Action<(IViewManager viewManager, IReceiptPrinter receiptPrinter)> onClick;
            lock (_sync)
            {
                if (index < 1 || index > _menu.Count)
                {
                    throw new InvalidOperationException($"No button {index}.");
                }

                onClick = _menu[index - 1].Value;
            }

            onClick((this, new ReceiptPrinter()));
        }

        /// <summary>
        /// Marks the order as open on another terminal, or releases it.
        /// </summary>
        public void MarkOpenElsewhere(int number, bool open)
        {
            var order = FindByNumber(number);
            lock (_sync)
            {
                if (open)
                {
                    _openElsewhere.Add(order.Id);
                }
                else
                {
                    _openElsewhere.Remove(order.Id);
                }
            }
        }

        /// <summary>
        /// Closes the cafe session; iikoFront keeps only the current session's orders, so closed and deleted orders are dropped.
        /// </summary>
        public void CloseCafeSession()
        {
            lock (_sync)
            {
                _cafeSessionOpen = false;
                _orders.RemoveAll(o => o.Status == OrderStatus.Closed || o.Status == OrderStatus.Deleted);
            }
        }

        public void OpenCafeSession()
        {
            lock (_sync)
            {
                _cafeSessionOpen = true;
            }
        }

        public string DescribeOrders()
        {
            var text = new StringBuilder();
            lock (_sync)
            {
                foreach (var order in _orders)
                {
                    text.AppendLine($"Order {order.Number}, table {order.Tables.First().Number}, {order.Status}, bill time {order.BillTime?.ToString("HH:mm:ss") ?? "-"}");
                    for (var i = 0; i < order.Items.Count; i++)
                    {
                        var item = order.Items[i];
                        var printed = item.PrintTime.HasValue ? "printed" : "not printed";
                        var deleted = item.Deleted ? ", deleted" : string.Empty;
                        if (item is ServiceItem service)
                        {
                            var minutes = service.Periods.Sum(p => p.ElapsedTime.TotalMinutes);
                            text.AppendLine($"  {i + 1}. {service.Service.Number} {service.Service.Name}, guest {item.Guest.Name}, {printed}{deleted}, service {(service.IsStarted ? "started" : "stopped")}, {minutes:0.0} min");
                        }
                        else if (item is ProductItem product)
                        {
                            text.AppendLine($"  {i + 1}. {product.Product.Number} {product.Product.Name} x{product.Amount}, guest {item.Guest.Name}, {printed}{deleted}");
                        }
                    }
                }
            }

            return text.Length == 0 ? "No orders." : text.ToString().TrimEnd();
        }

        public string DescribeCustomData()
        {
            lock (_sync)
            {
                return _customData.Count == 0 ? "No custom data." : string.Join(Environment.NewLine, _customData.Select(d => $"{d.Key} = {d.Value}"));
            }
        }

        private Order SnapshotOf(Order order)
        {
            lock (_sync)
            {
                return order.Snapshot();
            }
        }

        private void Show(Order order)
        {
            _screenOrder = order;
            Raise(_screenChanged, (IScreen)new OrderEditScreen(order.Snapshot()));
        }

        private static ServiceItem FirstService(Order order)
        {
            return order.Items.OfType<ServiceItem>().FirstOrDefault(s => !s.Deleted) ?? throw new InvalidOperationException($"Order {order.Number} has no service.");
        }

        private sealed class MainScreen : IScreen
        {
        }

        private sealed class OrderEditScreen : IOrderEditScreen
        {
            public OrderEditScreen(IOrder order)
            {
                Order = order;
            }

            public IOrder Order { get; }
        }

        private sealed class OrderPayScreen : IOrderPayScreen
        {
            public OrderPayScreen(IOrder order)
            {
                Order = order;
            }

            public IOrder Order { get; }
        }

        private sealed class Payment : IPointOfSale, INavigatingToPaymentScreenOperationContext
        {
        }

        private sealed class ReceiptPrinter : IReceiptPrinter
        {
        }
    }
}
