/*
 * Tests the tariff rules: how tables map to a tariff class, how tariffs and stop products are read
 * from product descriptions, how a card leads to a table, how renewals are billed, and how the
 * card file is merged with the terminal's sections. Most tests build a Host, act on its Front and
 * Restaurant, and dispose it at the end. The assembly attribute turns off parallel test runs, so
 * Host instances are never live at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Get.Plugin.Front.Tariffing.CardManagerDriver.DTOs;
using Get.Plugin.Front.Tariffing.Enums;
using Get.Plugin.Front.Tariffing.Exceptions;
using Get.Plugin.Front.Tariffing.FrontHost;
using Get.Plugin.Front.Tariffing.Observers;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Get.Plugin.Front.Tariffing.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Each section carries one table and has its class name as both name and class, so each
        /// lookup shows how a class string maps to the enum.
        /// </summary>
        [Fact]
        public void GetTariffClassReadsTheClassOfTheTablesSection()
        {
            var tables = new Dictionary<string, Guid>();
            var sections = new List<CardManagerDriver.DTOs.Section>();
            foreach (var tariffClass in new[] { "Male", "Female", "HistoryMale", "Unisex" })
            {
                tables[tariffClass] = Guid.NewGuid();
                // Tables are numbered 1 to 4 because Count is read before Add, and each has an
                // empty card.
                sections.Add(new CardManagerDriver.DTOs.Section(Guid.NewGuid(), tariffClass, tariffClass, new List<CardManagerDriver.DTOs.Table> { new CardManagerDriver.DTOs.Table(tables[tariffClass], sections.Count + 1, string.Empty) }));
            }

            var info = new RestSectionsInfo(sections);

            Assert.Equal(TariffClass.Male, info.GetTariffClass(tables["Male"]));
            Assert.Equal(TariffClass.Female, info.GetTariffClass(tables["Female"]));
            Assert.Equal(TariffClass.HistoryMale, info.GetTariffClass(tables["HistoryMale"]));
            // A class string outside the enum, such as "Unisex", throws rather than falling back
            // to a default.
            Assert.Throws<ClassTariffException>(() => info.GetTariffClass(tables["Unisex"]));
            // A table that is in no section is a section error, not a class error.
            Assert.Throws<RestaurantSectionException>(() => info.GetTariffClass(Guid.NewGuid()));
        }

        [Fact]
        public void DescriptionsAreReadAsTariffsAndStopProducts()
        {
            using (var host = new Host())
            {
                Product Article(string number) => host.Restaurant.Products.Single(p => p.Number == number);
                ProductItem Item(string number) => new ProductItem { Product = Article(number) };

                Assert.True(DescriptionObserver.TryGetGeneralTariff(Article("101"), TariffClass.Male, out var male));
                // Product 101's description gives a Male general tariff with service 401, renewal
                // 301 and exactly one additional article, 201.
                Assert.Equal(new[] { "401", "301", "201", "Male" }, new[] { male.ServiceArticle, male.RenewalArticle, male.AdditionalArticles.Single(), male.Class });
                Assert.False(DescriptionObserver.TryGetGeneralTariff(Article("101"), TariffClass.Female, out _));
                Assert.False(DescriptionObserver.TryGetGeneralTariff(Article("104"), TariffClass.Male, out _));

                // Line breaks and spaces inside the description JSON still parse.
                var spaced = new Product { Name = "Тариф", DescriptionForeign = "{ \"service\": \"402\",\n \"renewal\": \"301\" }" };
                Assert.True(DescriptionObserver.TryGetTariff(spaced, out var tariff));
                Assert.Equal(new[] { "402", "301" }, new[] { tariff.ServiceArticle, tariff.RenewalArticle });
                Assert.True(DescriptionObserver.TryGetTariff(Article("104"), out var plain));
                // A tariff without a renewal key leaves RenewalArticle null.
                Assert.Null(plain.RenewalArticle);
                Assert.False(DescriptionObserver.TryGetTariff(Article("201"), out _));
                // A non-numeric service article throws instead of returning false, unlike a
                // product that is simply not a tariff.
                Assert.Throws<TariffException>(() => DescriptionObserver.TryGetTariff(new Product { Name = "Тариф", DescriptionForeign = "{\"service\":\"A401\"}" }, out _));

                Assert.True(DescriptionObserver.TryGetStopProducts(Item("501"), out var stop));
                Assert.Equal(1, stop.CountMinutes);

                // Of the three items, 104 is the only default tariff, 101 is the only general one,
                // and the stop product 501 is neither.
                Assert.Equal(new[] { false, true, false }, new[] { "101", "104", "501" }.Select(n => DescriptionObserver.IsDefaultTariff(Item(n))));
                Assert.Equal(new[] { true, false, false }, new[] { "101", "104", "501" }.Select(n => DescriptionObserver.IsGeneralTariff(Item(n))));
            }
        }

        [Fact]
        public void GetTableInfoByCardFindsTheTerminalsTableAndTheSectionsClass()
        {
            using (var host = new Host())
            {
                // The Host writes the card file when it starts, and it is read back here as the
                // lookup input.
                var info = JsonConvert.DeserializeObject<RestSectionsInfo>(File.ReadAllText(host.CardFile));

                // Card 11 sits on the first table of the second section, whose class is Female.
                var found = info.GetTableInfoByCard(Host.CardOf(11));
                Assert.Equal(host.Restaurant.Sections[1].Tables[0].Id, found.Key.Id);
                Assert.Equal(TariffClass.Female, found.Value);

                Assert.Throws<RestaurantSectionException>(() => info.GetTableInfoByCard("FFFFFFFF"));
                info.Sections[1].Class = "Unisex";
                Assert.Throws<ClassTariffException>(() => info.GetTableInfoByCard(Host.CardOf(11)));
                // With its Id replaced, the first section's table no longer matches a terminal
                // table, so card 1 ends in a plain Exception.
                info.Sections[0].Tables[0].Id = Guid.NewGuid();
                Assert.Contains("not found in iikoRMS", Assert.Throws<Exception>(() => info.GetTableInfoByCard(Host.CardOf(1))).Message);
            }
        }

        [Fact]
        public void RenewalsPayForEachStartedPeriodOverTheMinimumLessThoseInTheOrder()
        {
            using (var host = new Host())
            {
                var service = host.Restaurant.Products.Single(p => p.Number == "401");
                var below = host.BraceletOrder(1);
                var over = host.BraceletOrder(2);
                // The service is stopped by hand on both orders before their bills are printed.
                host.Front.StopServiceByHand(below);
                host.Front.StopServiceByHand(over);

                Assert.True(host.Front.PrintBill(below));
                // A stay below the minimum gets no renewal.
                Assert.Empty(host.Products(below, "301"));

                // As if the service ran 10.5 minutes over its minimum: two started periods of 10 minutes.
                service.MinimumDurationMinutes = -10.5;
                host.Front.OpenOrder(over);
                host.Front.AddProduct("301", 1);
                host.Front.LeaveOrder();
                // Wait until the observers have handled the left order before the bill is built.
                host.Front.WaitForNotifications();
                Assert.True(host.Front.PrintBill(over));
                // Two started periods less the one renewal already in the order adds one, so the
                // bill holds the hand-added line and one added line, each of amount 1.
                Assert.Equal(new[] { 1m, 1m }, host.Products(over, "301").Select(p => p.Amount));
            }
        }

        [Fact]
        public void TheCardFileIsMergedWithTheTerminalsSectionsByIdOrByNameAndNumber()
        {
            // cards: false, so the card file written below is the only input to the merge.
            using (var host = new Host(cards: false))
            {
                var male = host.Restaurant.Sections[0];
                // Empty Guids force the match by section name and table number, not by Id.
                var file = new RestSectionsInfo(new List<CardManagerDriver.DTOs.Section>
                {
                    new CardManagerDriver.DTOs.Section(Guid.Empty, male.Name, "Male", new List<CardManagerDriver.DTOs.Table> { new CardManagerDriver.DTOs.Table(Guid.Empty, 1, Host.CardOf(1)) })
                });
                File.WriteAllText(host.CardFile, JsonConvert.SerializeObject(file));
                // Menu buttons are pressed by a 1-based position, hence IndexOf + 1.
                host.Front.PressButton(host.Front.MenuButtons().IndexOf("Get.Front.Tariffing: Обновить конфигурационный файл карт") + 1);

                var merged = JsonConvert.DeserializeObject<RestSectionsInfo>(File.ReadAllText(host.CardFile));
                // Every terminal section appears in the merged file, in the terminal's order and
                // with its Id.
                Assert.Equal(host.Restaurant.Sections.Select(s => s.Id), merged.Sections.Select(s => s.Id));
                Assert.Equal("Male", merged.Sections[0].Class);
                Assert.Equal(male.Tables.Select(t => t.Id), merged.Sections[0].Tables.Select(t => t.Id));
                // Table 1 keeps its card from the file, and the section's other table is added
                // with an empty card.
                Assert.Equal(new[] { Host.CardOf(1), string.Empty }, merged.Sections[0].Tables.Select(t => t.Card));
            }
        }
    }
}
