using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Text;
using Steamworks;
using Steamworks.Data;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// The log is the console, so one game runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test runs in a fresh load of the game's assemblies, as a new start of the program (the
/// engine, Steam and the singletons are static), with the log kept, and plays the other machines'
/// and Steam users' parts.
/// </summary>
public abstract class LobbyTest : IDisposable
{
    private static readonly bool fresh = AssemblyLoadContext.GetLoadContext(typeof(LobbyTest).Assembly) != AssemblyLoadContext.Default;
    protected readonly Game game;
    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter console = Console.Out;
    private ulong lastSteamId = 76561198000000100;

    protected LobbyTest()
    {
        if (!fresh) return;
        Console.SetOut(log);
        game = Game.Start();
    }

    public void Dispose() => Console.SetOut(console);

    /// <summary>Runs the calling test in a fresh load of the game; false when this is that load.</summary>
    protected bool RunFresh([CallerMemberName] string test = null)
    {
        if (fresh) return false;
        var context = new FreshLoad();
        Type type = context.LoadFromAssemblyPath(GetType().Assembly.Location).GetType(GetType().FullName);
        using var instance = (IDisposable)Activator.CreateInstance(type);
        type.GetMethod(test).Invoke(instance, BindingFlags.DoNotWrapExceptions, null, null, null);
        return true;
    }

    private class FreshLoad : AssemblyLoadContext
    {
        protected override Assembly Load(AssemblyName name) => name.Name is "Tests" or "Game" or "Stubs" or "Example"
            ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"))
            : null;
    }

    protected string Log => log.ToString();
    protected static NetworkManager Net => NetworkManager.Singleton;

    protected T Get<T>(string name) => game.Find(name).GetComponent<T>();
    protected string Text(string name) => Get<TextMeshProUGUI>(name).text;

    /// <summary>The texts under each child of a shown object, such as the names on a panel's cards.</summary>
    protected List<string> Texts(string name) =>
        game.Find(name).transform.Cast<Transform>().Select(t => t.gameObject.GetComponentInChildren<TextMeshProUGUI>().text).ToList();

    protected void CreateLobby(string password = "1234")
    {
        game.Do("type passwordInputField_Create " + password);
        game.Do("click createLobbyButton");
    }

    protected void JoinByCode(string code, string password)
    {
        game.Do("type codeInputField " + code);
        game.Do("type passwordInputField_Join " + password);
        game.Do("click joinLobbyButton");
    }

    protected ulong NewUser(string name, bool friend = false, Image? avatar = null)
    {
        SteamClient.AddUser(++lastSteamId, name, friend, friend, avatar);
        return lastSteamId;
    }

    /// <summary>Another Steam user opens a lobby with this game's data.</summary>
    protected static Lobby OpenLobby(ulong owner, string code = "QWERTY") =>
        SteamClient.OpenLobby(owner, ("HostAddress", owner.ToString()), ("LobbyCode", code));

    /// <summary>What another machine sends on connecting: its SteamId, its Steam auth ticket's length and bytes, the password typed.</summary>
    protected static byte[] Payload(ulong steamId, string password = "1234")
    {
        byte[] ticket = SteamUser.TicketFor(steamId).Data;
        return BitConverter.GetBytes(steamId).Concat(BitConverter.GetBytes((ushort)ticket.Length)).Concat(ticket).Concat(Encoding.UTF8.GetBytes(password)).ToArray();
    }

    /// <summary>Another machine connects to this host with the lobby's password; gives its client id.</summary>
    protected ulong Connect(string name, Image? avatar = null)
    {
        Assert.Null(Net.ConnectRemoteClient(Payload(NewUser(name, avatar: avatar))));
        return Net.ConnectedClients.Keys.Max();
    }
}
