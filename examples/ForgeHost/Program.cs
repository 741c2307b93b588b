// The host's part of the game: boots the game stand-in with the plugin, then reads typed
// commands, one a line, from standard input (see README.md). The game keeps running: one frame
// passes after each command.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

internal static class Program
{
    private static void Main()
    {
        // Boot also runs ten frames before the first command is read.
        List<BaseUnityPlugin> plugins = Game.Boot(System.Reflection.Assembly.Load("DynamicStorageForge"));
        var placed = new List<GameObject>();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Splits on whitespace but keeps a double-quoted run as one word without its quotes:
            // set General "Max Size" 5 gives set, General, Max Size, 5.
            string[] words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Value).ToArray();
            if (words.Length == 0)
                continue;
            // Blank lines print nothing and pass no frame.
            Console.WriteLine("> " + line);
            try
            {
                Run(words, placed, plugins);
            }
            catch (Exception exception)
            {
                // A missing word, a number that does not parse or a null container throws; the
                // message is printed and the loop goes on.
                Console.WriteLine("cannot do that: " + exception.Message);
            }
            // Checked after Run, so quit ends the loop even if its command threw.
            if (words[0] == "quit")
                return;
            EngineLoop.RunFrame(0.1f);
        }
    }

    private static void Run(string[] words, List<GameObject> placed, List<BaseUnityPlugin> plugins)
    {
        Player player = Player.m_localPlayer;
        // words[1] is read as a 1-based index into the placed pieces; anything else gives null,
        // and open, close, hover and put then throw.
        Container container = words.Length > 1 && int.TryParse(words[1], out int number) && number >= 1 && number <= placed.Count
            ? placed[number - 1].GetComponent<Container>()
            : null;
        switch (words[0])
        {
            case "pieces":
                foreach (GameObject piece in PieceManager.Instance.GetPieceTable(Jotunn.Configs.PieceTables.Hammer).m_pieces)
                    Console.WriteLine(piece.name + (piece.GetComponent<Piece>().m_icon ? " (icon)" : " (no icon)"));
                break;
            case "place":
                // Pieces sit 3 units apart on x, and the printed number is the count after the
                // add, so the first is 1 at x = 0.
                placed.Add(player.PlacePiece(PrefabManager.Instance.GetPrefab(words[1]), new Vector3(3f * placed.Count, 0f, 0f)));
                Console.WriteLine("placed " + words[1] + " as " + placed.Count);
                break;
            case "put":
                ItemData item = player.GiveItem(PrefabManager.Instance.GetPrefab(words[2]), int.Parse(words[3]));
                // Read before the move, which can lower m_stack as it tops up stacks already in
                // the container.
                int count = item.m_stack;
                container.GetInventory().MoveItemToThis(player.GetInventory(), item);
                // A stack that tops up the pile's stacks of the item ends in the last of them.
                Vector2i cell = container.GetInventory().GetAllItems().LastOrDefault(stored => stored.m_shared.m_name == item.m_shared.m_name)?.m_gridPos ?? default;
                // A refused move puts the item back, so its still being with the player is what
                // marks the refusal.
                Console.WriteLine(words[2] + " x" + count + (player.GetInventory().GetAllItems().Contains(item)
                    ? " refused: stays with the player"
                    : " now in " + words[1] + " at (" + cell.x + "," + cell.y + ")"));
                break;
            case "open":
                container.Interact(player);
                break;
            case "close":
                container.SetInUse(false);
                break;
            case "hover":
                Console.WriteLine(container.GetHoverText());
                break;
            case "hoveritem":
                Console.WriteLine(UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(words[1]), new Vector3(0f, 0f, -3f), Quaternion.identity)
                    .GetComponent<ItemDrop>().GetHoverText());
                break;
            case "key":
                EngineLoop.PressKey(Enum.Parse<KeyCode>(words[1]));
                break;
            case "set":
                plugins[0].Config[words[1], words[2]].SetSerializedValue(words[3]);
                break;
            case "wait":
                // Runs N*10 − 1 frames, and the frame Main runs after each command makes N
                // seconds: wait 2 gives 19 + 1 = 20 frames of 0.1 s.
                for (int frame = 1; frame < float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture) * 10f; frame++)
                    EngineLoop.RunFrame(0.1f);
                break;
            case "quit":
                // Unity defers Destroy, so one frame runs to carry it out before Main returns.
                plugins.ForEach(plugin => UnityEngine.Object.Destroy(plugin.gameObject));
                EngineLoop.RunFrame(0.1f);
                return;
            default:
                Console.WriteLine("unknown command: " + words[0]);
                break;
        }
    }
}
