// Stand-in for iikoFront's operation service and edit sessions, as the plugin calls them.
namespace Get.Plugin.Front.Tariffing.FrontHost
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive.Disposables;
    using Resto.Front.Api;
    using Resto.Front.Api.Data.Assortment;
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Organization;
    using Resto.Front.Api.Data.Organization.Sections;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Editors;
    using Resto.Front.Api.Editors.Stubs;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.UI;

    public partial class IikoFront
    {
        /// <summary>
        /// The operation service: the plugin's own (PluginContext.Operations), or the one handed over by TryEditCurrentOrder
        /// and the notifications, which may change the order on the order screen.
        /// </summary>
        private sealed class Operations : IOperationService
        {
            private readonly IikoFront _front;
            private readonly bool _handed;

            public Operations(IikoFront front, bool handed)
            {
                _front = front;
                _handed = handed;
            }

            public ICredentials AuthenticateByPin(string pin)
            {
                return _front._restaurant.Employees.FirstOrDefault(e => e.Pin == pin) ?? throw new AuthenticationException("No employee has this PIN.");
            }

            public string TryGetCustomData(string key)
            {
                lock (_front._sync)
                {
                    return _front._customData.TryGetValue(key, out var value) ? value : null;
                }
            }

            public void AddOrUpdateCustomData(string key, string value)
            {
                lock (_front._sync)
                {
                    _front._customData[key] = value;
                }
            }

            public void TryRemoveCustomData(string key)
            {
                lock (_front._sync)
                {
                    _front._customData.Remove(key);
                }
            }

            /// <summary>
            /// Messages go to the stub's Write log and the duration is ignored, unlike the Front
            /// API, which shows them on the terminal screen.
            /// </summary>
            public void AddNotificationMessage(string message, string source, TimeSpan? duration = null) => _front.Write("notification", $"{source}: {message}");

            public void AddWarningMessage(string message, string source, TimeSpan? duration = null) => _front.Write("warning", $"{source}: {message}");

            public void AddErrorMessage(string message, string source, TimeSpan? duration = null) => _front.Write("error", $"{source}: {message}");

            public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter receiptPrinter)> onClick)
            {
                var button = new KeyValuePair<string, Action<(IViewManager viewManager, IReceiptPrinter receiptPrinter)>>(caption, onClick);
                lock (_front._sync)
                {
                    _front._menu.Add(button);
                }

                return Disposable.Create(() =>
                {
                    lock (_front._sync)
                    {
                        _front._menu.Remove(button);
                    }
                });
            }

            public ITerminal GetHostTerminal() => _front._restaurant.Terminal;

            public ITerminalSettings GetHostTerminalSettings() => _front._restaurant.Terminal;

            public IReadOnlyList<IRestaurantSection> GetHostTerminalRestaurantSections() => _front._restaurant.Sections;

            public ITable GetTableById(Guid tableId)
            {
                return _front._restaurant.Sections.SelectMany(s => s.Tables).FirstOrDefault(t => t.Id == tableId) ?? throw new EntityNotFoundException($"Table {tableId} not found.");
            }

            public IReadOnlyList<IProduct> GetActiveProducts() => _front._restaurant.Products;

            public bool IsAllCafeSessionsOpen() => _front._cafeSessionOpen;

            public IOrder GetOrderById(Guid orderId)
            {
                return TryGetOrderById(orderId) ?? throw new EntityNotFoundException($"Order {orderId} not found.");
            }

            public IOrder TryGetOrderById(Guid orderId)
            {
                lock (_front._sync)
                {
                    return _front.Find(orderId)?.Snapshot();
                }
            }

            /// <summary>
            /// This stub ignores includeDeliveryOrders and filters out only deleted orders, unlike
            /// the Front API, which also leaves out delivery orders unless the flag is set.
            /// </summary>
            public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeDeliveryOrders = false)
            {
                lock (_front._sync)
                {
                    return _front._orders.Where(o => includeDeleted || o.Status != OrderStatus.Deleted).Select(o => o.Snapshot()).ToList();
                }
            }

            public IEditSession CreateEditSession() => new EditSession();

            public IEditSessionResult SubmitChanges(IEditSession editSession, ICredentials credentials)
            {
                var session = (EditSession)editSession;
                lock (_front._sync)
                {
                    var changed = new List<Order>();
                    Order Resolve(IOrderStub stub)
                    {
                        var order = stub is NewOrderStub newOrder ? session.Created[newOrder] : _front.ForChange(((IOrder)stub).Id, _handed);
                        if (!changed.Contains(order))
                        {
                            changed.Add(order);
                        }

                        return order;
                    }

                    foreach (var change in session.Changes)
                    {
                        change(_front, Resolve);
                    }

                    changed.ForEach(order => _front.Changed(order, session.Created.ContainsValue(order) ? EntityEventType.Created : EntityEventType.Updated));
                }

                return session;
            }

            public void TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> edit)
            {
                IOrder order;
                lock (_front._sync)
                {
                    order = _front._screenOrder == null ? null : _front.Find(_front._screenOrder.Id).Snapshot();
                }

                if (order != null)
                {
                    edit((order, _front._handedOperations, _front));
                }
            }

            public IOrderGuestItem AddOrderGuest(string name, IOrder order, ICredentials credentials)
            {
                return Change(order, o =>
                {
                    var guest = new Guest { Name = name };
                    o.Guests.Add(guest);
                    return guest;
                });
            }

            public void RenameOrderGuest(Guid guestId, string name, IOrder order, ICredentials credentials)
            {
                Change(order, o => o.Guests.First(g => g.Id == guestId).Name = name);
            }

            /// <summary>
            /// This stub ignores the size argument, unlike the Front API, which adds the product in
            /// the given size.
            /// </summary>
            public void AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuestItem guest, IProductSize size, ICredentials credentials)
            {
                Change(order, o => _front.AddItem(o, product, amount, o.Guests.First(g => g.Id == guest.Id)));
            }

            public void AddOrderServiceItem(IProduct service, IOrder order, IOrderGuestItem guest, ICredentials credentials)
            {
                Change(order, o => _front.AddItem(o, service, 1, o.Guests.First(g => g.Id == guest.Id)));
            }

            public void StartService(IOrder order, IOrderServiceItem serviceItem, ICredentials credentials)
            {
                lock (_front._sync)
                {
                    _front.StartService(_front.ForChange(order.Id, _handed), serviceItem.Id);
                }
            }

            public void StopService(IOrder order, IOrderServiceItem serviceItem, ICredentials credentials)
            {
                lock (_front._sync)
                {
                    _front.StopService(_front.ForChange(order.Id, _handed), serviceItem.Id);
                }
            }

            public void PrintOrderItems(IOrder order, IEnumerable<IOrderCookingItem> items, ICredentials credentials)
            {
                lock (_front._sync)
                {
                    var changed = _front.ForChange(order.Id, _handed);
                    var ids = items.Select(i => i.Id).ToList();
                    _front.Print(changed, changed.Items.Where(i => ids.Contains(i.Id)));
                }
            }

            private T Change<T>(IOrder order, Func<Order, T> change)
            {
                lock (_front._sync)
                {
                    var changed = _front.ForChange(order.Id, _handed);
                    var result = change(changed);
                    _front.Changed(changed);
                    return result;
                }
            }
        }

        /// <summary>
        /// Adds a product to the order: a service item for a service, a product item for any other.
        /// </summary>
        private OrderItem AddItem(Order order, IProduct product, decimal amount, Guest guest)
        {
            var menuProduct = _restaurant.Products.First(p => p.Id == product.Id);
            OrderItem item = menuProduct.Type == ProductType.Service
                ? new ServiceItem { Service = menuProduct, Guest = guest }
                : (OrderItem)new ProductItem { Product = menuProduct, Amount = amount, Guest = guest };
            order.Items.Add(item);
            return item;
        }

        /// <summary>
        /// Gathers its changes; SubmitChanges applies them at once, and then gives the order created for a stub.
        /// </summary>
        private sealed class EditSession : IEditSession, IEditSessionResult
        {
            public List<Action<IikoFront, Func<IOrderStub, Order>>> Changes { get; } = new List<Action<IikoFront, Func<IOrderStub, Order>>>();

            public Dictionary<NewOrderStub, Order> Created { get; } = new Dictionary<NewOrderStub, Order>();

            public INewOrderStub CreateOrder(ITable table)
            {
                var stub = new NewOrderStub();
                Changes.Add((front, resolve) => Created[stub] = front.CreateOrder((Table)table));
                return stub;
            }

            public IOrderGuestItemStub AddOrderGuest(string name, IOrderStub order)
            {
                var guest = new Guest { Name = name };
                Changes.Add((front, resolve) => resolve(order).Guests.Add(guest));
                return guest;
            }

            public void AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size)
            {
                Changes.Add((front, resolve) => front.AddItem(resolve(order), product, amount, (Guest)guest));
            }

            public void AddOrderServiceItem(IProduct service, IOrderStub order, IOrderGuestItemStub guest)
            {
                Changes.Add((front, resolve) => front.AddItem(resolve(order), service, 1, (Guest)guest));
            }

            public void SplitOrderCookingItem(decimal amount, IOrderStub order, IOrderCookingItem item)
            {
                Changes.Add((front, resolve) =>
                {
                    var changed = resolve(order);
                    var source = changed.Items.OfType<ProductItem>().First(i => i.Id == item.Id);
                    var part = (ProductItem)source.Copy(source.Guest);
                    part.Id = Guid.NewGuid();
                    part.Amount = amount;
                    source.Amount -= amount;
                    changed.Items.Insert(changed.Items.IndexOf(source) + 1, part);
                });
            }

            public IOrder Get(INewOrderStub order) => Created[(NewOrderStub)order].Snapshot();
        }
    }
}
