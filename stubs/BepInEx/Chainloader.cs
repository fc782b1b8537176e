// Stand-in for BepInEx's chainloader: adds the [BepInPlugin] classes of an assembly to a kept manager object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        public static GameObject ManagerObject;

        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            // (Re)create the manager when missing or destroyed (e.g. after EngineLoop.Reset).
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var loaded = new List<BaseUnityPlugin>();
            var types = assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin), false));
            foreach (var type in types)
            {
                var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                loaded.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
            }
            return loaded;
        }
    }
}
