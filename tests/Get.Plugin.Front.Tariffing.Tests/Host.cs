/*
 * Builds a test fixture for the plugin: a new temp data folder, the restaurant from
 * IikoFront.LoadRestaurant changed by an optional callback, a CardNumbers.json written from its
 * sections unless cards is false, then a front started on all of these. Tests then drive Front,
 * check what it printed with Shows, poll timers with Until, feed card reads by appending lines to
 * a COM3 file, and reach orders and their custom data through PluginContext.Operations and
 * CustomDataHandler. DefaultTariffOrder and BraceletOrder build an order whose service runs, in
 * the two ways the tests use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Get.Plugin.Front.Tariffing.CardManagerDriver.DTOs;
using Get.Plugin.Front.Tariffing.DTOs;
using Get.Plugin.Front.Tariffing.FrontHost;
using Get.Plugin.Front.Tariffing.Handlers;
using Get.Plugin.Front.Tariffing.Timers;
using Newtonsoft.Json;
using Xunit;

namespace Get.Plugin.Front.Tariffing.Tests
{
    /// <summary>
    /// The stand-in iikoFront with the plugin started by it, in a data folder of its own.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        /// <summary>
        /// Table 2's card, "0A1B2C02" by CardOf; tests that read it expect the order to open at
        /// table 2.
        /// </summary>
        public static readonly string Card = CardOf(2);

        public Host(Action<Restaurant> change = null, bool cards = true)
        {
            // The interval is static, so this one-second value is set before this host's plugin
            // starts and stays for every later Host in the run.
            StopServiceTimer.Interval = TimeSpan.FromSeconds(1);
            // Format "N" gives 32 hex digits without hyphens, so each Host works in a new, empty
            // folder.
            DataDirectory = Path.Combine(Path.GetTempPath(), "tariffing-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDirectory);
            Restaurant = IikoFront.LoadRestaurant();
            // Runs before the card file is written and the front is built, so both see the changed
            // restaurant.
            change?.Invoke(Restaurant);
            if (cards)
            {
                // Classes go to sections by position: first "Male", second "Female", third
                // "HistoryMale". A restaurant with a fourth section makes classes[i] throw
                // IndexOutOfRangeException.
                var classes = new[] { "Male", "Female", "HistoryMale" };
                // Each table's card is CardOf its own number, so table 11 gets "0A1B2C11".
                var sections = Restaurant.Sections.Select((s, i) => new CardManagerDriver.DTOs.Section(s.Id, s.Name, classes[i],
                    s.Tables.Select(t => new CardManagerDriver.DTOs.Table(t.Id, t.Number, CardOf(t.Number))).ToList())).ToList();
                File.WriteAllText(CardFile, JsonConvert.SerializeObject(new RestSectionsInfo(sections)));
            }

            // Where Program passes Console.ReadLine as the reader, this passes one that always
            // answers with an empty string, so the front never waits on the console.
            Front = new IikoFront(Restaurant, DataDirectory, () => string.Empty);
            Front.StartPlugin();
            // Waits out the start's notifications, so the startup lines are already in Front.Lines
            // when a test checks them at once, as the first test does.
            Front.WaitForNotifications();
        }

        public IikoFront Front { get; }

        public Restaurant Restaurant { get; }

        public string DataDirectory { get; }

        public string CardFile => Path.Combine(DataDirectory, "CardNumbers.json");

        public bool Shows(string text)
        {
            // Locks on the list itself while scanning it. The match is by substring, so any line
            // holding "is already running." counts.
            lock (Front.Lines)
            {
                return Front.Lines.Any(line => line.Contains(text));
            }
        }

        public static void Until(Func<bool> condition, int seconds = 10)
        {
            // The condition is tried before any sleep, so one that is already true returns at
            // once. Otherwise it is polled every 100 ms, and the test fails by assertion once the
            // local clock passes the deadline.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "The condition did not come true in time.");
                Thread.Sleep(100);
            }
        }

        public void Read(string line)
        {
            // Appends the line and a "\n" to COM3 in the data folder. The tests feed card reads
            // this way, as "Card [0A1B2C02]" or "No card", then poll for the plugin's answer.
            File.AppendAllText(Path.Combine(DataDirectory, "COM3"), line + "\n");
        }

        public static string CardOf(int table) => $"0A1B2C{table:D2}";

        /// <summary>
        /// GetOrders(true) includes deleted orders. Single throws when no order or more than one
        /// has the number, and the cast throws for an order of another class.
        /// </summary>
        public Order Order(int number) => (Order)Resto.Front.Api.PluginContext.Operations.GetOrders(true).Single(o => o.Number == number);

        /// <summary>
        /// Deleted service items are skipped, and Single throws unless exactly one remains.
        /// </summary>
        public ServiceItem Service(int number) => Order(number).Items.OfType<ServiceItem>().Single(s => !s.Deleted);

        public List<ProductItem> Products(int number, string article) => Order(number).Items.OfType<ProductItem>().Where(p => !p.Deleted && p.Product.Number == article).ToList();

        /// <summary>
        /// Null when CustomDataHandler holds nothing for the order's id, as after the menu button
        /// that removes old orders' data.
        /// </summary>
        public CustomData Data(int number) => CustomDataHandler.TryGet(Order(number).Id, out var data) ? data : null;

        /// <summary>
        /// An order with the default tariff, printed, its service running.
        /// </summary>
        public int DefaultTariffOrder(int table = 1)
        {
            var number = Front.NewOrder(table);
            Front.AddProduct("104", 1);
            // Waits for the plugin to add the tariff's service before the order is left. Leaving
            // prints the items, and the tests find the service running right after.
            Front.WaitForNotifications();
            Front.LeaveOrder();
            Front.WaitForNotifications();
            return number;
        }

        /// <summary>
        /// An order opened by the bracelet's read at the table, printed, its service started by StopServiceTimer.
        /// </summary>
        public int BraceletOrder(int table = 2)
        {
            Read($"Card [{CardOf(table)}]");
            // Waits for the order's custom data as well as the order, so the plugin has finished
            // with it. Tables[0] assumes every order has a table.
            Until(() => Resto.Front.Api.PluginContext.Operations.GetOrders().Any(o => o.Tables[0].Number == table && CustomDataHandler.TryGet(o.Id, out _)));
            Front.WaitForNotifications();
            // Single throws if GetOrders() returns another order on the same table.
            var number = Resto.Front.Api.PluginContext.Operations.GetOrders().Single(o => o.Tables[0].Number == table).Number;
            Front.OpenOrder(number);
            Front.LeaveOrder();
            // StopServiceTimer, ticking every second here, starts the service. Until fails the
            // test after ten seconds.
            Until(() => Service(number).IsStarted);
            return number;
        }

        public void Dispose()
        {
            Front.Dispose();
            // Pauses 200 ms after the front is disposed, before the next Host is built.
            Thread.Sleep(200);
        }
    }
}
