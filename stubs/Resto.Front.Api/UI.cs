// Stand-in for the iikoFront SDK (Resto.Front.Api): the view manager and printer handed to the plugin.
namespace Resto.Front.Api.UI
{
    using Resto.Front.Api.Data.View;

    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);

        IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings);
    }

    public interface IReceiptPrinter
    {
    }
}
