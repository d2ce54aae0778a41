/*
 * Turns readings from a serial card reader into new orders and keeps a JSON file of restaurant
 * sections and tables in step with the terminal. The constructor first runs CheckFile. CheckFile
 * either writes a skeleton file for staff to fill in, or loads the existing file into the shared
 * static RestSections, merges in the terminal's current sections and tables, and writes it back.
 * The constructor then hooks ScanCardHandler to the reader, so each reading is trimmed, cut down
 * to the text between brackets and passed to OrderHandler.TryCreateOrder. A plugin menu button
 * reruns CheckFile, so an edited file can be reloaded without a restart.
 */
using BeOpen.iiko.Front.HT;
using Get.Plugin.Front.Tariffing.CardManagerDriver.DTOs;
using Get.Plugin.Front.Tariffing.Extensions;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;

namespace Get.Plugin.Front.Tariffing.Handlers
{
    public class CardHandler : IDisposable
    {
        /// <summary>
        /// Every load and save in this class uses this one path inside the plugin's data storage
        /// folder.
        /// </summary>
        private readonly string _filePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "CardNumbers.json");
        private readonly CompositeDisposable _subs;
        private readonly KeyFoundHandler _handler;
        private readonly MFReader _entranceReader;
        /// <summary>
        /// Static, so all instances and any reader of RestSections share the last loaded config; it
        /// stays null until a load runs, including after a run that only writes the skeleton file.
        /// </summary>
        private static RestSectionsInfo _restSectionsInfo;

        public bool IsFinishHandleCard { get; private set; }
        public bool IsSettingCardModeOn { get; private set; }
        public static RestSectionsInfo RestSections => _restSectionsInfo;

        public CardHandler()
        {
            CheckFile();

            IsSettingCardModeOn = false;

            // The reader is given this delegate, so the readings it reports arrive in
            // ScanCardHandler.
            _handler += ScanCardHandler;
            _entranceReader = new MFReader(Properties.Settings.Default.MfReaderPort, _handler);

            // Holds the menu button subscription so Dispose can release it.
            _subs = new()
            {
                PluginContext.Operations.AddButtonToPluginsMenu("Get.Front.Tariffing: Обновить конфигурационный файл карт", _ =>
                {
                    CheckFile();
                })
            };
        }

        public void ScanCardHandler(string cardBites)
        {
            try
            {
                // Line breaks are trimmed first so the "no card" check and the bracket search see
                // only the payload.
                string cardNumber = cardBites.Trim(new char[] { '\r', '\n' });

                if (cardNumber.ToLower().Contains("no card"))
                {
                    PluginContext.Log.Info($"Card is empty");
                    return;
                }

                // Keeps the text between the first '[' and the first ']': for "UID[04A1]", '[' is
                // at 3 and ']' at 8, so the start is 4 and the length is 8 - 3 - 1 = 4, giving
                // "04A1". If ']' is absent, the length is negative, Substring throws and the catch
                // below logs it, so no order is made.
                cardNumber = cardNumber.Substring(cardNumber.IndexOf("[") + 1, cardNumber.IndexOf("]") - cardNumber.IndexOf("[") - 1);

                PluginContext.Log.Info($"Scanned card number: {cardNumber}");

                IsFinishHandleCard = false;

                // A null result means no order was created; staff see an error message for 15
                // seconds.
                IOrder order = OrderHandler.TryCreateOrder(cardNumber);

                if (order is null)
                {
                    PluginContext.Operations.AddErrorMessage($"Не удалось создать заказ после сканирования браслета.", "Get.Front.Tariffing", TimeSpan.FromSeconds(15));
                    PluginContext.Log.Error($"Failed create order by braslet scan.");
                    return;
                }

                PluginContext.Log.Info($"Order {order.Number} (id: {order.Id}). Order successfully created.");
                PluginContext.Operations.AddNotificationMessage($"Заказ успешно создан и добавлена услуга тарификации с базовыми товарами. Номер заказа: {order.Number}", "Get.Front.Tariffing", TimeSpan.FromSeconds(30));
            }
            catch (Exception ex)
            {
                // With advanced logging, the exception object (the inner one when present) goes to
                // the log; otherwise only its message text does.
                if (Properties.Settings.Default.AdvancedLogging)
                {
                    PluginContext.Log.Error($"Got error in ScanCardHandler.", ex.InnerException ?? ex);
                }
                else
                {
                    PluginContext.Log.Error($"Got error in ScanCardHandler.\n{ex.InnerException?.Message ?? ex.Message}");
                }
            }
        }

