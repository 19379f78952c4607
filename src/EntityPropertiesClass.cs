using System;
using System.Reflection;
using System.Collections.Generic;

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
        private static Dictionary<Type, PropertyInfo[]> entityProperties = new Dictionary<Type, PropertyInfo[]>();

        public static PropertyInfo[] GetPropertiesFromType(Type entityType)
        {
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
