// The start: plays the host's part and no more. BepInEx's Chainloader loads the built plug-in,
// the game starts its world and the local player spawns, frames are stepped so that the
// plug-in's coroutines run, and the log is printed as the game shows it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        string pluginDll = Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins", "DalbeVel.dll");
        Chainloader.LoadPlugins(pluginDll);
        StandInWorld.Start();
        EngineLoop.Step(600);

        HashSet<GameObject> vanilla = new HashSet<GameObject>(StandInContent.NetPrefabs);
        int inScene = StandInWorld.NetScene.m_prefabs.Count(prefab => prefab != null && !vanilla.Contains(prefab) && prefab.GetComponent<Piece>() != null);
        GameObject hammer = StandInWorld.ObjectDB.GetItemPrefab("Mivorio_MoltenHammer");
        PieceTable table = hammer == null ? null : hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        int inTable = table == null ? 0 : table.m_pieces.Count;
        Console.WriteLine("Summary: " + inScene + " plug-in pieces in ZNetScene, " + inTable + " in the Molten Hammer's piece table.");
        return 0;
    }
}
