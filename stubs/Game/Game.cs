// Stand-in for the game's start, as the game and its plugin loader run it: the placeholder
// prefabs, the local player, the plugin loaded, the modding library's two registration events,
// then frames.
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

public static class Game
{
    public static List<BaseUnityPlugin> Boot(Assembly pluginAssembly)
    {
        GamePrefabs.Build();
        new GameObject("Player").AddComponent<Player>();
        List<BaseUnityPlugin> plugins = BaseUnityPlugin.LoadAll(pluginAssembly);
        PrefabManager.RaisePrefabsRegistered();
        PieceManager.RaisePiecesRegistered();
        for (int frame = 0; frame < 10; frame++)
            EngineLoop.RunFrame(0.1f);
        return plugins;
    }
}
