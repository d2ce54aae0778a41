// Stand-in for the iikoFront SDK (Resto.Front.Api): the payment screen's operation context.
namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext
    {
    }
}
