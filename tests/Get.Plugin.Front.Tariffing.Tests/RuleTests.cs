using System;
using System.Collections.Generic;
using Get.Plugin.Front.Tariffing.CardManagerDriver.DTOs;
using Get.Plugin.Front.Tariffing.Enums;
using Get.Plugin.Front.Tariffing.Exceptions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Get.Plugin.Front.Tariffing.Tests
{
    public class RuleTests
    {
        [Fact]
        public void GetTariffClassReadsTheClassOfTheTablesSection()
        {
            var tables = new Dictionary<string, Guid>();
            var sections = new List<Section>();
            foreach (var tariffClass in new[] { "Male", "Female", "HistoryMale", "Unisex" })
            {
                tables[tariffClass] = Guid.NewGuid();
                sections.Add(new Section(Guid.NewGuid(), tariffClass, tariffClass, new List<Table> { new Table(tables[tariffClass], sections.Count + 1, string.Empty) }));
            }

            var info = new RestSectionsInfo(sections);

            Assert.Equal(TariffClass.Male, info.GetTariffClass(tables["Male"]));
            Assert.Equal(TariffClass.Female, info.GetTariffClass(tables["Female"]));
            Assert.Equal(TariffClass.HistoryMale, info.GetTariffClass(tables["HistoryMale"]));
            Assert.Throws<ClassTariffException>(() => info.GetTariffClass(tables["Unisex"]));
            Assert.Throws<RestaurantSectionException>(() => info.GetTariffClass(Guid.NewGuid()));
        }
    }
}
