// The networked match, end to end: a server and three clients of the start program, driven through
// standard input as players would, played to a banner and a quit.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

public class MatchTests
{
    [Fact]
    public void ThreeClientsAndAServerPlayAMatchToItsEnd()
    {
        var procs = new List<Proc>();
        try
        {
            // The three clients start before any server exists, and each must print a failed
            // connection within 20 s before the batch-mode server is started.
            var c = Enumerable.Range(0, 3).Select(_ => new Proc()).ToArray();
            procs.AddRange(c);
            Until(() => c.All(p => p.Refused), "clients try the absent server", 20000);
            Assert.All(c, p => Assert.False(p.Screen().InMatch));
            procs.Add(new Proc("-batchmode"));
            Scr[] All() => c.Select(p => p.Screen()).ToArray();

            // The match has begun when every client shows 15 face-down cards and one yellow name,
            // and exactly one client shows ImageYourTurn.
            var s = Until(All, a => a.All(x => x.Dealt(15) && x.Names.Count(n => n.Color == "yellow") == 1) && a.Count(x => x.Has("ImageYourTurn")) == 1, "the match begins", 45000);
            // Sum totals a screen's role counters, which the match later compares with the number
            // of cards that player still holds face down.
            int Sum(Scr x) => x.Num("TextNumberOfSecure") + x.Num("TextNumberOfDefuser") + x.Num("TextNumberOfBomb");
            // Across the three hands there is one bomb and there are three defusers, and every
            // client shows three defusers remaining.
            Assert.Equal(1, s.Sum(x => x.Num("TextNumberOfBomb")));
            Assert.Equal(3, s.Sum(x => x.Num("TextNumberOfDefuser")));
            Assert.All(s, x => Assert.Equal(3, x.Num("TextNumberOfDefuserRemaining")));
            Assert.All(s, x => Assert.False(x.Has("QuitButton") || x.Has("ImageAllyWin") || x.Has("ImageEnemyWin")));
            // Each role picture reads Ally or Enemy followed by a digit; one client is the enemy
            // and two are allies.
            Assert.True(s.All(x => Regex.IsMatch(x.Ui("ImageRole"), @"^image (Ally|Enemy) \d ")), "role pictures: " + string.Join(", ", s.Select(x => x.Ui("ImageRole"))));
            Assert.Equal(1, s.Count(x => x.Ui("ImageRole").StartsWith("image Enemy ")));
            Assert.Equal(2, s.Count(x => x.Ui("ImageRole").StartsWith("image Ally ")));
            // This is the expected name colour for each client at the end: blue for an ally, red
            // for the enemy.
            var colour = s.Select(x => x.Ui("ImageRole").StartsWith("image Ally ") ? "blue" : "red").ToArray();

            // Seats: each client sees its own cards and name at the bottom, the next seat left, the other right.
            int turn = Array.FindIndex(s, x => x.Has("ImageYourTurn")), a1 = (turn + 1) % 3, b1 = (turn + 2) % 3;
            // The side where a1 sees the yellow name of the current player fixes the seating: side
            // 1 puts turn to a1's left. order lists the clients in seat order and pos is its
            // inverse.
            int yellow = Side(s[a1].Names.Single(n => n.Color == "yellow"));
            Assert.NotEqual(0, yellow);
            int[] order = yellow == 1 ? new[] { a1, turn, b1 } : new[] { turn, a1, b1 }, pos = new int[3];
            for (int i = 0; i < 3; i++) pos[order[i]] = i;
            // Owner maps an object seen at side s on client x's screen to the client seated s
            // places after x; SideOf gives the side where x sees y. With order {a1, turn, b1},
            // SideOf(a1, turn) = (1 − 0 + 3) % 3 = 1.
            int Owner(int x, Obj o) => order[(pos[x] + Side(o)) % 3];
            int SideOf(int x, int y) => (pos[y] - pos[x] + 3) % 3;
            // The turn counts as shown only if client t alone has ImageYourTurn and each client
            // has exactly one yellow name, on the side where it sees t, which is side 0 for t
            // itself.
            bool TurnShown(Scr[] a, int t) => Enumerable.Range(0, 3).All(x => a[x].Has("ImageYourTurn") == (x == t)
                && a[x].Names.Where(n => n.Color == "yellow").Select(Side).SequenceEqual(new[] { SideOf(x, t) }));
            // After a deal each hand totals hand cards, each client sees hand cards on each of the
            // three sides, and card i on every screen belongs to the same client as card i on
            // client 0, so all screens list the cards in one shared order.
            void CheckDeal(Scr[] a, int hand)
            {
                Assert.True(TurnShown(a, turn), "turn shown after the deal");
                for (int x = 0; x < 3; x++)
                {
                    Assert.Equal(hand, Sum(a[x]));
                    for (int d = 0; d < 3; d++) Assert.Equal(hand, a[x].Cards.Count(k => Side(k.C) == d));
                    for (int i = 0; i < a[x].Cards.Count; i++) Assert.Equal(Owner(0, a[0].Cards[i].C), Owner(x, a[x].Cards[i].C));
                }
            }
            CheckDeal(s, 5);

            // Picks are random, so each run may take a different path through the match.
            var rnd = new Random();
            // hand is the cards per player this round, left the defusers still hidden and picks
            // the cards turned this round; own holds each client's unrevealed count.
            int hand = 5, left = 3, picks = 0, rounds = 0;
            int[] own = { 5, 5, 5 };
            var shown = new List<string>();
            string type;
            while (true)
            {
                var ts = c[turn].Screen();
                // Only before the first pick, two clicks are made that must be ignored: the next
                // client n clicks, out of turn, a card on the seat of the third client (3 − n −
                // turn, since the indices sum to 3), and the current player clicks a card in its
                // own row.
                if (rounds == 0 && picks == 0)
                {
                    int n = (turn + 1) % 3;
                    Click(c[n], c[n].Screen().Cards.First(k => Side(k.C) == SideOf(n, 3 - n - turn)).C);
                    Click(c[turn], ts.Cards.First(k => Side(k.C) == 0).C);
                    Thread.Sleep(1500);
                    var a = All();
                    Assert.True(a.All(x => x.Cards.All(k => k.Top == "none")), "ignored clicks turn no card over");
                    Assert.True(TurnShown(a, turn), "turn unchanged by ignored clicks");
                }
                // The current player may pick only face-down cards on other seats.
                var choices = ts.Cards.Where(k => k.Top == "none" && Side(k.C) != 0).ToList();
                var pick = choices[rnd.Next(choices.Count)].C;
                int idx = ts.Cards.FindIndex(k => k.C == pick), owner = Owner(turn, pick);
                // The pointer moves onto the pick, and the test waits for that card to shift by at
                // least 2 pixels before pressing for 150 ms, releasing and parking the pointer at
                // 0,0.
                c[turn].Send($"mouse {pick.X} {pick.Y}");
                Until(() => c[turn].Screen().Cards[idx].C, k => Math.Abs(k.X - pick.X) + Math.Abs(k.Y - pick.Y) >= 2, "the hovered card lifts");
                c[turn].Send("down 0");
                Thread.Sleep(150);
                c[turn].Send("up 0");
                c[turn].Send("mouse 0 0");
                // The pick is complete once every screen shows exactly one more face-up card than
                // before.
                var r = Until(All, a => a.All(x => x.Cards.Count(k => k.Top != "none") == shown.Count + 1), "the card turns over everywhere");
                type = r[turn].Cards[idx].Top;
                Assert.Contains(type, new[] { "Secure", "Defuser", "Bomb" });
                Assert.All(r, x => Assert.Equal(type, x.Cards[idx].Top));
                shown.Add(type);
                // A bomb ends the match, and so does the last of the three defusers.
                if (type == "Bomb") break;
                if (type == "Defuser" && --left == 0) break;
                // Otherwise the card leaves its owner's count and the turn passes to that owner.
                own[owner]--;
                picks++;
                turn = owner;
                Until(All, a => TurnShown(a, owner) && Enumerable.Range(0, 3).All(x => Sum(a[x]) == own[x] && a[x].Num("TextNumberOfDefuserRemaining") == left), "turn passes to the owner, counts update");
                // After three picks the next deal gives each hand one card fewer, first 5, then 4,
                // then 3. Every card is face down again, and the dealt cards hold one bomb plus
                // the remaining defusers.
                if (picks == 3)
                {
                    hand--; picks = 0; rounds++; shown.Clear();
                    own = new[] { hand, hand, hand };
                    var d = Until(All, a => a.All(x => x.Dealt(3 * hand)), "the cards are dealt again", 30000);
                    CheckDeal(d, hand);
                    Assert.Equal(1, d.Sum(x => x.Num("TextNumberOfBomb")));
                    Assert.Equal(left, d.Sum(x => x.Num("TextNumberOfDefuser")));
                }
            }

            // A bomb means the enemy wins; finding every defuser means the allies win.
            bool bomb = type == "Bomb";
            string win = bomb ? "ImageEnemyWin" : "ImageAllyWin", lose = bomb ? "ImageAllyWin" : "ImageEnemyWin";
            var e = Until(All, a => a.All(x => x.Has(win)), "the " + win + " banner", 30000);
            Assert.All(e, x => Assert.False(x.Has(lose)));
            if (!bomb) Assert.All(e, x => Assert.Equal(0, x.Num("TextNumberOfDefuserRemaining")));
            // Once the match ends, all three names appear in role colours, each matched to its
            // owner through Owner.
            Until(All, a => Enumerable.Range(0, 3).All(x => a[x].Names.Count == 3 && a[x].Names.All(n => n.Color == colour[Owner(x, n)])), "names in role colours");
            Until(All, a => a.All(x => x.Has("QuitButton")), "the quit button");

            // The quitter returns to the lobby with its game-scene button, the other two leave the
            // match, and then all three meet in a new match with 15 face-down cards and assigned
            // roles.
            c[0].Send("button QuitButton");
            Until(c[0].Screen, x => !x.InMatch && !x.Cards.Any() && x.Has("OpenGameSceneButton"), "the quitter is back in the lobby", 10000);
            Until(() => new[] { c[1].Screen(), c[2].Screen() }, a => a.All(x => !x.InMatch && !x.Cards.Any()), "the match ends for the others", 10000);
            // Comparing with false fails both when the role picture is missing and when it reads
            // none.
            Until(All, a => a.All(x => x.InMatch && x.Dealt(15) && x.Ui("ImageRole")?.StartsWith("image none") == false), "a new match begins", 30000);
        }
        finally
        {
            foreach (var p in procs) p.Dispose();
        }
    }

