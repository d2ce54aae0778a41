// Stand-in for the iikoFront SDK (Resto.Front.Api): orders and their items as src/ reads them.
namespace Resto.Front.Api.Data.Orders
{
    using System;
    using System.Collections.Generic;
    using Resto.Front.Api.Data.Assortment;
    using Resto.Front.Api.Data.Organization.Sections;
    using Resto.Front.Api.Editors.Stubs;

    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted,
        WRITTEN_OFF
    }

    public interface IOrder : IOrderStub
    {
        Guid Id { get; }

        int Number { get; }

        OrderStatus Status { get; }

        int Revision { get; }

        Guid LastChangedTerminalId { get; }

        Guid? StornedOrderId { get; }

        DateTime? BillTime { get; }

        IReadOnlyList<ITable> Tables { get; }

        IReadOnlyList<IOrderGuestItem> Guests { get; }

        IReadOnlyList<IOrderItem> Items { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
    }

    public interface IOrderGuestItem
    {
        Guid Id { get; }

        string Name { get; }
    }

    public interface IOrderItem
    {
        Guid Id { get; }

        IOrderGuestItem Guest { get; }

        bool Deleted { get; }

        DateTime? PrintTime { get; }
    }

    public interface IOrderCookingItem : IOrderItem
    {
        decimal Amount { get; }

        DateTime? CookingStartTime { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem
    {
        IProduct Product { get; }
    }

    public interface IOrderServiceItem : IOrderItem
    {
        IProduct Service { get; }

        IRateSchedule RateSchedule { get; }

        bool IsStarted { get; }

        IReadOnlyList<IServicePeriod> Periods { get; }
    }

    public interface IServicePeriod
    {
        /// <summary>
        /// The time the service ran in this period; up to now while the period is open.
        /// </summary>
        TimeSpan ElapsedTime { get; }
    }
}
