/*
 * Keeps a list of delivery ids, loaded once from the front's custom data store under a fixed key
 * when the class is first used and written back whole as JSON after each change. The plugin adds
 * an id after closing a delivery and removes it when that delivery is no longer closed.
 */
using Newtonsoft.Json;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Get.Front.AutomaticallyCloseDeliveries
{
    public class ClosedDeliveriesCache
    {
        private const string CacheKeyName = "ClosedDeliveriesCache";

        private static List<Guid> Items { get; }

        static ClosedDeliveriesCache()
        {
            string cacheData = PluginContext.Operations.TryGetCustomData(CacheKeyName);
            Items = string.IsNullOrEmpty(cacheData)
                ? new List<Guid>()
                : JsonConvert.DeserializeObject<List<Guid>>(cacheData);
        }

        public static bool Contains(Guid deliveryOrderId)
        {
            return Items.Contains(deliveryOrderId);
        }

        public static void AddOrUpdate(Guid deliveryOrderId)
        {
            // An id already present is written back at its own index, so the list keeps one entry
            // per id, but it is still saved again.
            if (Items.Any(i => i.Equals(deliveryOrderId)))
            {
                var updateIndex = Items.FindIndex(i => i.Equals(deliveryOrderId));
                Items[updateIndex] = deliveryOrderId;
            }
            else
            {
                Items.Add(deliveryOrderId);
            }

            PluginContext.Operations.AddOrUpdateCustomData(CacheKeyName, JsonConvert.SerializeObject(Items));
        }

        public static void Delete(Guid deliveryOrderId)
        {
            if (Items.RemoveAll(i => i.Equals(deliveryOrderId)) > 0)
            {
                PluginContext.Operations.AddOrUpdateCustomData(CacheKeyName, JsonConvert.SerializeObject(Items));
            }
        }
    }
}
