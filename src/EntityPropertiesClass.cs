/*
 * Keeps a process-wide connection string and caches each type's public instance properties, so
 * reflection runs once per type and later calls reuse the stored array.
 */
using System;
using System.Reflection;
using System.Collections.Concurrent;

using Framework;

namespace Framework
{
    public static class ConnectionStringClass
    {
        /// <summary>
        /// connection string initialized by downstream project to use in selected repositories methods
        /// </summary>
        public static string ConnectionString { get; set; }
    }

    public abstract class EntityProperties
    {
        private static ConcurrentDictionary<Type, PropertyInfo[]> entityProperties = new ConcurrentDictionary<Type, PropertyInfo[]>();//多线程同时填充缓存

        public static PropertyInfo[] GetPropertiesFromType(Type entityType)
        {
            // The check and the store are separate steps, so concurrent first calls for one type
            // may each reflect; the indexer write lets the last one win instead of throwing.
            if (!entityProperties.ContainsKey(entityType))
            {
                PropertyInfo[] properties = entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
                entityProperties[entityType] = properties;
                return properties;
            }
            else
            {
                return entityProperties[entityType];
            }
        }
    }
}
