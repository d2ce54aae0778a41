// Stand-in for the iikoFront SDK (Resto.Front.Api): the menu's products as src/ reads them.
namespace Resto.Front.Api.Data.Assortment
{
    using System;

    public enum ProductType
    {
        Dish,
        Goods,
        Service
    }

    public interface IProduct
    {
        Guid Id { get; }

        string Number { get; }

        string Name { get; }

        ProductType Type { get; }

        string DescriptionForeign { get; }

        /// <summary>
        /// The rate schedule of a timed service; null for any other product.
        /// </summary>
        IRateSchedule RateSchedule { get; }
    }

    public interface IRateSchedule
    {
        TimeSpan? MinimumDuration { get; }
    }

    public interface IProductSize
    {
    }
}
