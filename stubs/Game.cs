// Stand-in for Lethal Company's own types, the ones the plug-in reads and patches, with the game
// behaviour it leans on: terminal words and purchases, credits and upgrades kept in step across
// players, landing and leaving, the HUD's scan and tips, and saving. Not the game: a plain
// replacement. Methods that plug-ins patch are kept from inlining.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public int levelID;
    public bool planetHasTime = true, spawnEnemiesAndScrap = true;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
}

[Serializable] public class SpawnableEnemyWithRarity { public EnemyType enemyType; public int rarity; }
[Serializable] public class SpawnableItemWithRarity { public Item spawnableItem; public int rarity; }
public class EnemyType : ScriptableObject { public string enemyName; public GameObject enemyPrefab; }
public class Item : ScriptableObject { public string itemName; public bool isScrap; public GameObject spawnPrefab; }
public class EnemyAI : NetworkBehaviour { public EnemyType enemyType; }
public class ScanNodeProperties : MonoBehaviour { public string headerText; public int nodeType; }

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isInShipRoom, isInElevator, deactivated;
}

[Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public int unlockableType;
    public bool alwaysInStock, IsPlaceable, spawnPrefab, hasBeenUnlockedByPlayer;
    public int maxNumber;
}

public class UnlockablesList : ScriptableObject { public List<UnlockableItem> unlockables = new List<UnlockableItem>(); }

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText, isConfirmationNode, buyUnlockable;
    public int shipUnlockableID = -1, itemCost;
    public CompatibleNoun[] terminalOptions = Array.Empty<CompatibleNoun>();
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = Array.Empty<CompatibleNoun>();
    public TerminalNode specialKeywordResult;
}

[Serializable] public class CompatibleNoun { public TerminalKeyword noun; public TerminalNode result; }
public class TerminalNodesList : ScriptableObject { public TerminalKeyword[] allKeywords = Array.Empty<TerminalKeyword>(); }

public class ManualCameraRenderer : MonoBehaviour { public MeshRenderer mesh; public int materialIndex; }
public class HangarShipDoor : MonoBehaviour { }
public class StartMatchLever : MonoBehaviour { }
public class ItemCharger : MonoBehaviour { }
public class ShipTeleporter : MonoBehaviour { }
public class UnlockableSuit : MonoBehaviour { }
public class PlaceableShipObject : MonoBehaviour { }
public class InteractTrigger : MonoBehaviour { }

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour { }
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;
    public float normalizedTimeOfDay;
    public int numberOfHours = 18;
    void Awake() { Instance = this; }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    void Awake() { Instance = this; }

    /// <summary>
    /// The game shows this tip on the HUD; this stub only prints the header and body and ignores
    /// the other arguments.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
        => Console.WriteLine($"[Tip] {headerText}: {bodyText}");

    // The scanner showing a node: what a player sees when the scan pings it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AssignNodeToUIElement(ScanNodeProperties node) => Console.WriteLine($"[Scan] {node.headerText}");
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public SelectableLevel[] levels = Array.Empty<SelectableLevel>();
    public SelectableLevel currentLevel;
    public int randomMapSeed, overrideSeedNumber;
    public bool overrideRandomSeed;
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, shipLeftAutomatically;
    public Transform elevatorTransform;
    public Collider shipInnerRoomBounds;
    public ManualCameraRenderer mapScreen, securityCameraScreen;
    public TextMeshProUGUI screenLevelDescription;
    public AudioSource ship3DAudio;
    public UnlockablesList unlockablesList;

    const string Unlock = "LC.Unlock", Buy = "LC.Buy";

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        Instance = this;
        var nm = NetworkManager.Singleton;
        if (nm?.CustomMessagingManager == null) return;
        nm.CustomMessagingManager.RegisterNamedMessageHandler(Unlock, (_, r) =>
        {
            r.ReadValueSafe(out int id);
            unlockablesList.unlockables[id].hasBeenUnlockedByPlayer = true;
        });
        nm.CustomMessagingManager.RegisterNamedMessageHandler(Buy, (_, r) =>
        {
            r.ReadValueSafe(out int id);
            r.ReadValueSafe(out int credits);
            if (IsServer) BuyShipUnlockableServerRpc(id, credits);
        });
        // A joining player gets the credits and the upgrades aboard.
        nm.OnClientConnectedCallback += id =>
        {
            if (this == null || !IsServer || id == NetworkManager.ServerClientId) return;
            var t = FindObjectOfType<Terminal>();
            t?.SyncGroupCreditsClientRpc(t.groupCredits, t.numberOfItemsInDropship);
            for (int i = 0; i < unlockablesList.unlockables.Count; i++)
                if (unlockablesList.unlockables[i].hasBeenUnlockedByPlayer) Send(Unlock, id, i);
        };
    }

    internal static void Send(string name, ulong to, params int[] values)
    {
        using var w = new FastBufferWriter(64, Allocator.Temp);
        foreach (int v in values) w.WriteValueSafe(v);
        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(name, to, w);
    }

    // From the host to every other player.
    internal static void SendToClients(string name, params int[] values)
    {
        foreach (var id in NetworkManager.Singleton.ConnectedClientsIds)
            if (id != NetworkManager.ServerClientId) Send(name, id, values);
    }

    // On the host: sets the credits and unlocks the upgrade for every player. From a client it
    // goes to the host.
    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount)
    {
        if (!IsServer) { Send(Buy, NetworkManager.ServerClientId, unlockableID, newGroupCreditsAmount); return; }
        unlockablesList.unlockables[unlockableID].hasBeenUnlockedByPlayer = true;
        var t = FindObjectOfType<Terminal>();
        t.SyncGroupCreditsClientRpc(newGroupCreditsAmount, t.numberOfItemsInDropship);
        SendToClients(Unlock, unlockableID);
    }

    public void ChangeLevel(int levelID) => currentLevel = levels.First(l => l.levelID == levelID);

    // The lever: the ship lands on the routed moon, on the override seed when one is set.
    public void StartGame()
    {
        // The game's StartGame also loads the moon and fills it; this stub only picks the seed and
        // sets the landed flags at once.
        randomMapSeed = overrideRandomSeed ? overrideSeedNumber : UnityEngine.Random.Range(1, 100_000_000);
        inShipPhase = shipIsLeaving = shipLeftAutomatically = false;
        shipHasLanded = true;
        Console.WriteLine($"Landed on {currentLevel.PlanetName} (seed {randomMapSeed}).");
    }

    public void ShipLeaveAutomatically()
    {
        shipLeftAutomatically = true;
        ShipLeave();
    }

    // The take-off's two steps: leaving, then gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        shipHasLanded = false;
        shipIsLeaving = true;
        Console.WriteLine("The ship is leaving.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft()
    {
        shipIsLeaving = false;
        inShipPhase = true;
        Console.WriteLine("The ship has left; in orbit.");
    }
}

