// Stand-in for the iikoFront SDK (Resto.Front.Api): the plugin context and services that src/ calls, written from those callers.
namespace Resto.Front.Api
{
    using System;
    using System.Collections.Generic;
    using Resto.Front.Api.Data.Assortment;
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Organization;
    using Resto.Front.Api.Data.Organization.Sections;
    using Resto.Front.Api.Data.Screens;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Editors;
    using Resto.Front.Api.OperationContexts;
    using Resto.Front.Api.UI;

    /// <summary>
    /// What the host hands the plugin; the host sets every member before it creates the plugin.
    /// </summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }

        public static INotificationService Notifications { get; set; }

        public static ILog Log { get; set; }

        public static IIntegrationService Integration { get; set; }

        /// <summary>
        /// What the host does when the plugin asks to be stopped.
        /// </summary>
        public static Action ShutdownHandler { get; set; }

        public static void Shutdown()
        {
            ShutdownHandler?.Invoke();
        }
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message);

        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }

        IObservable<IScreen> ScreenChanged { get; }

        IObservable<(IOrder order, IOperationService operationService)> BeforeDeleteOrder { get; }

        IObservable<(IOrder order, IOperationService operationService, IViewManager viewManager)> ServiceChequePrinted { get; }

        IObservable<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill { get; }

        IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
    }

    public interface IOperationService
    {
        ICredentials AuthenticateByPin(string pin);

        string TryGetCustomData(string key);

        void AddOrUpdateCustomData(string key, string value);

        void TryRemoveCustomData(string key);

        void AddNotificationMessage(string message, string source, TimeSpan? duration = null);

        void AddWarningMessage(string message, string source, TimeSpan? duration = null);

        void AddErrorMessage(string message, string source, TimeSpan? duration = null);

        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter receiptPrinter)> onClick);

        ITerminal GetHostTerminal();

        ITerminalSettings GetHostTerminalSettings();

        IReadOnlyList<IRestaurantSection> GetHostTerminalRestaurantSections();

        ITable GetTableById(Guid tableId);

        IReadOnlyList<IProduct> GetActiveProducts();

        bool IsAllCafeSessionsOpen();

        IOrder GetOrderById(Guid orderId);

        IOrder TryGetOrderById(Guid orderId);

        IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeDeliveryOrders = false);

        IEditSession CreateEditSession();

        IEditSessionResult SubmitChanges(IEditSession editSession, ICredentials credentials);

        void TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> edit);

        IOrderGuestItem AddOrderGuest(string name, IOrder order, ICredentials credentials);

        void RenameOrderGuest(Guid guestId, string name, IOrder order, ICredentials credentials);

        void AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuestItem guest, IProductSize size, ICredentials credentials);

        void AddOrderServiceItem(IProduct service, IOrder order, IOrderGuestItem guest, ICredentials credentials);

        void StartService(IOrder order, IOrderServiceItem serviceItem, ICredentials credentials);

        void StopService(IOrder order, IOrderServiceItem serviceItem, ICredentials credentials);

        void PrintOrderItems(IOrder order, IEnumerable<IOrderCookingItem> items, ICredentials credentials);
    }
}
