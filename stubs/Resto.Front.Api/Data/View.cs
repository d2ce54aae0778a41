// Stand-in for the iikoFront SDK (Resto.Front.Api): the input dialog's settings and results.
namespace Resto.Front.Api.Data.View
{
    public class ExtendedInputDialogSettings
    {
        public bool EnableCardSlider { get; set; }

        public string TabTitleBarcode { get; set; }
    }

    public interface IInputDialogResult
    {
    }

    public class CardInputDialogResult : IInputDialogResult
    {
        public CardInputDialogResult(string track2)
        {
            Track2 = track2;
        }

        public string Track2 { get; }
    }
}
