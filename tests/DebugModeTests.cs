/*
 * Runs the start program in-process on a stepped engine host and checks debug and lobby behaviour
 * through the text lines that EngineHost.Screen reports. Program.Load takes the debug flag,
 * EngineHost.Step advances simulated time, and Lobby.StepUntil polls a condition between steps.
 * The engine and Mirror singletons are global state, so each test begins with EngineHost.Reset and
 * ends with Lobby.Stop, which stops any host before resetting again. The tests show that debug
 * mode starts a lone client, allows a one-player match and lowers the player minimum, and that the
 * scene buttons switch scenes one step after a click.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LobbyTests;

static class Lobby
{
    /// <summary>
    /// Each round advances the engine by 0.1 s and sleeps 5 ms, so the default cap of 200 allows 20
    /// simulated seconds; done is evaluated once more after the loop, so a condition met by the
    /// last step still returns true for the caller to assert.
    /// </summary>
    public static bool StepUntil(Func<bool> done, int cap = 200)
    {
        for (int i = 0; i < cap && !done(); i++) { EngineHost.Step(0.1f); Thread.Sleep(5); }
        return done();
    }

    /// <summary>
    /// The trailing space keeps a name from matching a longer one that starts with it, such as
    /// TextNumberOfDefuser against TextNumberOfDefuserRemaining.
    /// </summary>
    public static bool Shows(string name) => EngineHost.Screen().Any(l => l.StartsWith("ui " + name + " "));

    /// <summary>
    /// The null-conditional skips StopHost when no NetworkManager singleton exists, and the reset
    /// afterwards leaves the engine empty for the next test.
    /// </summary>
    public static void Stop()
    {
        NetworkManager.singleton?.StopHost();
        EngineHost.Reset();
    }
}

public class DebugModeTests
{
    [Fact]
    public void DebugLobbyStartsOnlyClientsAndOnePlayerMatchShowsQuitAndRefusesOwnCard()
    {
        EngineHost.Reset();
        try
        {
            Program.Load(true);
            // In debug mode a client starts by itself while no server runs.
            Assert.True(Lobby.StepUntil(() => NetworkClient.active));
            Assert.False(NetworkServer.active);
            Assert.True(UnityEngine.Object.FindObjectsOfType<NetworkManagerHUD>().Single().enabled);
            // No server: the client fails, then the HUD starts a host.
            Assert.True(Lobby.StepUntil(() => !NetworkClient.active));
            // Given as a "hud host" command, this starts a host, so the server is active straight
            // away.
            Program.Execute(new[] { "hud", "host" });
            Assert.True(NetworkServer.active);
            // The bomb counter appearing marks that the match screen has been reached.
            Assert.True(Lobby.StepUntil(() => Lobby.Shows("TextNumberOfBomb")));
            var gm = UnityEngine.Object.FindObjectsOfType<GameManager>().Single();
            // Only the host's own player joined, so a match with one player is running.
            Assert.Equal(1, gm.PlayersNumber);
            Assert.Contains("ui QuitButton button", EngineHost.Screen());
            // The server refuses a choice of the player's own card, which its client never offers.
            var step = typeof(GameManager).GetField("OnChoosingCardStep", BindingFlags.NonPublic | BindingFlags.Instance);
            // OnChoosingCardStep is private and is read by reflection; waiting for it means the
            // choice below is made while the match expects a card choice.
            Assert.True(Lobby.StepUntil(() => (bool)step.GetValue(gm)));
            var card = UnityEngine.Object.FindObjectsOfType<Card>().First();
            // The non-public command is called directly on the server's GameManager, with null as
            // its second argument, so no client is involved.
            typeof(GameManager).GetMethod("CmdChosingCardByPlayerClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(gm, new object[] { card, null });
            Assert.False(card.IsChoosed);
        }
        finally { Lobby.Stop(); }
    }

    [Fact]
    public void NumberOfPlayerIsClampedIntoLimitsAndDebugLowersTheMinimum()
    {
        // Both modes run in turn, each on a freshly reset engine with one step taken after
        // loading.
        foreach (bool debug in new[] { false, true })
        {
            EngineHost.Reset();
            Program.Load(debug);
            EngineHost.Step(0.1f);
            // With debug, 0 rises to 1; outside debug the count is clamped to 3..8, so 1 rises to
            // 3, 12 falls to 8 and 5 is kept.
            if (debug) Assert.Equal(1, GameMatchConfiguration.GetNumberOfPlayer(0));
            else
            {
                Assert.Equal(3, GameMatchConfiguration.GetNumberOfPlayer(1));
                Assert.Equal(8, GameMatchConfiguration.GetNumberOfPlayer(12));
                Assert.Equal(5, GameMatchConfiguration.GetNumberOfPlayer(5));
            }
            Lobby.Stop();
        }
    }

    [Fact]
    public void PlayerGuiShowsNameInReadyColourOnlyWithAClient()
    {
        EngineHost.Reset();
        try
        {
            Program.Load(true);
            EngineHost.Step(0.1f);
            // The label and PlayerGUI are built by hand on one GameObject, whose name, PlayerName,
            // is what the screen line reports.
            var text = new GameObject("PlayerName").AddComponent<Text>();
            var gui = text.gameObject.AddComponent<PlayerGUI>();
            gui.playerName = text;
            gui.SetPlayerInfo(new PlayerInfo { playerName = "Ann", ready = true });
            // Before any client runs, SetPlayerInfo leaves the text empty and white even for a
            // ready player.
            Assert.Contains("ui PlayerName text \"\" white", EngineHost.Screen());
            Assert.True(Lobby.StepUntil(() => NetworkClient.active));
            gui.SetPlayerInfo(new PlayerInfo { playerName = "Ann", ready = true });
            // With a client active, a ready player's name shows in green and an unready one in
            // red.
            Assert.Contains("ui PlayerName text \"Ann\" green", EngineHost.Screen());
            gui.SetPlayerInfo(new PlayerInfo { playerName = "Bob", ready = false });
            Assert.Contains("ui PlayerName text \"Bob\" red", EngineHost.Screen());
        }
        finally { Lobby.Stop(); }
    }

    [Fact]
    public void ClientsAreReadyOnlyOnceThePlayerToldTheServer()
    {
        EngineHost.Reset();
        try
        {
            // Nothing is loaded yet, so no player can be ready.
            Assert.False(Player.ClientsAreReady());
            Program.Load(true);
            Assert.True(Lobby.StepUntil(() => NetworkClient.active));
            Assert.True(Lobby.StepUntil(() => !NetworkClient.active));
            Program.Execute(new[] { "hud", "host" });
            // Checked as soon as the player spawns, before the match marks it ready.
            Assert.True(Lobby.StepUntil(() => NetworkServer.localConnection?.identity != null, 5));
            Assert.False(Player.ClientsAreReady());
            // Calling ClientIsReady on the host's own Player turns the static check true.
            NetworkServer.localConnection.identity.GetComponent<Player>().ClientIsReady();
            Assert.True(Player.ClientsAreReady());
        }
        finally { Lobby.Stop(); }
    }
}

public class SceneChangerTests
{
    [Fact]
    public void ButtonsOpenSandboxAndLobbyOneFrameLater()
    {
        EngineHost.Reset();
        try
        {
            Program.Load(false);
            EngineHost.Step(0.1f);
            // Each click must succeed, and a single 0.1 s step then shows the other scene's button
            // and hides the clicked one.
            Assert.True(EngineHost.ClickButton("OpenGameSceneButton"));
            EngineHost.Step(0.1f);
            Assert.True(Lobby.Shows("OpenLobbySceneButton"));
            Assert.False(Lobby.Shows("OpenGameSceneButton"));
            Assert.True(EngineHost.ClickButton("OpenLobbySceneButton"));
            EngineHost.Step(0.1f);
            Assert.True(Lobby.Shows("OpenGameSceneButton"));
            Assert.False(Lobby.Shows("OpenLobbySceneButton"));
        }
        finally { Lobby.Stop(); }
    }

    [Fact]
    public void ExitAppQuits()
    {
        EngineHost.Reset();
        Program.Load(false);
        int frames = 0;
        // The callback runs once per frame; the click on frame 2 must end the run, since otherwise
        // Application.Quit would stop it after frame 20 and frames would not equal 2.
        EngineHost.Run(0, () =>
        {
            if (++frames == 2) EngineHost.ClickButton("ExitAppButton");
            else if (frames > 20) Application.Quit();
        });
        Assert.Equal(2, frames);
        Lobby.Stop();
    }
}
