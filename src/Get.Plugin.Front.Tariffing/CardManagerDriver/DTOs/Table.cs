/*
 * One table entry in the sections configuration, binding a platform table id and number to the
 * card code that selects it.
 */
namespace Get.Plugin.Front.Tariffing.CardManagerDriver.DTOs
{
    using Newtonsoft.Json;
    using System;

    public class Table
    {
        [JsonProperty("Id")]
        public Guid Id { get; set; }

        [JsonProperty("Number")]
        public int Number { get; set; }

        /// <summary>
        /// Compared with plain string equality, so case and spacing must match exactly.
        /// </summary>
        [JsonProperty("Card")]
        public string Card { get; set; }

        public Table(Guid id, int number, string card)
        {
            this.Id = id;
            this.Number = number;
            this.Card = card;
        }
    }
}
