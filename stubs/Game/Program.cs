/*
 * Stand-in for the game with MelonLoader: loads the mod through the stand-in loader, then turns
 * each line read from standard input into a game event, until end of input. The commands are
 * listed in the README.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using StandInGame;
using UnityEngine;

ModLoader.Load(Assembly.Load("InvisibleHolsters"));
string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Trim().Split(' ', 2);
    try
    {
        Run(words[0], words.Length > 1 ? words[1] : "");
    }
    catch (Exception ex)
    {
        Console.WriteLine("[Error] " + ex.Message);
    }
}

static void Run(string command, string argument)
{
    var local = Player.RigManager;
    switch (command)
    {
        case "":
            break;
        case "level":
            GameWorld.LoadLevel();
            break;
        case "wait":
            // Time advances only in fixed 0.1 s frames, so wait 1.5 runs 15 frames and wait 0.04
            // rounds to none, whereas the game's frame length varies from frame to frame.
            for (int frames = (int)Math.Round(double.Parse(argument, CultureInfo.InvariantCulture) * 10); frames > 0; frames--) ModLoader.RunFrame(0.1f);
            break;
        case "menu" when argument == "":
            Print(Page.Root, "");
            break;
        case "menu":
            Press(argument);
            break;
        case "join":
            GameWorld.SpawnRig(argument, false);
            break;
        case "leave":
            UnityEngine.Object.Destroy(GameWorld.FindRig(argument).gameObject);
            break;
        case "respawn":
            GameWorld.Respawn();
            break;
        case "avatar":
            GameWorld.SwapAvatar();
            break;
        case "cull":
            GameWorld.Cull();
            break;
        case "holster":
            // Holstering and drawing always use the local rig's right hand, and hovering its left,
            // where in the game either hand can do each.
            Slot(local, argument).OnHandDrop(local.physicsRig.rightHand);
            break;
        case "draw":
            Slot(local, argument).OnHandGrab(local.physicsRig.rightHand);
            break;
        case "hover" when argument == "pouch":
            Pouch(local).OnHandHoverBegin(local.physicsRig.leftHand);
            break;
        case "hover":
            Slot(local, argument).OnHandHoverBegin(local.physicsRig.leftHand);
            break;
        case "unhover" when argument == "pouch":
            Pouch(local).OnHandHoverEnd(local.physicsRig.leftHand);
            break;
        case "grab":
            Pouch(local).OnHandGrab(local.physicsRig.leftHand);
            break;
        case "pouch":
            var receiver = Pouch(local);
            Action method = argument switch
            {
                "Start" => receiver.Start,
                "UpdateAmmoArt" => receiver.UpdateAmmoArt,
                "SwitchMagazine" => receiver.SwitchMagazine,
                "OnHandItemSlot" => receiver.OnHandItemSlot,
                _ => throw new ArgumentException("no pouch method " + argument),
            };
            method();
            break;
        case "reload":
            ModLoader.ReloadPreferences();
            break;
        case "show":
            Show();
            break;
        default:
            Console.WriteLine("unknown command: " + command);
            break;
    }
}

static InventorySlotReceiver Slot(RigManager rig, string index) => rig.inventory.bodySlots[int.Parse(index)].inventorySlotReceiver;

static InventoryAmmoReceiver Pouch(RigManager rig) => rig.GetComponentInChildren<InventoryAmmoReceiver>(true);

/// A toggle takes the given value, or flips; a button runs; a page is printed.
static void Press(string path)
{
    bool? value = null;
    int space = path.LastIndexOf(' ');
    if (space > 0 && bool.TryParse(path[(space + 1)..], out var given))
    {
        value = given;
        path = path[..space];
    }
    switch (Find(Page.Root, path) ?? throw new ArgumentException("no menu element " + path))
    {
        case BoolElement toggle:
            toggle.Value = value ?? !toggle.Value;
            toggle.Callback(toggle.Value);
            break;
        case FunctionElement button:
            button.Callback();
            break;
        case Page page:
            Print(page, "");
            break;
    }
}

/// Names may hold a slash themselves, as "Left Side/Hip" does.
static Element Find(Page page, string path)
{
    foreach (var element in page.Elements)
    {
        if (element.ElementName == path) return element;
        if (element is Page inner && path.StartsWith(element.ElementName + "/"))
        {
            var found = Find(inner, path[(element.ElementName.Length + 1)..]);
            if (found != null) return found;
        }
    }
    return null;
}

static void Print(Page page, string indent)
{
    foreach (var element in page.Elements)
    {
        Console.WriteLine(indent + element switch
        {
            BoolElement toggle => "toggle " + element.ElementName + ": " + (toggle.Value ? "true" : "false"),
            Page => "page " + element.ElementName,
            _ => "button " + element.ElementName,
        });
        if (element is Page inner) Print(inner, indent + "  ");
    }
}

static void Show()
{
    foreach (var rig in GameWorld.Rigs.OrderBy(r => r != Player.RigManager))
    {
        Console.WriteLine("rig " + rig.gameObject.name + (rig == Player.RigManager ? " (local)" : ""));
        foreach (var (part, art) in GameWorld.Parts(rig)) Console.WriteLine("  " + part + " " + State(art));
        Holds("left hand", rig.physicsRig.leftHand.m_CurrentAttachedGO);
        Holds("right hand", rig.physicsRig.rightHand.m_CurrentAttachedGO);
        for (int i = 0; i < rig.inventory.bodySlots.Count; i++)
        {
            var weapon = rig.inventory.bodySlots[i].inventorySlotReceiver._slottedWeapon;
            if (weapon != null) Holds("slot " + i, weapon.interactableHost.gameObject);
        }
    }
}

static void Holds(string holder, GameObject held)
{
    Console.WriteLine("  " + holder + " holds " + (held == null ? "nothing" : held.name + " " + State(held)));
}

static string State(GameObject part) => GameWorld.IsShown(part) ? "shown" : "hidden";