public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes;
    public TerminalNode currentNode;
    public TMP_InputField screenText;
    public int textAdded, groupCredits, numberOfItemsInDropship;
    const string Credits = "LC.Credits";

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        NetworkManager.Singleton?.CustomMessagingManager?.RegisterNamedMessageHandler(Credits, (_, r) => r.ReadValueSafe(out groupCredits));
    }

    // Sends the credits to every player.
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        // In the game this is a Netcode ClientRpc; in this stub the value is set here and, on the
        // host, forwarded to the other players as a named message.
        groupCredits = newGroupCredits;
        if (IsServer) StartOfRound.SendToClients(Credits, newGroupCredits);
    }

    // A player types a line and presses enter; returns the node's text as the screen shows it.
    public string Submit(string line)
    {
        screenText.text += line;
        textAdded = line.Length;
        LoadNewNode(ParsePlayerSentence());
        return Shown(currentNode);
    }

    string Shown(TerminalNode node) => node.displayText.Replace("[playerCredits]", "$" + groupCredits);

    // The typed line is the last textAdded characters of the screen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        var words = screenText.text.Substring(screenText.text.Length - textAdded).ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var last = currentNode;
        currentNode = null;
        if (words.Length == 0) return Error("There was no action supplied with the word.");
        if (last != null && last.isConfirmationNode)
            return Find(last.terminalOptions, words[0]) ?? Error("Please CONFIRM or DENY.");
        var k = terminalNodes.allKeywords.FirstOrDefault(x => Matches(x, words[0]));
        if (k == null) return Error("There was no action supplied with the word.");
        if (!k.isVerb) return k.specialKeywordResult ?? Error("There was no action supplied with the word.");
        if (words.Length < 2) return Error("There was no object supplied with the action.");
        return Find(k.compatibleNouns, words[1]) ?? Error("There was no object supplied with the action.");
    }

    // A keyword is found by its whole word or, from three letters on, by its start.
    static bool Matches(TerminalKeyword k, string word) => k.word == word || (word.Length >= 3 && k.word.StartsWith(word));
    static TerminalNode Find(CompatibleNoun[] nouns, string word) => nouns.FirstOrDefault(n => Matches(n.noun, word))?.result;

    static TerminalNode Error(string text)
    {
        var n = ScriptableObject.CreateInstance<TerminalNode>();
        n.displayText = "[" + text + "]\n\n";
        return n;
    }

    public void LoadNewNode(TerminalNode node)
    {
        if (node.buyUnlockable)
        {
            var u = StartOfRound.Instance.unlockablesList.unlockables[node.shipUnlockableID];
            if (groupCredits < node.itemCost) node = Error("You could not afford these items!");
            else if (u.hasBeenUnlockedByPlayer) node = Error("You already have this upgrade.");
            else
            {
                groupCredits -= node.itemCost;
                StartOfRound.Instance.BuyShipUnlockableServerRpc(node.shipUnlockableID, groupCredits);
            }
        }
        currentNode = node;
        screenText.text = (node.clearPreviousText ? "" : screenText.text + "\n") + Shown(node);
        textAdded = 0;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    void Awake() { Instance = this; }

    // The host saves the game; a failing step fails the whole save.
    public void SaveGame()
    {
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
        try
        {
            SaveGameValues();
            Console.WriteLine("Game saved.");
        }
        catch (Exception e)
        {
            Console.WriteLine("Error while saving the game: " + e);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGameValues()
    {
        // Unlike the game, this stub writes no save file; it only prints the credits and the names
        // of unlocked upgrades.
        var t = FindObjectOfType<Terminal>();
        var aboard = StartOfRound.Instance.unlockablesList.unlockables.Where(u => u.hasBeenUnlockedByPlayer).Select(u => u.unlockableName);
        Console.WriteLine($"Saving credits {t?.groupCredits}, upgrades: {string.Join(", ", aboard)}");
    }
}
