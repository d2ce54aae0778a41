/*
 * Configuration model for card-based seating, read and written as JSON through Newtonsoft.Json.
 * Each Section carries a tariff class as text and a list of Table entries that bind platform table
 * ids to card codes. RestSectionsInfo holds the section list and answers two lookups: card to
 * platform table plus TariffClass, and table id to TariffClass. Both lookups turn the Class text
 * into a TariffClass by exact comparison with the DisplayName of Male, Female and HistoryMale.
 * DisplayName is the enum constant's Description text, or the constant name when it has none.
 */
namespace Get.Plugin.Front.Tariffing.CardManagerDriver.DTOs
{
    using Exceptions;
    using Extensions;
    using Newtonsoft.Json;
    using Resto.Front.Api;
    using Resto.Front.Api.Data.Organization.Sections;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Enums;

    public class Section
    {
        [JsonProperty("Id")]
        public Guid Id { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("Class")]
        public string Class { get; set; }

        [JsonProperty("Tables")]
        public List<Table> Tables { get; set; }

        public Section(Guid id, string name, string tariffClass, List<Table> tables)
        {
            this.Id = id;
            this.Name = name;
            this.Class = tariffClass;
            // Copies the given list, so later changes to the caller's list do not reach this
            // section; a null list throws ArgumentNullException.
            this.Tables = new List<Table>(tables);
        }
    }

    public class RestSectionsInfo
    {
        [JsonProperty("Sections")]
        public List<Section> Sections { get; set; }

        public RestSectionsInfo() { }

        public RestSectionsInfo(List<Section> sections)
        {
            // Keeps the caller's list itself, unlike Section, which copies its tables.
            this.Sections = sections;
        }

        /// <summary>
        /// Card matching is exact and case-sensitive. When a card appears more than once, the first
        /// section in list order wins, and within it the first table, so that table's Id is always
        /// found.
        /// </summary>
        public KeyValuePair<ITable, TariffClass> GetTableInfoByCard(string card)
        {
            Section section = Sections.FirstOrDefault(h => h.Tables.Any(t => t.Card == card))
                              ?? throw new RestaurantSectionException(string.Format("The restaurant section is incorrectly specified or not created (card:'{0}').", card));

            Guid tableGuid = (section ?? throw new Exception(string.Format("Table not found by card {0}.", card))).Tables.FirstOrDefault(t => t.Card == card).Id;

            TariffClass tariffClass;

            if (section.Class == TariffClass.Male.DisplayName())
            {
                tariffClass = TariffClass.Male;
            }
            else if (section.Class == TariffClass.Female.DisplayName())
            {
                tariffClass = TariffClass.Female;
            }
            else if (section.Class == TariffClass.HistoryMale.DisplayName())
            {
                tariffClass = TariffClass.HistoryMale;
            }
            else
            {
                throw new ClassTariffException("Tariff class not found.");
            }

            // The configured section and table ids must also exist among the host terminal's
            // platform sections. If either is absent, or a sections or tables list is null, the
            // chain yields null and a general Exception is thrown.
            ITable table = PluginContext.Operations.GetHostTerminalRestaurantSections()
                ?.FirstOrDefault(h => h.Id == section.Id)
                ?.Tables?.FirstOrDefault(t => t.Id == tableGuid);
            if (table == null)
                throw new Exception(
                                string.Format(
                                    "Table with id '{0}' not found in iikoRMS by card {1}.",
                                    tableGuid, card));

            return new KeyValuePair<ITable, TariffClass>(table, tariffClass);
        }

        public TariffClass GetTariffClass(Guid tableId)
        {
            // Takes the first section holding the id; a section whose Class is null is reported
            // the same way as a missing table.
            string tariffClass = Sections.FirstOrDefault(h => h.Tables.Any(t => t.Id == tableId))?.Class;
            if (tariffClass is null)
                throw new RestaurantSectionException(string.Format("Table with id {0} not found.", tableId));

            switch (tariffClass)
            {
                // Guarded var patterns are needed because DisplayName returns a runtime string,
                // which a constant case label cannot hold.
                case var _ when tariffClass == TariffClass.Male.DisplayName():
                    return TariffClass.Male;

                case var _ when tariffClass == TariffClass.Female.DisplayName():
                    return TariffClass.Female;

                case var _ when tariffClass == TariffClass.HistoryMale.DisplayName():
                    return TariffClass.HistoryMale;

                default:
                    throw new ClassTariffException(string.Format("Unknow tariff class for table with id {0}.", tableId));
            }

        }
    }
}
