// Stand-in for the iikoFront SDK (Resto.Front.Api): the edit session, which gathers changes that SubmitChanges applies at once.
namespace Resto.Front.Api.Editors
{
    using Resto.Front.Api.Data.Assortment;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Organization.Sections;
    using Resto.Front.Api.Editors.Stubs;

    public interface IEditSession
    {
        INewOrderStub CreateOrder(ITable table);

        IOrderGuestItemStub AddOrderGuest(string name, IOrderStub order);

        void AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size);

        void AddOrderServiceItem(IProduct service, IOrderStub order, IOrderGuestItemStub guest);

        void SplitOrderCookingItem(decimal amount, IOrderStub order, IOrderCookingItem item);
    }

    public interface IEditSessionResult
    {
        IOrder Get(INewOrderStub order);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IOrderStub
    {
    }

    public interface INewOrderStub : IOrderStub
    {
    }

    public interface IOrderGuestItemStub
    {
    }
}
