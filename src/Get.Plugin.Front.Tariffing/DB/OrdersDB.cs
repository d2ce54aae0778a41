/*
 * Keeps order ids, as their string form, in the OrderIds collection of OrderInfo.db in the
 * plugin's data storage directory. The fields are static, so the constructor must run before any
 * static method, and Dispose closes the shared database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Get.Common.Cache;
using Resto.Front.Api;

namespace Get.Plugin.Front.Tariffing.DB
{
	class OrdersDB : IDisposable
	{
		const string _dbName = "OrderInfo.db";
		const string _collName = "OrderIds";
		static DataBase _db;
		static LiteDatabaseCollection<string> _orderIds;


		public OrdersDB()
		{
			_db = new DataBase(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), _dbName));
			_orderIds = _db.CreateNewCollection<string>(_collName);
		}

		public static void Add(Guid orderId)
		{
			_orderIds.Add(orderId.ToString());
		}

		public static bool Contains(Guid orderId)
		{
			return _orderIds.GetAllEntities().FirstOrDefault(i => i == orderId.ToString()) != null;
		}

		public static List<string> GetAll()
		{
			// Returns a new list, which is empty when the collection yields null.
			return new List<string>(_orderIds.GetAllEntities() ?? new List<string>());
		}

		public static void Remove(Guid orderId)
		{
			_orderIds.Remove(orderId.ToString());
		}

		public void Dispose()
		{
			_db?.Dispose();
		}
	}
}
