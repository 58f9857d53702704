/*
 * Tests CanvasGameManager's three result banners, its four card-count texts and its quit button,
 * each on a new copy of the registered prefab. Canvas() resets the engine host and loads the
 * program's prefabs before it instantiates one, and each test resets the host again at the end so
 * that the next test starts empty. ShownBanners keeps, in the order of Banners, the names for
 * which Lobby.Shows returns true.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace LobbyTests;

public class CanvasGameManagerTests
{
    static readonly string[] Banners = { "ImageAllyWin", "ImageEnemyWin", "ImageYourTurn" };

    static string[] ShownBanners() => Banners.Where(Lobby.Shows).ToArray();

    static CanvasGameManager Canvas()
    {
        EngineHost.Reset();
        Program.Load(false);
        return Object.Instantiate(Resources.Load<CanvasGameManager>("Prefabs/CanvasGameManager"));
    }

    [Fact]
    public void InitializeHidesBannersAndEachWinShowsOnlyItsOwn()
    {
        var canvas = Canvas();
        canvas.InitializeImages();
        Assert.Empty(ShownBanners());
        canvas.ActiveImageAllyWin();
        Assert.Equal(new[] { "ImageAllyWin" }, ShownBanners());
        canvas.ActiveImageEnemyWin();
        Assert.Equal(new[] { "ImageEnemyWin" }, ShownBanners());
        // Going back to the ally banner after the enemy one checks that each call also hides the
        // other banner, not only shows its own.
        canvas.ActiveImageAllyWin();
        Assert.Equal(new[] { "ImageAllyWin" }, ShownBanners());
        EngineHost.Reset();
    }

    [Fact]
    public void NumbersOfCardsGoToTheirTexts()
    {
        Canvas().SetNumbersOfCardsText("1", "2", "3", "4");
        var screen = EngineHost.Screen();
        // Screen lines read "ui <object> text "<value>" <colour>", so these checks also fix the
        // text colour as white.
        Assert.Contains("ui TextNumberOfSecure text \"1\" white", screen);
        Assert.Contains("ui TextNumberOfBomb text \"2\" white", screen);
        Assert.Contains("ui TextNumberOfDefuser text \"3\" white", screen);
        Assert.Contains("ui TextNumberOfDefuserRemaining text \"4\" white", screen);
        EngineHost.Reset();
    }

    [Fact]
    public void EndGameCanvasShowsOnlyQuitButtonWhichRaisesOnEndGame()
    {
        var canvas = Canvas();
        canvas.InitializeImages();
        int ended = 0;
        canvas.OnEndGame += () => ended++;
        canvas.ActiveEndGameCanvas(false);
        // While the end-game canvas is off, the quit button cannot be pressed: ClickButton reports
        // false and OnEndGame does not fire, which is why ended is still 1 after the later click.
        Assert.False(EngineHost.ClickButton("QuitButton"));
        canvas.ActiveEndGameCanvas(true);
        // Showing the end-game canvas leaves no banner visible, even after a win banner could have
        // been shown.
        Assert.Empty(ShownBanners());
        Assert.True(EngineHost.ClickButton("QuitButton"));
        Assert.Equal(1, ended);
        EngineHost.Reset();
    }
}
