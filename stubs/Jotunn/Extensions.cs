// Stand-in for the modding library (Jotunn.Extensions): copying a component onto a game object,
// and binding a config entry whose description carries the synced flag and order.
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Jotunn.Extensions
{
    public static class GameObjectExtension
    {
        /// <summary>
        /// Adds a component of the same type and copies its fields as the engine copies them.
        /// </summary>
        public static T AddComponentCopy<T>(this GameObject gameObject, T duplicate) where T : Component
        {
            T target = (T)gameObject.AddComponent(duplicate.GetType());
            Object.CopyFields(duplicate, target, new Dictionary<Object, Object>());
            return target;
        }
    }

    public static class ConfigFileExtensions
    {
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile configFile, string section, string key, T defaultValue,
            string description, bool synced = true, int? order = null, AcceptableValueBase acceptableValues = null)
        {
            return configFile.Bind(section, key, defaultValue,
                new ConfigDescription(description, acceptableValues, new SyncedConfigTags { IsAdminOnly = synced, Order = order }));
        }
    }

    /// <summary>
    /// What a description made by BindConfig carries beside its text and acceptable values.
    /// </summary>
    internal sealed class SyncedConfigTags
    {
        public bool IsAdminOnly;
        public int? Order;
    }
}