        /// <summary>
        /// If the file exists, it is loaded and merged. Otherwise a skeleton is built from the
        /// terminal's sections and tables, with the third field of each left empty; it is saved and
        /// staff are warned to fill it in. Errors are only logged.
        /// </summary>
        private void CheckFile()
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    InitCardConfig();
                    return;
                }

                RestSectionsInfo restSectionInfo = new RestSectionsInfo(PluginContext.Operations.GetHostTerminalRestaurantSections().Select(s => new Section(s.Id, s.Name, string.Empty,
                s.Tables.Select(t => new Table(t.Id, t.Number, string.Empty)).ToList()
                )).ToList());

                SaveToFile(restSectionInfo);
                PluginContext.Log.Info($"Fill tables in config - {_filePath}");
                PluginContext.Operations.AddWarningMessage($"Заполните конфиг столов - {_filePath}", "Tariffing");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"CheckFile error:\n{ex}");
            }
        }

        private void InitCardConfig()
        {
            try
            {
                // Replaces the shared config as a whole; if reading throws, the previous value
                // stays and staff get a notification.
                _restSectionsInfo = JsonConvert.DeserializeObject<RestSectionsInfo>(File.ReadAllText(_filePath));

                UpdateTableCardModel();

                // Writing back persists the Ids filled in by the merge and any sections or tables
                // that were appended.
                SaveToFile(_restSectionsInfo);
            }
            catch (Exception ex)
            {
                PluginContext.Operations.AddNotificationMessage($"Ошибка чтения - {_filePath}", "Tariffing");
                PluginContext.Log.Error($"InitCardConfig error:\n{ex}");
            }
        }

        /// <summary>
        /// A stored section matches a terminal section by Id, or by name when its stored Id is
        /// Guid.Empty. Unmatched terminal sections are appended whole, and stored sections the
        /// terminal no longer has are kept.
        /// </summary>
        private void UpdateTableCardModel()
        {
            var iikoRestSectionsInfo = new RestSectionsInfo(PluginContext.Operations.GetHostTerminalRestaurantSections().Select(s => new Section(
                s.Id,
                s.Name,
                string.Empty,
                s.Tables.Select(t => new Table(
                    t.Id,
                    t.Number,
                    ""
                    )).ToList()
                )).ToList());

            foreach (var iikoSection in iikoRestSectionsInfo.Sections)
            {
                var section = _restSectionsInfo.Sections.FirstOrDefault(x => x.Id == iikoSection.Id)
                    ?? _restSectionsInfo.Sections.FirstOrDefault(x => x.Name == iikoSection.Name && x.Id == Guid.Empty);
                if (section == null)
                {
                    _restSectionsInfo.Sections.Add(iikoSection);
                    continue;
                }
                UpdateHall(section, iikoSection);
            }
        }

        /// <summary>
        /// Copies the terminal's name and Id onto the stored section, then matches tables the same
        /// way: by Id, else by number where the stored Id is Guid.Empty. For example, a stored
        /// table 5 with an empty Id takes the terminal's Id and keeps its other fields; unmatched
        /// terminal tables are added with an empty third field.
        /// </summary>
        private void UpdateHall(Section section, Section iikoSection)
        {
            section.Name = iikoSection.Name;
            section.Id = iikoSection.Id;

            if (iikoSection.Tables is null)
            {
                return;
            }

            foreach (var iikoTable in iikoSection.Tables)
            {
                var table = section.Tables.FirstOrDefault(x => x.Id == iikoTable.Id)
                    ?? section.Tables.FirstOrDefault(x => x.Number == iikoTable.Number && x.Id == Guid.Empty);

                if (table == null)
                {
                    section.Tables.Add(iikoTable);
                    continue;
                }

                table.Number = iikoTable.Number;
                table.Id = iikoTable.Id;
            }
        }

        private void SaveToFile(RestSectionsInfo restSections)
        {
            // Overwrites the whole file with indented JSON.
            File.WriteAllText(_filePath, JsonConvert.SerializeObject(restSections, Formatting.Indented));
        }

        public void Dispose()
        {
            _subs?.Dispose();
        }
    }
}