    /// <summary>
    /// One object line of a screen: its name, screen coordinates, material and, for text, its
    /// colour.
    /// </summary>
    record Obj(string Name, int X, int Y, string Mat, string Color);

    // 0: the viewer's own row (bottom), 1: the seat to its left, 2: the seat to its right.
    static int Side(Obj o) => o.Y < 280 ? 0 : o.X < 400 ? 1 : 2;

    /// <summary>
    /// Hovers for 300 ms before pressing, holds the press for 150 ms, then parks the pointer at
    /// 0,0.
    /// </summary>
    static void Click(Proc p, Obj o)
    {
        p.Send($"mouse {o.X} {o.Y}");
        Thread.Sleep(300);
        p.Send("down 0");
        Thread.Sleep(150);
        p.Send("up 0");
        p.Send("mouse 0 0");
    }

    /// <summary>
    /// Polls every 300 ms and returns the value that passed, so callers assert on the same screens;
    /// the timeout is checked only after a failed get, so a slow get can run past ms before the
    /// assertion fails.
    /// </summary>
    static T Until<T>(Func<T> get, Func<T, bool> ok, string what, int ms = 30000)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            var v = get();
            if (ok(v)) return v;
            Assert.True(sw.ElapsedMilliseconds < ms, "timed out waiting: " + what);
            Thread.Sleep(300);
        }
    }

    /// <summary>
    /// This wraps the generic form for a plain condition and has no default timeout.
    /// </summary>
    static void Until(Func<bool> ok, string what, int ms) => Until(() => ok(), b => b, what, ms);

    /// <summary>
    /// Parses one screen dump into its lines, object entries and cards.
    /// </summary>
    class Scr
    {
        /// <summary>
        /// Matches obj lines with a name, a bracketed part, two integer coordinates, a material
        /// and, optionally, quoted text followed by its colour.
        /// </summary>
        static readonly Regex ObjLine = new(@"^obj (\S+) \[[^\]]*\] at (-?\d+) (-?\d+) (\S+)(?: "".*"" (\S+))?$");
        public readonly List<string> L;
        public readonly List<Obj> O = new();
        public readonly List<(Obj C, string Top, string Bottom)> Cards = new();
        public Scr(List<string> lines)
        {
            L = lines;
            foreach (var m in lines.Select(l => ObjLine.Match(l)).Where(m => m.Success))
                O.Add(new Obj(m.Groups[1].Value, int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), m.Groups[4].Value, m.Groups[5].Value));
            // A card is three consecutive objects, Card(Clone), QuadTop and QuadBottom, whose quad
            // materials become its top and bottom; a top of none marks the card face down.
            for (int i = 0; i + 2 < O.Count; i++)
                if (O[i].Name == "Card(Clone)" && O[i + 1].Name == "QuadTop" && O[i + 2].Name == "QuadBottom") Cards.Add((O[i], O[i + 1].Mat, O[i + 2].Mat));
        }
        /// <summary>
        /// Skips "ui ", the name and the space after it, n.Length + 4 characters in all, and
        /// returns null when the entry is missing.
        /// </summary>
        public string Ui(string n) => L.FirstOrDefault(l => l.StartsWith($"ui {n} "))?.Substring(n.Length + 4);
        public bool Has(string n) => Ui(n) != null;
        /// <summary>
        /// Reads the integer inside the entry's quotes.
        /// </summary>
        public int Num(string n) => int.Parse(Regex.Match(Ui(n), "\"(.*)\"").Groups[1].Value);
        public bool Dealt(int n) => Cards.Count == n && Cards.All(k => k.Top == "none" && k.Bottom == "BottomCard");
        /// <summary>
        /// The screen is in a match while a CameraGame camera line is present.
        /// </summary>
        public bool InMatch => L.Any(l => l.StartsWith("camera CameraGame "));
        public List<Obj> Names => O.Where(o => o.Name == "NamePlayer(Clone)").ToList();
    }

    // One process of the start program: input lines in, screens out.
    sealed class Proc : IDisposable
    {
        readonly Process p;
        /// <summary>
        /// Holds completed screen dumps; the output-reading thread adds them and Screen takes them.
        /// </summary>
        readonly BlockingCollection<List<string>> screens = new();
        /// <summary>
        /// Holds the lines of the dump being read and is null between dumps, so stray lines go to
        /// the refusal check instead.
        /// </summary>
        List<string> cur;
        /// <summary>
        /// Volatile because the output handler sets it on another thread while the test polls it.
        /// </summary>
        public volatile bool Refused;

        public Proc(params string[] args)
        {
            // Runs example.dll from the test's own directory through dotnet, with standard input
            // and output redirected for commands and screens.
            var si = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            si.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
            foreach (var a in args) si.ArgumentList.Add(a);
            p = Process.Start(si);
            p.OutputDataReceived += (_, e) =>
            {
                var l = e.Data;
                if (l == null) return;
                if (l == "screen begin") cur = new();
                else if (l == "screen end") { screens.Add(cur); cur = null; }
                else if (cur != null) cur.Add(l);
                else if (l.StartsWith("Client could not connect")) Refused = true;
            };
            p.BeginOutputReadLine();
        }

        public void Send(string line)
        {
            p.StandardInput.WriteLine(line);
            p.StandardInput.Flush();
        }

        /// <summary>
        /// Stale dumps are drained first so that the one returned answers this request; no reply
        /// within 10 s fails the test.
        /// </summary>
        public Scr Screen()
        {
            while (screens.TryTake(out _)) { }
            Send("screen");
            Assert.True(screens.TryTake(out var lines, 10000), "no screen");
            return new Scr(lines);
        }

        public void Dispose()
        {
            // Kill(true) also ends child processes; an InvalidOperationException from either call
            // is swallowed so that the handle is still disposed.
            try { p.Kill(true); p.WaitForExit(5000); } catch (InvalidOperationException) { }
            p.Dispose();
        }
    }
}
