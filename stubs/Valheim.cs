// Stand-in for Valheim, the game that hosts the plug-in (not rebuilt): the session (ZNet) and
// its routed RPCs, the local player and inventory, the item database, translations, the HUD
// and the console. What the game would show a player is written to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // Como o jogo decide a sessão: servidor, e aberto a outros (senão é single-player).
    public static bool m_isServer = true;
    public static bool m_openServer = true;
    public static bool IsSinglePlayer => m_isServer && !m_openServer;

    // Peers conectados a este servidor.
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc(m_isServer);
    }

    public bool IsServer() => m_isServer;

    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    public readonly long m_id = Random.Shared.NextInt64(1, long.MaxValue);
    private readonly long m_serverPeerID;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    // Chamadas para outros peers, como saíram pela rede.
    public readonly List<(long Target, string Method, ZPackage Parameters)> m_sent = new List<(long, string, ZPackage)>();

    public ZRoutedRpc(bool isServer)
    {
        m_serverPeerID = isServer ? m_id : Random.Shared.NextInt64(1, long.MaxValue);
    }

    public long GetServerPeerID() => m_serverPeerID;

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, parameters) => f(sender, (T)parameters.Read(typeof(T)));
    }

    // Uma chamada para o próprio id roda já (o jogador do host e o seu servidor).
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Only an exact match with this peer's id runs locally. In the game, the
        // ZRoutedRpc.Everybody target (0) also runs on the local peer before it is broadcast, but
        // here it is only recorded in m_sent.
        if (targetPeerID == m_id)
            Deliver(m_id, methodName, parameters);
        else
            m_sent.Add((targetPeerID, methodName, ZPackage.Pack(parameters)));
    }

    // O lado da rede: entrega uma chamada que um peer enviou.
    public void Deliver(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out Action<long, ZPackage> f))
            f(sender, ZPackage.Pack(parameters));
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    // Serializa os parâmetros como na rede; quem recebe lê do início.
    internal static ZPackage Pack(object[] parameters)
    {
        var package = new ZPackage();
        foreach (object parameter in parameters)
        {
            switch (parameter)
            {
                case string s: package.Write(s); break;
                case int i: package.Write(i); break;
                case bool b: package.Write(b); break;
                case ZPackage p: package.Write(p); break;
                default: throw new ArgumentException("Unsupported RPC parameter: " + parameter);
            }
        }
        return new ZPackage(package.GetArray());
    }

    internal object Read(Type type)
    {
        if (type == typeof(string)) return ReadString();
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException("Unsupported RPC parameter: " + type);
    }

    public void Write(string data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);

    public void Write(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public ZPackage ReadPackage() => new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32()));

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public string m_playerName = "";
    private readonly Inventory m_inventory = new Inventory();

    public string GetPlayerName() => m_playerName;

    public Inventory GetInventory() => m_inventory;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool notifyOnce = true)
    {
        Console.WriteLine($"[{type}] {msg}");
    }
}

// Uma grade de 8×4 espaços, como a do jogador.
public class Inventory
{
    private const int Slots = 8 * 4;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    private IEnumerable<ItemDrop.ItemData> FreeStacks(ItemDrop.ItemData item) =>
        m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack < i.m_shared.m_maxStackSize);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0)
            stack = item.m_stack;
        int room = FreeStacks(item).Sum(i => i.m_shared.m_maxStackSize - i.m_stack)
            + (Slots - m_inventory.Count) * item.m_shared.m_maxStackSize;
        return room >= stack;
    }

    // Completa as pilhas do mesmo item e depois ocupa espaços vazios; o que sobra fica em item.m_stack.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int added = item.m_stack;
        foreach (ItemDrop.ItemData free in FreeStacks(item).ToList())
        {
            int moved = Math.Min(item.m_stack, free.m_shared.m_maxStackSize - free.m_stack);
            free.m_stack += moved;
            item.m_stack -= moved;
        }
        while (item.m_stack > 0 && m_inventory.Count < Slots)
        {
            ItemDrop.ItemData slot = item.Clone();
            slot.m_stack = Math.Min(item.m_stack, item.m_shared.m_maxStackSize);
            item.m_stack -= slot.m_stack;
            m_inventory.Add(slot);
        }
        Console.WriteLine($"Inventory: +{added - item.m_stack} {item.m_shared.m_name} (quality {item.m_quality})");
        return item.m_stack == 0;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public readonly List<GameObject> m_items = new List<GameObject>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared;
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
        }
    }

    // Solta o item no chão diante do jogador.
    public static void DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // Nothing is spawned and the method returns void, whereas the game instantiates the item's
        // drop prefab at that spot and returns its ItemDrop.
        Console.WriteLine($"Dropped on the ground at {position}: {amount} {item.m_shared.m_name} (quality {item.m_quality})");
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public void AddWord(string key, string value) => m_translations[key] = value;

    // Troca cada `$chave` pela sua palavra.
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notifyOnce = false, bool addToHistory = true)
    {
        Console.WriteLine($"[{type}] {text}");
    }
}

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
    }

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    // Os plug-ins acrescentam os seus comandos depois dos do jogo.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        new ConsoleCommand("help", "lists the commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values)
                Console.WriteLine($"{command.Command} - {command.Description}");
        });
    }

    // Roda uma linha digitada no console.
    public static void TryRunCommand(string text)
    {
        string[] args = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0)
            return;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
            command.RunAction(new ConsoleEventArgs { Args = args, FullLine = text });
        else
            Console.WriteLine("Unknown command: " + args[0]);
    }
}
