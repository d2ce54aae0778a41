/*
 * End-to-end tests of the tariffing plugin: each builds a Host and drives its front as a cashier
 * would, with orders, products, leaving, bill, payment, menu buttons, the cafe session and
 * restarts. Each then checks the plugin's answer through the front's printed lines, the orders'
 * items and status, and each order's custom data. Many assertions match the plugin's exact Russian
 * messages, so changing a message text breaks them. Timers are awaited by polling with Host.Until,
 * and direct reactions with WaitForNotifications. PluginContext, CustomDataHandler and the timer
 * interval are static, and xUnit runs the tests of one class one after another, so no two of these
 * tests share them at once.
 */
using System;
using System.IO;
using System.Linq;
using Get.Plugin.Front.Tariffing.CardManagerDriver.DTOs;
using Get.Plugin.Front.Tariffing.FrontHost;
using Get.Plugin.Front.Tariffing.Handlers;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Get.Plugin.Front.Tariffing.Tests
{
    public class JobTests
    {
        [Fact]
        public void StartsWithTheEmployeesPinAndShutsDownWithAWrongOne()
        {
            // The default restaurant has an employee with pin "12344321". With that employee, the
            // plugin reports its start and adds three plugin-menu buttons.
            using (var host = new Host())
            {
                Assert.True(host.Shows("Плагин успешно запущен!"));
                Assert.Equal(3, host.Front.MenuButtons().Count);
            }

            // With that employee removed, the plugin reports a wrong pin and asks to be shut down,
            // which the front prints, and no button is added.
            using (var host = new Host(r => r.Employees.RemoveAll(e => e.Pin == "12344321")))
            {
                Assert.True(host.Shows("Указан некорректный пин-код"));
                Assert.True(host.Shows("The plugin asked to be shut down"));
                Assert.Empty(host.Front.MenuButtons());
            }
        }

        [Fact]
        public void TheCardFileIsWrittenFromTheTerminalAndReadBackByTheMenuButton()
        {
            // cards: false leaves no card file, so the plugin writes one at start from the
            // terminal's sections; five tables come out with an empty card.
            using (var host = new Host(cards: false))
            {
                var written = JsonConvert.DeserializeObject<RestSectionsInfo>(File.ReadAllText(host.CardFile));
                Assert.Equal(host.Restaurant.Sections.Select(s => s.Id), written.Sections.Select(s => s.Id));
                Assert.Equal(5, written.Sections.SelectMany(s => s.Tables).Count(t => t.Card == string.Empty));

                // The file is then edited by hand: a class is set, Host.Card is put on the first
                // table, and the second table is dropped.
                written.Sections[0].Class = "Male";
                written.Sections[0].Tables[0].Card = Host.Card;
                written.Sections[0].Tables.RemoveAt(1);
                File.WriteAllText(host.CardFile, JsonConvert.SerializeObject(written));
                // PressButton counts from 1, as the menu listing does, hence IndexOf plus one. A
                // caption that is not found gives 0.
                host.Front.PressButton(host.Front.MenuButtons().IndexOf("Get.Front.Tariffing: Обновить конфигурационный файл карт") + 1);

                var read = JsonConvert.DeserializeObject<RestSectionsInfo>(File.ReadAllText(host.CardFile));
                // The dropped table comes back, so the file is rebuilt from the terminal, yet the
                // card the test set is kept and CardHandler maps it to that table.
                Assert.Equal(new[] { 1, 2 }, read.Sections[0].Tables.Select(t => t.Number));
                Assert.Equal(Host.Card, read.Sections[0].Tables[0].Card);
                Assert.Equal(host.Restaurant.Sections[0].Tables[0].Id, CardHandler.RestSections.GetTableInfoByCard(Host.Card).Key.Id);
            }
        }

        [Fact]
        public void ABraceletReadOpensAnOrderAtItsTableWithTheGeneralTariff()
        {
            using (var host = new Host())
            {
                // A read with no card only prints "Card is empty". A card on no table prints the
                // creation failure and opens nothing.
                host.Read("No card");
                Host.Until(() => host.Shows("Card is empty"));
                host.Read("Card [FFFFFFFF]");
                Host.Until(() => host.Shows("Не удалось создать заказ после сканирования браслета."));
                Assert.Empty(PluginContext.Operations.GetOrders());

                // Host.Card is table 2's, so the order opens there. Its guest is named after the
                // table, and it holds products 101 and 201 and service 401.
                host.Read($"Card [{Host.Card}]");
                Host.Until(() => host.Shows("Заказ успешно создан"));
                host.Front.WaitForNotifications();
                var order = PluginContext.Operations.GetOrders().Single();
                Assert.Equal(2, order.Tables.Single().Number);
                Assert.Equal("2", order.Guests.Single().Name);
                Assert.Equal(new[] { "101", "201" }, order.Items.OfType<IOrderProductItem>().Select(i => i.Product.Number));
                Assert.Equal("401", order.Items.OfType<IOrderServiceItem>().Single().Service.Number);

                // A second read of the same bracelet is refused while its order exists, and there
                // is still one order.
                host.Read($"Card [{Host.Card}]");
                Host.Until(() => host.Shows("На данный браслет уже заведен столик #2"));
                Assert.Single(PluginContext.Operations.GetOrders());
            }
        }

        [Fact]
        public void StopServiceTimerStartsTheBraceletOrdersServiceAfterItsServiceCheque()
        {
            using (var host = new Host())
            {
                // This becomes order 1, the first in a fresh Host, which the later calls rely on.
                host.Read($"Card [{Host.Card}]");
                Host.Until(() => host.Shows("Заказ успешно создан"));
                host.Front.WaitForNotifications();
                // The bracelet order's service does not start on creation. Opening and leaving the
                // order prints it, and StopServiceTimer then starts the service within Until's ten
                // seconds.
                Assert.False(host.Service(1).IsStarted);

                host.Front.OpenOrder(1);
                host.Front.LeaveOrder();

                Host.Until(() => host.Service(1).IsStarted);
            }
        }

        [Fact]
        public void ADefaultTariffGetsItsServiceWhichStartsWhenThePrintedOrderIsLeft()
        {
            using (var host = new Host())
            {
                // On table 11, the guest is named "11", and article 104 brings in the service
                // without starting it.
                var number = host.Front.NewOrder(11);
                host.Front.AddProduct("104", 1);
                host.Front.WaitForNotifications();
                Assert.Equal("11", host.Order(number).Guests.Single().Name);
                Assert.False(host.Service(number).IsStarted);

                // Leaving starts the service at once, so no polling is needed.
                host.Front.LeaveOrder();
                host.Front.WaitForNotifications();
                Assert.True(host.Service(number).IsStarted);

                host.Front.OpenOrder(number);
                // A second 104 only brings a message for order 1 that counts 2 tariffs; the
                // service item stays single.
                host.Front.AddProduct("104", 1);
                host.Front.WaitForNotifications();
                Assert.True(host.Shows("В заказе 1 добавлено 2 тарифа"));
                Assert.Single(host.Order(number).Items.OfType<ServiceItem>());
            }
        }

        [Fact]
        public void APrintedStopProductStopsTheServiceForItsMinutes()
        {
            using (var host = new Host())
            {
                var number = host.DefaultTariffOrder();
                host.Front.OpenOrder(number);
                // Article 501 with amount 2: after leaving, the item is split into two of amount
                // 1, the service is stopped, and the order's data counts 2 minutes.
                host.Front.AddProduct("501", 2);
                host.Front.LeaveOrder();
                host.Front.WaitForNotifications();

                Assert.Equal(new[] { 1m, 1m }, host.Products(number, "501").Select(p => p.Amount));
                Assert.False(host.Service(number).IsStarted);
                Assert.Equal(2, host.Data(number).CountMinutes);

                // Setting StartTime two minutes back and saving the data lets the timer restart
                // the service.
                var data = host.Data(number);
                data.StartTime = DateTime.Now.AddMinutes(-2);
                CustomDataHandler.Save(data);
                Host.Until(() => host.Service(number).IsStarted);
            }
        }

        [Fact]
        public void TheBillIsRefusedWhileTheServiceRunsAndAddsRenewalsAfter()
        {
            // Service 401 gets a minimum duration of zero minutes for the first order.
            using (var host = new Host(r => r.Products.Single(p => p.Number == "401").MinimumDurationMinutes = 0))
            {
                var number = host.BraceletOrder();
                // While the service runs, the bill is refused and the order stays New.
                Assert.False(host.Front.PrintBill(number));
                Assert.Equal(OrderStatus.New, host.Order(number).Status);

                // Once the service is stopped by hand, the bill goes through, one unit of 301 is
                // added, and the order turns to Bill.
                host.Front.StopServiceByHand(number);
                Assert.True(host.Front.PrintBill(number));
                Assert.Equal(1m, host.Products(number, "301").Single().Amount);
                Assert.Equal(OrderStatus.Bill, host.Order(number).Status);

                // The sauna has no minimum now, and a hammam is added by hand: nothing to renew, and the bill goes on.
                var noMinimum = host.BraceletOrder(1);
                host.Front.StopServiceByHand(noMinimum);
                host.Restaurant.Products.Single(p => p.Number == "401").MinimumDurationMinutes = null;
                host.Front.OpenOrder(noMinimum);
                host.Front.AddProduct("402", 1);
                host.Front.WaitForNotifications();
                Assert.True(host.Front.PrintBill(noMinimum));
                Assert.Empty(host.Products(noMinimum, "301"));
            }
        }

        [Fact]
        public void PaymentBeforeTheBillOfARenewalTariffIsRefused()
        {
            using (var host = new Host())
            {
                // Paying a bracelet order before its bill is refused. The order stays New, and the
                // message asks to print the pre-bill.
                var number = host.BraceletOrder();
                Assert.False(host.Front.Pay(number));
                Assert.Equal(OrderStatus.New, host.Order(number).Status);
                Assert.True(host.Shows("необходимо распечатать пречек"));

                // The plugin restarts while the order stays on the screen: the order paid is still the one checked.
                host.Front.RestartPlugin();
                host.Front.WaitForNotifications();
                Assert.False(host.Front.Pay(number));
            }
        }

        [Fact]
        public void ADeletedOrdersDataIsRemovedByTheMenuButton()
        {
            using (var host = new Host())
            {
                // Deleting the order keeps its custom data, which Host.Data still finds because
                // Host.Order includes deleted orders. The button then removes it.
                var number = host.DefaultTariffOrder();
                host.Front.DeleteOrder(number);
                host.Front.WaitForNotifications();
                Assert.NotNull(host.Data(number));

                host.Front.PressButton(host.Front.MenuButtons().IndexOf("Get.Front.Tariffing: Удалить старые заказы и базы данных") + 1);
                Assert.Null(host.Data(number));
            }
        }

        [Fact]
        public void AServiceAddedToTheMenuIsUsedAfterTheMenuButtonUpdatesTheNomenclature()
        {
            using (var host = new Host())
            {
                // Service 404, and dish 105 whose DescriptionForeign names it, are added after the
                // plugin started. The nomenclature button is pressed before the order is made, and
                // then 105 brings in service 404.
                host.Restaurant.Products.Add(new Product { Id = Guid.NewGuid(), Number = "404", Name = "Кедровая бочка", Type = ProductType.Service, DescriptionForeign = "{\"service\":\"404\"}", MinimumDurationMinutes = 1 });
                host.Restaurant.Products.Add(new Product { Id = Guid.NewGuid(), Number = "105", Name = "Тариф бочка", Type = ProductType.Dish, DescriptionForeign = "{\"service\":\"404\"}" });
                host.Front.PressButton(host.Front.MenuButtons().IndexOf("Get.Front.Tariffing: Обновить номенклатуру") + 1);

                var number = host.Front.NewOrder(1);
                host.Front.AddProduct("105", 1);
                host.Front.WaitForNotifications();
                Assert.Equal("404", host.Service(number).Service.Number);
            }
        }

        [Fact]
        public void ARestartRechecksStopProductsAndDropsTheDataOfOrdersFoundNoMore()
        {
            using (var host = new Host())
            {
                var paid = host.DefaultTariffOrder(1);
                // The paid order's id is taken beforehand, because its custom data key,
                // "TariffingPlugin_" plus the id, is checked after the restart.
                var paidId = host.Order(paid).Id;
                host.Front.Pay(paid);
                var stopped = host.DefaultTariffOrder(2);
                host.Front.OpenOrder(stopped);
                // One unit of 501 stops the second order's service, and its StartTime is set back
                // 30 seconds.
                host.Front.AddProduct("501", 1);
                host.Front.LeaveOrder();
                host.Front.WaitForNotifications();
                var data = host.Data(stopped);
                data.StartTime = DateTime.Now.AddSeconds(-30);
                CustomDataHandler.Save(data);
                // Closing and reopening the cafe session leaves the service stopped; only the
                // restart starts it.
                host.Front.CloseCafeSession();
                host.Front.OpenCafeSession();
                Assert.False(host.Service(stopped).IsStarted);

                host.Front.RestartPlugin();
                host.Front.WaitForNotifications();

                Assert.True(host.Service(stopped).IsStarted);
                // The paid order's data is gone, read straight from the operations' custom data.
                Assert.Null(PluginContext.Operations.TryGetCustomData("TariffingPlugin_" + paidId));
            }
        }

        [Fact]
        public void StartServicesTimerStartsAServiceOnceItsOrderIsFree()
        {
            using (var host = new Host())
            {
                int Queued(int table)
                {
                    // Each order is marked open on another terminal before it is left, so its
                    // service cannot start then, and the plugin says it will start later.
                    var queued = host.Front.NewOrder(table);
                    host.Front.AddProduct("104", 1);
                    host.Front.WaitForNotifications();
                    host.Front.MarkOpenElsewhere(queued, true);
                    host.Front.LeaveOrder();
                    host.Front.WaitForNotifications();
                    return queued;
                }

                // Queued first: an order still edited elsewhere and a deleted one hold up no other.
                var edited = Queued(1);
                var deleted = Queued(2);
                var number = Queued(11);
                Assert.True(host.Shows("Услуга будет запущена позже."));
                Assert.False(host.Service(number).IsStarted);
                // The deleted order is deleted while still locked and only then released.
                host.Front.DeleteOrder(deleted);
                host.Front.MarkOpenElsewhere(deleted, false);

                // Until gets 35 seconds here rather than its default 10: Host shortens only
                // StopServiceTimer's interval, not StartServicesTimer's.
                host.Front.MarkOpenElsewhere(number, false);
                Host.Until(() => host.Service(number).IsStarted, 35);
                // The order still locked and the deleted one both stay unstarted.
                Assert.False(host.Service(edited).IsStarted);
                Assert.False(host.Service(deleted).IsStarted);

                // Started by hand on the other terminal, the queued order is left again: no second start.
                host.Front.StartServiceByHand(edited);
                host.Front.MarkOpenElsewhere(edited, false);
                host.Front.OpenOrder(edited);
                host.Front.LeaveOrder();
                host.Front.WaitForNotifications();
                Assert.True(host.Shows("is already running."));
            }
        }

        [Fact]
        public void LeavingAnOrderWithTheCafeSessionClosedShowsTheError()
        {
            using (var host = new Host())
            {
                var number = host.Front.NewOrder(1);
                host.Front.AddProduct("104", 1);
                host.Front.WaitForNotifications();
                // The session is closed after the tariff is added and before leaving. Leaving then
                // shows the closed-session error, and the service stays stopped.
                host.Front.CloseCafeSession();
                host.Front.LeaveOrder();
                host.Front.WaitForNotifications();

                Assert.True(host.Shows("Кассовая смена закрыта. Плагин тарификации не активен."));
                Assert.False(host.Service(number).IsStarted);
            }
        }
    }
}
