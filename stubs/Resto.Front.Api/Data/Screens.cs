// Stand-in for the iikoFront SDK (Resto.Front.Api): the screens that ScreenChanged reports.
namespace Resto.Front.Api.Data.Screens
{
    using Resto.Front.Api.Data.Orders;

    public interface IScreen
    {
    }

    public interface IScreenWithOrder : IScreen
    {
        IOrder Order { get; }
    }

    public interface IOrderEditScreen : IScreenWithOrder
    {
    }

    public interface IOrderPayScreen : IScreenWithOrder
    {
    }
}
