/*
 * Lists the three classes a tariffed order position can have.
 */
namespace Get.Plugin.Front.Tariffing.Enums
{
    public enum TariffClass
    {
        Male,
        Female,
        HistoryMale
    }
}
