// Stand-in for iikoFront's data: the restaurant read from restaurant.json, and the orders that the host keeps in memory.
namespace Get.Plugin.Front.Tariffing.FrontHost
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using Resto.Front.Api.Data.Assortment;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Organization;
    using Resto.Front.Api.Data.Organization.Sections;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Editors.Stubs;

    public class Restaurant
    {
        public Terminal Terminal { get; set; }

        public List<Employee> Employees { get; set; }

        public List<Section> Sections { get; set; }

        public List<Product> Products { get; set; }
    }

    public class Terminal : ITerminal, ITerminalSettings
    {
        public Guid Id { get; set; }

        public bool IsMainTerminal { get; set; }
    }

    public class Employee : ICredentials, IUser
    {
        public string Name { get; set; }

        public string Pin { get; set; }
    }

    public class Section : IRestaurantSection
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public List<Table> Tables { get; set; }

        IReadOnlyList<ITable> IRestaurantSection.Tables => Tables;
    }

    public class Table : ITable
    {
        public Guid Id { get; set; }

        public int Number { get; set; }
    }

    public class Product : IProduct, IRateSchedule
    {
        public Guid Id { get; set; }

        public string Number { get; set; }

        public string Name { get; set; }

        public ProductType Type { get; set; }

        public string DescriptionForeign { get; set; } = string.Empty;

        /// <summary>
        /// A service's minimum duration in minutes; a service always has a rate schedule.
        /// </summary>
        public double? MinimumDurationMinutes { get; set; }

        [JsonIgnore]
        public IRateSchedule RateSchedule => Type == ProductType.Service ? this : null;

        [JsonIgnore]
        public TimeSpan? MinimumDuration => MinimumDurationMinutes.HasValue ? TimeSpan.FromMinutes(MinimumDurationMinutes.Value) : (TimeSpan?)null;
    }

    public class Guest : IOrderGuestItem, IOrderGuestItemStub
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; }
    }

    public class NewOrderStub : INewOrderStub
    {
    }

    public abstract class OrderItem : IOrderItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public Guest Guest { get; set; }

        public bool Deleted { get; set; }

        public DateTime? PrintTime { get; set; }

        IOrderGuestItem IOrderItem.Guest => Guest;

        public virtual OrderItem Copy(Guest guest)
        {
            var copy = (OrderItem)MemberwiseClone();
            copy.Guest = guest;
            return copy;
        }
    }

    public class ProductItem : OrderItem, IOrderProductItem
    {
        public Product Product { get; set; }

        public decimal Amount { get; set; }

        public DateTime? CookingStartTime { get; set; }

        IProduct IOrderProductItem.Product => Product;
    }

    public class ServiceItem : OrderItem, IOrderServiceItem
    {
        public Product Service { get; set; }

        public List<ServicePeriod> Periods { get; set; } = new List<ServicePeriod>();

        public bool IsStarted => Periods.Any(p => p.End == null);

        public IRateSchedule RateSchedule => Service.RateSchedule;

        IProduct IOrderServiceItem.Service => Service;

        IReadOnlyList<IServicePeriod> IOrderServiceItem.Periods => Periods;

        public override OrderItem Copy(Guest guest)
        {
            var copy = (ServiceItem)base.Copy(guest);
            copy.Periods = Periods.Select(p => new ServicePeriod { Start = p.Start, End = p.End }).ToList();
            return copy;
        }
    }

    public class ServicePeriod : IServicePeriod
    {
        public DateTime Start { get; set; }

        public DateTime? End { get; set; }

        public TimeSpan ElapsedTime => (End ?? DateTime.Now) - Start;
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public int Number { get; set; }

        public OrderStatus Status { get; set; }

        public int Revision { get; set; }

        public Guid LastChangedTerminalId { get; set; }

        public Guid? StornedOrderId { get; set; }

        public DateTime? BillTime { get; set; }

        public List<Table> Tables { get; set; } = new List<Table>();

        public List<Guest> Guests { get; set; } = new List<Guest>();

        public List<OrderItem> Items { get; set; } = new List<OrderItem>();

        IReadOnlyList<ITable> IOrder.Tables => Tables;

        IReadOnlyList<IOrderGuestItem> IOrder.Guests => Guests;

        IReadOnlyList<IOrderItem> IOrder.Items => Items;

        /// <summary>
        /// The order as it stands now, which later changes leave as it is.
        /// </summary>
        public Order Snapshot()
        {
            var copy = (Order)MemberwiseClone();
            copy.Tables = new List<Table>(Tables);
            copy.Guests = Guests.Select(g => new Guest { Id = g.Id, Name = g.Name }).ToList();
            copy.Items = Items.Select(i => i.Copy(copy.Guests.First(g => g.Id == i.Guest.Id))).ToList();
            return copy;
        }
    }
}
